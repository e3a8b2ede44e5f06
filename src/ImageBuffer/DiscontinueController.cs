/*
 * Keeps a list of discontinuities for one frame buffer and answers queries about them. A
 * discontinuity is a time interval with missing frames, or a point where the frame period changes.
 * CalculateDiscontinuities walks the buffer's frames and finds gaps, either from a frame-rate
 * threshold or from frame-period update entries. It appends each gap through PushDiscontinuity,
 * which merges a new interval into the last entry when they overlap. DeleteOldDiscontinuities
 * trims entries older than the first frame, while the Do overloads, FindDiscontinuities and Accept
 * read entries by index after Find. Every method that touches the list holds its SyncRoot;
 * CalculateDiscontinuities takes the buffer lock first, then the list lock, then the update cache
 * lock.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure;
using Alsaren.DataManager.Base;


namespace Alsaren.DataManager.ImageBuffer
{
    internal class DiscontinueController : IDisposable
    {
        private readonly FrameBuffer _buffer;
        /// <summary>
        /// Entries are kept in the order pushed. PushDiscontinuity only appends or widens the last
        /// entry, so the index lookups here rely on callers pushing intervals in ascending time.
        /// </summary>
        private readonly QueueList<Discontinuity> _discontinuities = new QueueList<Discontinuity>();

        public DiscontinueController(Buffer buffer)
        {
            // The argument must be a FrameBuffer: otherwise the cast yields null, and
            // DeleteOldDiscontinuities and CalculateDiscontinuities use _buffer without checking
            // it.
            _buffer = buffer as FrameBuffer;
        }

        /// <summary>
        /// Counts the discontinuities that overlap inputInterval and returns the count boxed as an
        /// int. For example, with entries [10,12], [20,25], [30,31], input [11,26] and a hit at
        /// index 0, the value is 2: [10,12] still ends after 11, [20,25] starts before 26, and
        /// [30,31] does not.
        /// </summary>
        internal void Do(RecordParams name, out object value, TimeStamp time, TimeInterval inputInterval)
        {
            lock (_discontinuities.SyncRoot)
            {
                var hitIndex = _discontinuities.Find(inputInterval.Start);
                if (hitIndex != -1)
                {
                    if (hitIndex < _discontinuities.Count)
                    {
                        // An entry that ends at or before the interval start does not overlap it,
                        // so counting begins at the next entry.
                        if (_discontinuities[hitIndex].Interval.End <= inputInterval.Start)
                            ++hitIndex;
                    }
                }

                if (hitIndex == _discontinuities.Count)
                {
                    value = 0;
                    return;
                }

                // The first candidate counts only if it starts before the interval end; the loop
                // then counts the following entries that also start before the end.
                int numDiscs = _discontinuities[hitIndex].Interval.Start < inputInterval.End ? 1 : 0;
                ++hitIndex;
                while (hitIndex != _discontinuities.Count &&
                        _discontinuities[hitIndex].Interval.Start < inputInterval.End)
                {
                    ++numDiscs;
                    ++hitIndex;
                }
                value = numDiscs;
            }
        }

        /// <summary>
        /// Returns the interval of a nearby discontinuity, or null if there is none. For
        /// DiscontinuityRepairAdvised, this is the entry that contains time or the next one after
        /// it. For any other parameter, it is the entry that starts strictly before time.
        /// </summary>
        internal void Do(RecordParams name, out object value, TimeStamp time)
        {
            var isRepairAdvised = name == RecordParams.DiscontinuityRepairAdvised;
            lock (_discontinuities.SyncRoot)
            {
                var hitIndex = _discontinuities.Find(time);
                if (hitIndex == _discontinuities.Count)
                {
                    //nothing found
                }
                else if (isRepairAdvised)
                {
                    if (_discontinuities[hitIndex].Interval.End <= time)
                        hitIndex++;
                }
                else
                {
                    // The hit starts at or after time, so the answer is the previous entry. At
                    // index 0 there is none, and Count is used as the "not found" marker.
                    if (_discontinuities[hitIndex].Interval.Start >= time)
                    {
                        if (hitIndex == 0)
                            hitIndex = _discontinuities.Count;
                        else
                            --hitIndex;
                    }
                }

                value = (hitIndex == _discontinuities.Count) ? null : (object) _discontinuities[hitIndex].Interval;
            }
        }

        //--------------------------------------------------------------------

        protected internal void PushDiscontinuity(TimeInterval i)
        {
            // If i starts inside the last entry, that entry is widened to i.End, or left as is
            // when it already contains i.End. Otherwise i is appended. For example, last [5,8]
            // plus [7,10] becomes [5,10].
            lock (_discontinuities.SyncRoot)
            {
                if (_discontinuities.Count == 0)
                {
                    _discontinuities.Add(new Discontinuity(i));
                    return;
                }

                var last = _discontinuities.Last;

                if (last.Interval.Contains(i.Start))
                {
                    last = _discontinuities.Last;
                    if (!last.Interval.Contains(i.End))
                    {
                        // The widened interval replaces the last entry: the old entry is removed
                        // and a new Discontinuity is added in its place.
                        var copy = new Discontinuity(new TimeInterval(_discontinuities.Last.Interval.Start, i.End));
                        _discontinuities.RemoveAt(_discontinuities.Count - 1);
                        _discontinuities.Add(copy);
                    }
                }
                else
                {
                    _discontinuities.Add(new Discontinuity(i));
                }
            }
        }

        //-------------------------------------------------------------------

        internal void DeleteOldDiscontinuities()
        {
            lock (_discontinuities.SyncRoot)
            {
                // Entries ending before the oldest frame in the buffer are removed from the front.
                // Nothing is removed when the list is empty or the buffer has no frames.
                var first = _buffer.FirstFrame();
                if (_discontinuities.Count <= 0 || first == null)
                    return;

                while (_discontinuities.Count > 0 && _discontinuities.First.Interval.End < first.GetTime())
                {
                    _discontinuities.RemoveFirst();
                }

            }
        }

        //--------------------------------------------------------------------

        internal int FindDiscontinuities(TimeInterval interval, out int start, out int end)
        {
            lock (_discontinuities.SyncRoot)
            {
                start = _discontinuities.Find(interval.Start);
                end = _discontinuities.Find(interval.End);
                if (_discontinuities.Count > 0)
                {
                    if (_discontinuities[start].Interval.End < interval.Start)
                        start = start + 1;

                    if (_discontinuities[end].Interval.End < interval.End)
                        end = end + 1;
                }
                return end - start;
            }
        }

        //--------------------------------------------------------------------

        internal void FlushDiscontinuities()
        {
            lock (_discontinuities.SyncRoot)
            {
                _discontinuities.Clear();
            }
        }

        //--------------------------------------------------------------------

        internal void CalculateDiscontinuities()
        {
            // Frames are compared in pairs: pFrame is the previous frame, and f is the current
            // one. On the first pass both are the first frame, so neither gap test can fire.
            lock (_buffer.SyncRoot)
            {
                var frames = _buffer.Frames;
                if (frames.Count <= 1)
                    return;

                ProcessingCache owner = _buffer.Owner;
                if (owner == null)
                    return;

                lock (_discontinuities.SyncRoot)
                {
                    // The threshold is in frame periods: 2.5 with a 20 ms period means a step of
                    // more than 50 ms counts as missing frames.
                    double discontinuityThreshold = owner.ModeRecord.GetDiscontinuityThreshold();

                    var updateCache = owner.GetUpdateCache();
                    lock (updateCache.SyncRoot)
                    {
                        // it tracks the next FramePeriod update entry after the previous frame's
                        // time. The while loop below advances it past entries at or before that
                        // time.
                        int it = DataModelBase.FindNextUpdateEntry(updateCache, 0,
                            UpdateIdEnum.FramePeriod);
                        var pFrame = frames.First;
                        TimeStamp from = TimeStamp.FirstTime;
                        foreach (var f in frames)
                        {
                            var time = pFrame.GetTime();
                            while (it != updateCache.Count && updateCache[it].First <= time)
                            {
                                ++it;
                                it = DataModelBase.FindNextUpdateEntry(updateCache, it,
                                    UpdateIdEnum.FramePeriod);
                            }
                            // The expected period comes from the frame rate in effect at the
                            // current frame's time.
                            double modePeriod = 1.0 / owner.ModeRecord
                                .GetParameter<double>(
                                    RecordParams.FrameRate,
                                    f.GetTime(),
                                    ParamCategoryEnum.Use);
                            bool foundGap = false;
                            // For example, at 50 frames per second (period 0.02) with threshold
                            // 2.5, frames at 1.02 and 1.10 form a gap, because 1.02 + 0.05 = 1.07
                            // < 1.10.
                            if (time + discontinuityThreshold * modePeriod < f.GetTime())
                            {
                                foundGap = true; //  Missing frame: end - start > threshold * modeperiod
                            }
                            else if (it != updateCache.Count &&
                                     time < updateCache[it].First &&
                                     f.GetTime() >= updateCache[it].First)
                            {
                                foundGap = true; //  Update in between, so break DC 
                            }
                            if (foundGap)
                            {
                                // The gap starts one period after the previous frame, so in the
                                // example above the pushed interval is [1.04, 1.10]. The start
                                // moves earlier to a frame-period update that falls strictly
                                // inside that period.
                                TimeStamp end = time + modePeriod;

                                it = DataModelBase.FindUpdateEntryAfter(updateCache, time,
                                    UpdateIdEnum.FramePeriod);
                                if (it < updateCache.Count)
                                {
                                    if (updateCache[it].First > time &&
                                        updateCache[it].First < end)
                                    {
                                        end = updateCache[it].First;
                                    }
                                }

                                PushDiscontinuity(new TimeInterval(end, f.GetTime()));

                                // Marks the stretch from the end of the previous gap up to the new
                                // gap start on the buffer; from then moves forward so the next
                                // call begins at this gap.
                                _buffer.SetValidTo(from, end, end);

                                from = end;
                            }
                            pFrame = f;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_discontinuities.SyncRoot)
            {
                _discontinuities.Clear();
            }
        }

        /// <summary>
        /// Rejects loop when discontinuities cover more than 30% of its length. For example, a loop
        /// of length 1.0 with overlaps of 0.2 and 0.15 fails after the second overlap, at 0.35. The
        /// lock is re-entered inside FindDiscontinuities, which is allowed because Monitor locks
        /// are re-entrant.
        /// </summary>
        public bool Accept(TimeInterval loop)
        {
            lock (_discontinuities.SyncRoot)
            {
                int start, end;
                FindDiscontinuities(loop, out start, out end);
                double dcSum = 0;
                while (start < end)
                {
                    dcSum += _discontinuities[start].Interval.Intersect(loop).Length();
                    if (dcSum / loop.Length() > 0.3)
                    {
                        return false;
                    }
                    ++start;
                }
                return true;
            }
        }
    }
}
