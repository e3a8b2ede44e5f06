using System;
using System.Diagnostics;

using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.ImageBuffer
{
    /// <summary>
    /// Buffer hosting frames of data.
    /// </summary>
    public class FrameBuffer : Buffer
    {
        /// <summary>
        /// Capacity of the delayed-release queue; once it holds this many frames, each new delayed
        /// frame releases the oldest one.
        /// </summary>
        private static readonly int MaxDelayReleaseFrames = ResourceManager.GetValue("DataManagement", "MaxDelayReleaseFrames", 6);

        /// <summary>
        /// Caps the lifetime added after the last frame in GetTime, so the reported end never lies
        /// more than 10 ms past the last frame time.
        /// </summary>
        private static readonly double MaxLastFrameLifeTime = 0.010; // 10 ms is max life time of last valid scan line when data comes.

        /// <summary>
        /// Cleared by the first FrameTimes query in scanning mode and never set again.
        /// </summary>
        private static bool warnOnFrameTimes = true;

        /// <summary>
        /// Null unless the buffer was built with supportFrameDelayRelease; DelayRelease then
        /// returns false and frames are released at once.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Frame> _delayReleaseFrames;

        /// <summary>
        /// Serializes frame modifications when present.
        /// Required on multithread systems, where multiple threads possibly modifies this.
        /// </summary>
        public object SyncRoot // protects changes to FRAME lists
        {
            get { return _frames.SyncRoot; }
        }

        #region Properties

        /// <summary>
        /// Interface for accessing frames.
        /// </summary>
        public FrameContainer Frames
        {
            get { return _frames; }
        }

        /// <summary>
        /// Minimum copies to be performed of each frame by CopyInterval function.
        /// </summary>
        public int MinimumCopyCount { get; set; } = 1;

        /// <summary>
        /// Maximum number of initially recorded frames hold by frame buffer.
        /// Normally buffer doesn't have max limit but frame count increase based on output variables.
        /// 
        /// If MaxSize set the frames above MaxSize are deleted.
        /// </summary>
        public int MaxSize
        {
            get { return _frames.MaxSize; }
            set { _frames.MaxSize = value; } // set size and delete frames when MaxSize decreases. Use as soft max.
        }

        internal bool AutoDeleteFrames { get; set; }

        /// <summary>
        /// Nonzero value delays actual release of frames to frame lists.
        /// May help to handle flush and dispaly issues.
        /// </summary>
        internal bool DelayRelease(Frame frame)
        {
            if (_delayReleaseFrames == null)
                return false;

            // The check is for equality, so the queue never grows past MaxDelayReleaseFrames as
            // long as frames enter it only here.
            if (_delayReleaseFrames.Count == MaxDelayReleaseFrames)
            {
                Frame releaseFrame = _delayReleaseFrames.Dequeue();
                releaseFrame.InternalDoRelease();
            }
            _delayReleaseFrames.Enqueue(frame);

            return true;
        }

        #endregion

        /// <summary>
        /// Frames are kept in time order; Find, First, Last and the index-range logic below depend
        /// on that order.
        /// </summary>
        private readonly FrameContainer _frames = new FrameContainer(0);

        private static readonly bool DebugFrames = false;

        /// <summary>
        /// Buffer allocating frames from specific records allocator.
        /// </summary>
        public FrameBuffer(ProcessingCache owner, bool checkOwner = true, bool supportFrameDelayRelease = false)
            : base(owner, checkOwner)
        {
            if (supportFrameDelayRelease)
                _delayReleaseFrames = new System.Collections.Generic.Queue<Frame>(MaxDelayReleaseFrames);
        }

        /// <summary>
        /// Frames are released before the base class is torn down, while the owner is still
        /// reachable.
        /// </summary>
        protected override void OnDestroy()
        {
            ReleaseFrames();

            base.OnDestroy();
        }

        /// <summary>
        /// Returns total number of frames in the buffer.
        /// </summary>
        /// <returns></returns>
        public int TotalFrames()
        {
            return _frames.Count;
        }

        internal Frame FirstFrame()
        {
            return _frames.First;
        }

        internal Frame LastFrame()
        {
            return _frames.Last;
        }

        /// <summary>
        /// User callable replacement for frame buffer insertion. Use checkTime so that existing frame with the same time
        /// will be erased.
        /// </summary>
        /// <param name="f"></param>
        /// <param name="checkTime"></param>
        public void InsertFrame(Frame f, bool checkTime = false)
        {
            lock (_frames.SyncRoot)
            {
                if (checkTime)
                {
                    int index = _frames.Find(f.FrameTime);
                    // Find can return Count when no frame lies at or after the time, so the index
                    // is range-checked before use.
                    if (index >= 0 && index < _frames.Count)
                    {
                        Frame g = _frames[index];
                        if (g.FrameTime == f.FrameTime && g.AllocatedSize() == f.AllocatedSize()) // previous image had never entered process
                        {
                            _frames.RemoveAt(index);
                            ((IDisposable)g).Dispose();
                        }
                    }
                }

                if (DebugFrames && _frames.Contains(f))
                {
                    Logger.WriteLineError("DM Debug break 7");
                    if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                        Debugger.Break();
                }

                _frames.Add(f);
            }
        }

        /// <summary>
        /// Delayed release is switched off on each frame first, so Frame.Release frees it now and
        /// does not push it back into the delay queue that is being emptied just below. The frame
        /// list is released and cleared under SyncRoot.
        /// </summary>
        private void ReleaseFrames()
        {
            lock (_frames.SyncRoot)
            {
                foreach (Frame f in _frames)
                {
                    f.Set(FrameFlagsEnum.DelayRelease, false); // disable delayed release on list clear
                    Frame.Release(f);
                }
                _frames.Clear();
            }
            if (_delayReleaseFrames != null)
            {
                foreach (Frame f in _delayReleaseFrames)
                    f.InternalDoRelease();
                _delayReleaseFrames.Clear();
            }
        }

        /// <summary>
        /// Pops the frame so that caller is responsible to release it.
        /// A private function for use when creating buffers and image pools.
        /// </summary>
        internal Frame PopFrame()
        {
            lock (_frames.SyncRoot)
            {
                Frame f = _frames.First;
                if (f != null)
                    _frames.RemoveFirst();
                return f;
            }
        }

        /// <summary>
        /// Returns end index of frame array.
        /// </summary>
        internal int End()
        {
            return _frames.Count;
        }

        private int Find(TimeStamp time)
        {
            return _frames.Find(time);
        }

        /// <summary>
        /// Returns total number of sample vectors hold by the buffer.
        /// </summary>
        public override int GetTotalVectors()
        {
            return TotalFrames();
        }

        /// <summary>
        /// Whether buffer have any data.
        /// </summary>
        public override bool HasData()
        {
            return _frames.Count > 0;
        }

        /// <summary>
        /// Returns specific frame from the buffer.
        /// </summary>
        /// <param name="time">Identifies the frame based on time</param>
        /// <param name="checkValidTo">Checks whether valid region is after previous or before issued time</param>
        /// <returns>Frame found, null if not found</returns>
        public Frame GetFrame(TimeStamp time, bool checkValidTo = true)
        {
            Frame frame = null;
            GetFrameIndex(time, out frame, checkValidTo);
            return frame;
        }

        /// <summary>
        /// Retrieves frame index from frame buffer.
        /// </summary>
        /// <param name="time">Time of searched frame</param>
        /// <param name="frame">Frame reference retrieved from the buffer</param>
        /// <param name="checkValidTo">If true take into account geometry changes</param>
        /// <returns>Index of retrived frame</returns>
        public int GetFrameIndex(TimeStamp time, out Frame frame, bool checkValidTo = true)
        {
            frame = null;

            lock (_frames.SyncRoot)
            {
                if (_frames.Count == 0)
                    return -1;

                int frameIdx = _frames.Find(time);
                // Count is checked first because Find may return Count and that index would be
                // read out of range.
                if (checkValidTo && frameIdx != _frames.Count)
                {
                    TimeStamp validTo = _frames[frameIdx].GetValidTo();
                    if (!validTo.IsError() && time >= validTo) // image not valid after entered validTo value
                        frameIdx++;
                }
                if (checkValidTo && frameIdx != _frames.Count && Owner != null)
                {
                    UpdateIdMask geomChange = Owner.GetUpdateMask(time, _frames[frameIdx].GetTime());
                    if (geomChange.Contains(UpdateIdEnum.Geometry))
                    {
                        Logger.WriteLineWarning("GetFrame. No valid frames between({0}, {1}). ValidTo {2}.",
                                _frames[frameIdx].GetTime(), time, _frames[frameIdx].GetValidTo());
                        // Setting the index to Count makes the range check below fail, so the
                        // method returns -1.
                        frameIdx = _frames.Count; // not valid after geometry change
                    }
                }
                if (frameIdx >= 0 && frameIdx < _frames.Count)
                {
                    frame = _frames[frameIdx];
                    return frameIdx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns time of particular frame from the buffer.
        /// </summary>
        /// <param name="frameIndex">Frame to search</param>
        /// <param name="time">Retrieved time</param>
        /// <param name="checkValidTo">Checks whether valid region is after previous or before issued time</param>
        public bool GetFrameTime(int frameIndex, out TimeStamp time, bool checkValidTo = true)
        {
            time = TimeStamp.ErrorTime;

            lock (_frames.SyncRoot)
            {
                if (_frames.Count <= frameIndex)
                    return false;
                time = _frames[frameIndex].FrameTime;
                return true;
            }
        }

        /// <summary>
        /// Returns array of frame times withing given interval.
        /// </summary>
        internal TimeStamp[] GetFrameTimes(TimeStamp fromTime, TimeStamp toTime)
        {
            lock (_frames.SyncRoot)
            {
                // search first frame index
                int first = -1;
                int last = -1;
                for (int i = 0; i < _frames.Count; ++i)
                {
                    if (_frames[i].FrameTime >= fromTime)
                    {
                        first = i;
                        break;
                    }
                }

                // search last frame index
                for (int i = _frames.Count - 1; i >= 0; --i)
                {
                    if (_frames[i].FrameTime <= toTime)
                    {
                        last = i;
                        break;
                    }
                }
                if (first >= 0 && last >= 0)
                {
                    int length = last - first + 1;
                    TimeStamp[] result = new TimeStamp[length];

                    for (int i = first; i <= last; ++i)
                        result[i - first] = _frames[i].FrameTime;

                    return result;
                }
            }
            return new TimeStamp[0];
        }

        /// <summary>
        /// Returns a group of frames within given interval.
        /// </summary>
        internal Frame[] GetFrames(TimeInterval interval, IntervalHandlingEnum intervalHandling, GeomChangeEnum geomChange)
        {
            Frame[] result = null;

            lock (_frames.SyncRoot)
            {
                // last is exclusive, so last - first is the frame count. Example: first 2 and last
                // 5 give frames 2, 3 and 4.
                if (GetFrames(interval, out int first, out int last, intervalHandling, geomChange))
                {
                    result = new Frame[last - first];
                    for (int i = 0; i < result.Length; ++i)
                        result[i] = _frames[first + i];
                }
            }

            return result;
        }

        /// <summary>
        /// Retrieves frame indexes containing given interval from frame buffer.
        /// </summary>
        /// <param name="interval">Frame</param>
        /// <param name="first">Output frame index. Must have a value.</param>
        /// <param name="last">Output frame index, excluding value itself.</param>
        /// <param name="intervalHandling">Type of handling interval nearmost to timestamp.</param>
        /// <param name="geomChange">If UseGeomChanges the geometry change useage check is layered on top of defined intervalHandling. Could swap interval open end to outside the geom range.</param>
        internal bool GetFrames(TimeInterval interval, out int first, out int last,
            IntervalHandlingEnum intervalHandling = IntervalHandlingEnum.InsideInterval, GeomChangeEnum geomChange = GeomChangeEnum.UseGeomChanges)
        {
            first = last = -1;

            // This early check runs outside the lock, so the count may change before the lock is
            // taken.
            if (interval.IsEmpty() || _frames.Count == 0)
                return false;

            lock (_frames.SyncRoot)
            {
                first = _frames.Find(interval.Start);
                last = _frames.Find(interval.End);

                if (first == -1) // not found
                    return false;

                // open interval and geom change case test for start interval
                if (geomChange == GeomChangeEnum.UseGeomChanges
                        && !_frames[first].GetValidTo().IsError() && interval.Start >= _frames[first].GetValidTo())
                {
                    // When first and last point at the same frame, last is moved as well so that
                    // it does not fall behind first.
                    if (first == last)
                        last++;
                    first = first + 1;
                }

                // geom change test for end interval; first may have been moved to Count above
                if (geomChange == GeomChangeEnum.UseGeomChanges && last != -1 && first != _frames.Count)
                {
                    if (!_frames[first].GetValidTo().IsError() && _frames[first].GetValidTo() < _frames[last].GetTime())
                    {
                        // Searches back from the ValidTo position to the last frame that starts at
                        // or before first's ValidTo.
                        last = _frames.Find(_frames[first].GetValidTo());
                        while (last > first && _frames[first].GetValidTo() < _frames[last].GetTime())
                            last--;
                    }
                }

                // expand to interval to get first match on the right side of interval
                if (intervalHandling == IntervalHandlingEnum.BeyondInterval && last != _frames.Count && _frames[last].GetTime() < interval.End)
                {
                    int next = last + 1;
                    if (next != _frames.Count && (geomChange == GeomChangeEnum.IgnoreGeomChanges || _frames[last].GetValidTo().IsError() || _frames[next].GetTime() < _frames[last].GetValidTo()))
                        last++;
                }

                // Turns last into an exclusive end. An index already equal to Count is left as it
                // is.
                if (last != _frames.Count)
                    last++;

                // Returns false when the range is empty, for example when first was moved to
                // Count.
                return first < last; // frame container end and no valid frames
            }
        }

        /// <summary>
        /// Returns current vector increment.
        /// </summary>
        public override int VectorIncrement(TimeStamp t)
        {
            return Owner.GetGridSize(t).Samples * Owner.GetSampleSize();
        }

        /// <summary>
        /// Creates and inserts new frame to the processing buffer. Does not release the memory on destruction.
        /// </summary>
        internal Frame InsertFrame(TimeStamp time, IntPtr rawAddress, int allocatedSize,
            IVector3D gridSize, int sampleSize, SampleTypeEnum sampleType)
        {
            Frame f = Frame.Create(); // construction requires valid processing cache
            f.Initialize(rawAddress, allocatedSize, time, this, gridSize, sampleSize, sampleType);
            f.ProcessLevel = 0; // No processing done for this frame
            f.Set(FrameFlagsEnum.AllocatedData, rawAddress != IntPtr.Zero);

            lock (_frames.SyncRoot)
                _frames.Add(f);

            return f;
        }

        /// <summary>
        /// Remove frame from frame buffer.
        /// </summary>
        /// <returns>Frame found and removed.</returns>
        public bool RemoveFrame(Frame f)
        {
            if (_frames.Count == 0)
                return false;
            return _frames.Remove(f);
        }

        internal static int FrameSize(IVector3D gridSize, int sampleSize)
        {
            // Bytes per frame are samples times sample size times beams times planes. A zero beam
            // or plane count counts as 1. Example: 256 samples × 2 bytes × 128 beams × 1 = 65536.
            int frameSize = gridSize.Samples * sampleSize;
            int beams = gridSize.Beams;
            int side = gridSize.Dim == 3 ? gridSize.Z : 1;

            if (beams == 0)
                beams = 1; // default when depth (1 = flat image, 3 = volume)

            if (side == 0)
                side = 1; // default, plane 

            return frameSize * beams * side;
        }

        /// <summary>
        /// Creates and returns new detached frame allocating memory is provided for it.
        /// Does not insert the frame to the processing buffer.
        /// </summary>
        public Frame AllocateFrame(TimeStamp time, IVector3D gridSize, int sampleSize, SampleTypeEnum sampleType)
        {
            Records.Record rec = GetRecord();
            if (rec == null)
                throw new InvalidOperationException("TODO Can not access record");

            // The size is computed before the lock so that only frame creation and allocation run
            // under it.
            int frameSize = FrameSize(gridSize, sampleSize);

            lock (_frames.SyncRoot)
            {
                Frame f = Frame.Create(); // construction requires valid processing cache

                f.Initialize(rec.Allocator.Allocate(frameSize, f), frameSize, time, this, gridSize, sampleSize, sampleType);
                f.Set(FrameFlagsEnum.AllocatedData, true);

                return f;
            }
        }

        /// <summary>
        /// Clear the frame buffer buffer from all frames.
        /// </summary>
        public void ClearFrameList()
        {
            ReleaseFrames();
        }

        public override IntPtr GetVector(TimeStamp t)
        {
            IntPtr vecPtr = IntPtr.Zero;
            // When no frame covers t, the code logs an error and falls back to the first frame, so
            // it returns Zero only on an empty buffer.
            Frame fTemp = _frames.At(t);

            if (fTemp != null)
                vecPtr = fTemp.FrameAddress();
            else
            {
                fTemp = FirstFrame();
                if (fTemp != null)
                {
                    Logger.WriteLineError("Sam, DebugBreak at FrameBuffer.GetVector.");
                    if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                        Debugger.Break();
                    vecPtr = fTemp.FrameAddress();
                }
            }
            return vecPtr;
        }

        /// <summary>
        /// Retrieves sample vector list within given interval.
        /// </summary>
        /// <param name="interval">Time interval</param>
        /// <param name="vectors">Vector list containing retrieved vectors</param>
        /// <param name="intervalHandling">Interval handling policy</param>
        /// <param name="geomChange">Geometric change policy</param>
        public override bool GetVectors(TimeInterval interval, VectorContainer vectors,
            IntervalHandlingEnum intervalHandling, GeomChangeEnum geomChange)
        {
            lock (_frames.SyncRoot)
            {
                if (GetFrames(interval, out int first, out int last, intervalHandling, geomChange))
                {
                    while (first < last)
                    {
                        Frame f = _frames[first++];
                        vectors.Add(new VectorPointer(f.FrameAddress(), f.FrameTime, f.VectorIncrement));
                    }
                    return true;
                }
            }
            return false;
        }

        internal override bool SpecificGet(RecordParams name, object input, out object value, TimeStamp time)
        {
            value = null;

            RecordParams item = ParamTypes.VerifyType(ParamTypes.FrameBuffer, name);
            switch ((int)item)
            {
                case (int)WellKnownRecordParams.Redirect:
                    return base.SpecificGet(name, input, out value, time);
                case (int)WellKnownRecordParams.FrameCount:
                    // With a TimeInterval as input, only frames inside the interval are counted
                    // and geometry changes are ignored. Any other input gives the total count.
                    if (VarParam.Is<TimeInterval>(input) && _frames.Count > 0)
                    {
                        TimeInterval interval = (TimeInterval)input;
                        lock (_frames.SyncRoot)
                        {
                            TimeInterval timeInterval = new TimeInterval(interval.Start, interval.End);

                            if (GetFrames(timeInterval, out int first, out int last, IntervalHandlingEnum.InsideInterval, GeomChangeEnum.IgnoreGeomChanges))
                                value = last - first;
                            else
                                value = 0;
                        }
                    }
                    else
                    {
                        value = _frames.Count;
                    }
                    break;
                case (int)WellKnownRecordParams.FrameTime:
                    {
                        // Returns false when the index is out of range. The value is then the time
                        // of ErrorTime.
                        bool found = GetFrameTime((int)input, out TimeStamp frameTime, true);
                        value = frameTime.Time;
                        return found;
                    }
            }
            return true; // the request is resolved here
        }

        internal override bool SpecificGet(RecordParams name, ref object value, TimeStamp time)
        {
            RecordParams item = ParamTypes.VerifyType(ParamTypes.FrameBuffer, name);

            switch ((int)item)
            {
                case (int)WellKnownRecordParams.Redirect:
                    return base.SpecificGet(name, ref value, time);
                case (int)WellKnownRecordParams.FrameIndex:
                    Frame temp;
                    value = GetFrameIndex(time, out temp, true);
                    break;
                case (int)WellKnownRecordParams.FrameCount:
                    // A TimeInterval input is left as it is here; only the input overload counts
                    // frames within an interval.
                    if (!(VarParam.Is<TimeInterval>(value) && _frames.Count > 0))
                        value = _frames.Count;
                    break;
                case (int)WellKnownRecordParams.FrameTimes:
                    // In scanning mode, times are extrapolated evenly back from the last frame
                    // using the last spacing. Example: 4 frames, last at 1.0 and previous at 0.9,
                    // give 0.7, 0.8, 0.9 and 1.0. With one frame the spacing is 0, and every entry
                    // equals the last time.
                    if (ScanningMode)
                    {
                        if (warnOnFrameTimes)
                            warnOnFrameTimes = false;

                        lock (_frames.SyncRoot)
                        {
                            int vectorCount = _frames.Count;

                            // estimate previous frame time by extrapolation.
                            double lastFrameTime = vectorCount == 0 ? 0.0 : _frames.Last.GetTime().Time;
                            double frameIncr = vectorCount < 2 ? 0.0 : lastFrameTime - _frames[_frames.Count - 2].GetTime().Time;
                            double firstFrameTime = lastFrameTime - (vectorCount - 1) * frameIncr;

                            double[] result = VarParam.AsArray(ref value, vectorCount);

                            for (int i = 0; i < result.Length; ++i)
                                result[i] = firstFrameTime + i * frameIncr;
                        }
                    }
                    else
                    {
                        lock (_frames.SyncRoot)
                        {
                            int vectorCount = _frames.Count;

                            double[] result = VarParam.AsArray(ref value, vectorCount);

                            for (int i = 0; i < vectorCount; ++i)
                                result[i] = _frames[i].GetTime().Time;
                        }
                    }
                    break;
                case (int)WellKnownRecordParams.FrameVectorIncrement:
                    value = (uint)VectorIncrement(time);
                    break;
            }
            return true; // the request is resolved here
        }

        protected internal override ParameterAccessStatus SpecificSet(RecordParams name, object value, TimeStamp time)
        {
            RecordParams item = ParamTypes.VerifyType(ParamTypes.FrameBuffer, name, value);
            switch ((int)item)
            {
                // Nothing can be written here; a valid type that is not redirected is reported as
                // read-only.
                case (int)WellKnownRecordParams.WrongPayloadType:
                    return ParameterAccessStatus.WrongType;
                case (int)WellKnownRecordParams.Redirect:
                    return base.SpecificSet(name, value, time); // internal
                default:
                    return ParameterAccessStatus.ReadOnly;
            }
        }

        /// <summary>
        /// Makes shallow copies with no owner buffer. At least MinimumCopyCount frames are copied
        /// from start, even past end. When the interval has a length, as many extra frames as the
        /// owner has input ids are added after end.
        /// </summary>
        internal System.Collections.Generic.IList<Frame> FastShallowCopy(TimeInterval timeInterval)
        {
            System.Collections.Generic.List<Frame> frames = new System.Collections.Generic.List<Frame>(_frames.Count);

            lock (_frames.SyncRoot)
            {
                int copyCount = 0;

                TimeStamp start = timeInterval.Start;
                // Falls back to a search that ignores ValidTo, so an expired frame is still used
                // as the start.
                int index = GetFrameIndex(start, out Frame first, true);
                if (first == null)
                    index = GetFrameIndex(start, out first, false);

                TimeStamp end = timeInterval.End;
                if (first != null)
                {
                    int i = index;
                    for (; i < _frames.Count; i++)
                    {
                        Frame src = _frames[i];
                        if (copyCount >= MinimumCopyCount)
                        {
                            // A zero-length interval stops once the minimum count is reached.
                            if (src.GetTime() > end || timeInterval.Length() == 0)
                                break;
                        }

                        Frame dest = src.CreateShallowCopy(null);
                        frames.Add(dest);
                        copyCount++;
                    }

                    bool continuousIntArea = timeInterval.Length() > 0;
                    if (continuousIntArea)
                    {
                        int extraCopyCount = Owner.ModeRecord.GetTotalInputIds().Count;
                        while (extraCopyCount-- > 0 && i < _frames.Count)
                        {
                            Frame src = _frames[i];
                            Frame dest = src.CreateShallowCopy(null);
                            frames.Add(dest);
                            i++;
                        }
                    }
                }
            }
            return frames;
        }

        /// <summary>
        /// Copies frames within the given time interval to another buffer. If shallow is true,
        /// copies vector sample data shallowly. If not, copy the vector data to newly allocated
        /// buffer.
        /// </summary>
        /// <param name="timeInterval">Time interval to copy.</param>
        /// <param name="dataCache">Processing cache to which copy is taking place.</param>
        /// <param name="shallow">Whether to copy data shallowly</param>
        /// <returns>New buffer</returns>
        public override Buffer CopyInterval(TimeInterval timeInterval, ProcessingCache dataCache, bool shallow)
        {
            lock (_frames.SyncRoot)
            {
                // CommonCopyInterval is expected to return a FrameBuffer; the cast throws
                // otherwise.
                FrameBuffer buffer = (FrameBuffer)CommonCopyInterval(timeInterval, dataCache, shallow);

                buffer.MaxSize = MaxSize;

                int copyCount = 0;

                TimeStamp start = timeInterval.Start;
                Frame first = GetFrame(start, true);
                if (first == null)
                    first = GetFrame(start, false);

                TimeStamp end = timeInterval.End;
                // Walks the frames through their neighbour links, not by index. The copy rules are
                // the same as in FastShallowCopy.
                for (; first != null; first = first.FindNeighbour(SearchTypeEnum.Next, false, 1))
                {
                    start = first.GetTime();
                    if (copyCount >= MinimumCopyCount)
                    {
                        if (start > end || timeInterval.Length() == 0)
                            break;
                    }

                    Frame dest;
                    if (shallow)
                        dest = first.CreateShallowCopy(buffer);
                    else
                    {
                        // A deep copy gets its own frame, which is initialized from the source
                        // inside the target buffer.
                        dest = Frame.Create();
                        dest.Initialize(first, buffer); // deep copy
                    }
                    buffer._frames.Add(dest);
                    copyCount++;
                }

                bool copyToBeContinued = timeInterval.Length() > 0;
                // first is the frame where the loop stopped, so the extra frames begin right after
                // the interval.
                if (first != null && copyToBeContinued)
                {
                    int extraCopyCount = Owner.ModeRecord.GetTotalInputIds().Count;

                    while (extraCopyCount-- > 0 && first != null)
                    {
                        Frame dest;
                        if (shallow)
                            dest = first.CreateShallowCopy(buffer);
                        else
                        {
                            dest = Frame.Create();
                            dest.Initialize(first, buffer); // deep copy
                        }
                        buffer._frames.Add(dest);
                        first = first.FindNeighbour(SearchTypeEnum.Next, false, 1);
                    }
                }

                return buffer;
            }
        }

        /// <summary>
        /// Signal frames that certain geometry is no longer valid.
        /// </summary>
        internal override void SetValidTo(TimeStamp startTime, TimeStamp endTime, TimeStamp validToTime)
        {
            // Only frames with startTime <= time < endTime are marked. The scan runs up to the
            // frame found for endTime.
            lock (_frames.SyncRoot)
            {
                if (_frames.Count == 0 || endTime < _frames.First.GetTime())
                    return;

                int end = _frames.Find(endTime);
                // When endTime lies past the last frame, nothing is marked.
                if (end == _frames.Count)
                    return;

                int i = _frames.Find(startTime);
                while (i <= end)
                {
                    if (_frames[i].GetTime() >= startTime && _frames[i].GetTime() < endTime)
                        _frames[i].SetValidTo(validToTime);
                    i++;
                }
            }
        }

        /// <remarks>Frame end time should be calculated from frame time, not from frame end, to get
        /// all reports with correct timing properties.</remarks>
        public override void GetTime(ref TimeStamp first, ref TimeStamp last, GetTimeFlag flag, bool addFrameIncr = true)
        {
            lock (_frames.SyncRoot)
            {
                bool firstTime = (flag & GetTimeFlag.First) != 0, lastTime = (flag & GetTimeFlag.Last) != 0;

                if (firstTime)
                {
                    Frame f = _frames.First;
                    // An empty buffer gives first = LastTime and last = FirstTime, an inverted
                    // range that callers can recognise as no data.
                    first = f == null ? TimeStamp.LastTime : f.GetTime();
                }
                if (lastTime)
                {
                    Frame f = _frames.Last;
                    if (f == null)
                        last = TimeStamp.FirstTime;
                    else
                    {
                        last = f.GetTime();

                        ProcessingCache dataCache = Owner;
                        if (addFrameIncr && dataCache != null)
                        {
                            // Example: a 33 ms increment is capped at 10 ms, so last becomes the
                            // last frame time + 0.010.
                            double frAvgIncr = dataCache.GetFrameIncrement(last);
                            // Add average time incr (min. time between frames) to last frame time.
                            last += System.Math.Min(frAvgIncr, MaxLastFrameLifeTime); // 10 ms < previous frame != last frame, added marker appears always suddenly
                        }
                    }
                }
            }
        }

        internal void PushFrame(Frame f)
        {
            lock (_frames.SyncRoot)
            {
                if (DebugFrames && _frames.Contains(f))
                {
                    Logger.WriteLineError("DM Debug break 6");
                    if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                        Debugger.Break();
                }

                // Modify time stamps if frames are inserted in the same millisecond. Does not fix duplicate
                // time stamps in the buffer.
                if (f != null && _frames.Count > 0 && f.GetTime() <= _frames.Last.GetTime())
                {
                    TimeStamp correctedTime = _frames.Last.GetTime() + 0.001;
                    f.SetTime(correctedTime);
                }

                _frames.Add(f);
            }
        }

        internal override Buffer CloneMe(ProcessingCache dataCache)
        {
            // The target cache's own frame buffer is used when one exists. MaxSize is copied only
            // to a buffer made here.
            FrameBuffer buffer = dataCache != null ? dataCache.GetFrameBuffer() : null;
            if (buffer == null)
            {
                buffer = new FrameBuffer(dataCache, true, _delayReleaseFrames != null)
                {
                    MaxSize = this.MaxSize
                };
            }
            buffer.AutoDeleteFrames = this.AutoDeleteFrames;
            buffer.MinimumCopyCount = this.MinimumCopyCount;
            return buffer;
        }

        public override string ToString()
        {
            return string.Format("Frames in Buffer:{0}", _frames);
        }
    }
}
