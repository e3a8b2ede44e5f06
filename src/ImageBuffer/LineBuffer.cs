/*
 * Buffer of fixed-size vectors, one per timestamp, stored contiguously in a single block from the
 * owning record's allocator. AllocateVectors sets the times and allocates zeroed memory once.
 * GetVector and GetVectors map timestamps to offsets of index × vector size. CopyInterval returns
 * either a view into the same block (shallow) or a copy with its own allocation. OnDestroy frees
 * memory only when this instance allocated it.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.ImageBuffer
{
    public class LineBuffer : Buffer
    {
        private int _vectorSizeInBytes;
        /// <summary>
        /// True only when this instance allocated _rawAddress. Shallow copies leave it false, so
        /// they never free their parent's block.
        /// </summary>
        private bool _allocatedData;
        /// <summary>
        /// Byte count passed back to the allocator on free. It must match the allocated size.
        /// </summary>
        private int _allocSize;
        private TimeStamp[] _times = new TimeStamp[] {};
        private IntPtr _rawAddress = IntPtr.Zero;


        internal LineBuffer(ProcessingCache owner) : base(owner, true)
        {
        }


        protected override void OnDestroy()
        {
            if (_allocatedData &&
                _rawAddress != IntPtr.Zero)
            {
                var record = GetRecord();
                if (record == null) throw new InvalidOperationException("TODO Can not access record");
                record.Allocator.Free(_rawAddress, _allocSize);
            }

            base.OnDestroy();
        }


        public override bool HasData() => GetTotalVectors() > 0;


        public override int GetTotalVectors() => _times.Length;

        public override IntPtr GetVector(TimeStamp t)
        {
            if (_rawAddress == IntPtr.Zero ||
                _times.Length == 0)
            {
                return IntPtr.Zero;
            }

            // A time outside the buffer's range yields a null pointer rather than a clamped
            // vector.
            if (!Time().Contains(t))
            {
                return IntPtr.Zero;
            }

            var i = _times.FindIndex(t, x => x);
            // The index is clamped into [0, Length-1]. For example, a -1 falls back to the first
            // vector.
            i = Math.Min(_times.Length - 1, Math.Max(0, i));
            // For example, index 3 with 256-byte vectors gives an offset of 768.
            return _rawAddress + i * _vectorSizeInBytes;
        }

        public override bool GetVectors(TimeInterval interval, VectorContainer vectors,
            IntervalHandlingEnum intervalHandling = IntervalHandlingEnum.InsideInterval,
            GeomChangeEnum geomChange = GeomChangeEnum.UseGeomChanges)
        {
            if (GetTimes(interval, out var firstIndex, out var lastIndex, intervalHandling, geomChange))
            {
                vectors.Clear();
                // The range is half-open, [first, last). GetTimes has already turned last into an
                // exclusive end.
                for (; firstIndex < lastIndex; firstIndex++)
                    vectors.Add(new VectorPointer(_rawAddress + firstIndex * _vectorSizeInBytes, _times[firstIndex],
                        _vectorSizeInBytes));
                return true;
            }

            return false;
        }

        private bool GetTimes(TimeInterval interval, out int first, out int last,
            IntervalHandlingEnum intervalHandling = IntervalHandlingEnum.InsideInterval,
            GeomChangeEnum geomChange = GeomChangeEnum.UseGeomChanges)
        {
            // Both indices stay -1 when the method returns false early.
            first = last = -1;

            if (interval.IsEmpty() || _times.Length == 0) return false;
            first = _times.FindIndex(interval.Start, x => x);
            last = _times.FindIndex(interval.End, x => x);

            if (first == -1) return false;
            // With BeyondInterval, one extra vector past the interval end is included only when
            // geometry changes are ignored and such a vector exists.
            if (intervalHandling == IntervalHandlingEnum.BeyondInterval)
                if (last != _times.Length)
                {
                    if (_times[last] < interval.End)
                    {
                        var j = last + 1;
                        if (j == _times.Length)
                            ; // this was not OK, we need to include everything we can
                        else if (geomChange == GeomChangeEnum.IgnoreGeomChanges)
                            last = last + 1;
                    }
                }

            // Converts last into an exclusive end. For example, a found index of 2 becomes 3, so
            // index 2 is included; a value already equal to Length stays.
            if (last != _times.Length) last = last + 1; // Index one the next time

            return first < last;
        }

        public override int VectorIncrement(TimeStamp t)
        {
            // Every vector has the same size, whatever the time.
            return _vectorSizeInBytes;
        }


        public override Buffer CopyInterval(TimeInterval timeInterval1, ProcessingCache dataCache, bool shallow)
        {
            // A zero-length interval yields no copy.
            if (timeInterval1.Length() == 0) return null;

            if (!(CommonCopyInterval(timeInterval1, dataCache, shallow) is LineBuffer next))
            {
                return null;
            }

            if (!GetTimes(timeInterval1, out var firstIndex, out var lastIndex, IntervalHandlingEnum.InsideInterval,
                GeomChangeEnum.IgnoreGeomChanges))
            {
                return null;
            }

            next._vectorSizeInBytes = _vectorSizeInBytes;
            // Keeps only the times of the copied range, so the copy's indices start at 0.
            next._times = _times.Skip(firstIndex).Take(lastIndex - firstIndex).ToArray();
            if (shallow)
            {
                // Shallow: points into this buffer's memory and does not own it, so this buffer
                // must outlive the copy.
                next._rawAddress = _rawAddress + firstIndex * _vectorSizeInBytes;
                next._allocatedData = false;
            }
            else
            {
                // Deep: for example, 10 vectors of 64 bytes allocates 640 bytes.
                next._allocSize = _vectorSizeInBytes * (lastIndex - firstIndex);
                var record = next.GetRecord();
                if (record == null) throw new InvalidOperationException("TODO Can not access record");
                next._rawAddress = record.Allocator.Allocate(next._allocSize, next);
                // If allocation fails, the copy keeps a null address and GetVector on it returns a
                // null pointer.
                if (next._rawAddress != IntPtr.Zero)
                {
                    next._allocatedData = true;
                    NativeMemory.Copy(next._rawAddress, _rawAddress + firstIndex * _vectorSizeInBytes, next._allocSize);
                }
            }

            return next;
        }

        public override void GetTime(ref TimeStamp first, ref TimeStamp last, Base.GetTimeFlag flag,
            bool addFrameIncr = true)
        {
            if (_times.Length == 0)
            {
                // An empty buffer reports an inverted range, first at the latest time and last at
                // the earliest.
                first = TimeStamp.LastTime;
                last = TimeStamp.FirstTime;
                return;
            }

            first = _times[0];
            last = _times[_times.Length - 1];
            if (addFrameIncr)
            {
                // One frame period is added, so the range covers the duration of the last vector.
                last += TimeIncrement();
            }
        }

        internal IntPtr AllocateVectors(double[] times, int bytesPrVector)
        {
            // Memory is allocated only once. Later calls return a null pointer and leave the times
            // unchanged.
            if (_allocatedData) return IntPtr.Zero;

            if (_rawAddress == IntPtr.Zero)
            {
                _times = times.Select(x => new TimeStamp(x)).ToArray();
                _vectorSizeInBytes = bytesPrVector;
                var incr = VectorIncrement(TimeStamp.LastTime);
                // For example, 100 times of 512 bytes each allocates 51200 bytes.
                _allocSize = _times.Length * incr;

                var record = GetRecord();
                if (record == null) throw new InvalidOperationException("TODO Can not access record");
                _rawAddress = record.Allocator.Allocate(_allocSize, this);
                if (_rawAddress != IntPtr.Zero)
                {
                    _allocatedData = true;
                    // New vectors start zeroed.
                    NativeMemory.MemZero(_rawAddress, _times.Length * incr);
                }

                return _rawAddress;
            }

            return IntPtr.Zero;
        }

        private TimeStamp TimeIncrement()
        {
            // With no owner, the rate defaults to 1, giving a 1-second increment. At 25 frames per
            // second it is 0.04.
            double frameRate = 1;

            if (Owner != null)
            {
                frameRate = Owner.GetFrameRate(TimeStamp.LastTime);
            }

            return new TimeStamp(1 / frameRate);
        }


        internal override Buffer CloneMe(ProcessingCache dataCache)
        {
            // Prefers a buffer supplied by the cache and creates a new one only if none is
            // returned.
            var ret = dataCache?.GetLineBuffer();
            if (ret == null)
                ret = new LineBuffer(dataCache);
            return ret;
        }
    }
}
