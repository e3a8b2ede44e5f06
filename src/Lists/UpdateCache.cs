/*
 * Keeps update entries, each with a time stamp First and UpdateBits Second, in the time-ordered
 * QueueList base. AddToCache either merges an entry into one at the same time by ORing its bits or
 * inserts it in order. GetUpdateMask ORs the bits of entries inside a time range.
 * RemoveUpdateEntriesAfter drops entries later than a change time and broadcasts a flush through
 * the owning DataModelBase. These operations run under the cache's SyncRoot lock.
 */
namespace Alsaren.DataManager.Lists
{
    using System;
    using Alsaren.Infrastructure;
    using Base;
    using Data;

    // update cache, only insert, remove first/last
    internal class UpdateCache : QueueList<DataModelBase.UpdateEntry>
    {
        private static readonly bool DebugUpdateCache;

        private readonly DataModelBase _dataModelBase;

        /// <summary>
        /// An initialCapasity of 0 or less gives the base default of 10 slots.
        /// </summary>
        public UpdateCache(DataModelBase dataModelBase, int initialCapasity = 0)
            : base(initialCapasity)
        {
            _dataModelBase = dataModelBase;
        }

        public override void Add(DataModelBase.UpdateEntry item)
        {
            base.Add(item);
            Logger.WriteLineInfoIf(DebugUpdateCache, "UpdateCache.Add({0})", item);
        }

        public override bool Remove(DataModelBase.UpdateEntry item)
        {
            Logger.WriteLineInfoIf(DebugUpdateCache, "UpdateCache.Remove({0})", item);
            return base.Remove(item);
        }

        public override void RemoveAt(int index)
        {
            Logger.WriteLineInfoIf(DebugUpdateCache, "UpdateCache.RemoveAt({0})", index);
            base.RemoveAt(index);
        }

        public override void RemoveFirst()
        {
            Logger.WriteLineInfoIf(DebugUpdateCache, "UpdateCache.RemoveFirst");
            base.RemoveFirst();
        }

        /// <remarks>Fast updates of large calls, this will be invoked from parameter tweaks. bit OR</remarks>
        public void AddToCache(DataModelBase.UpdateEntry myEntry)
        {
            lock (SyncRoot)
            {
                if (Count == 0)
                {
                    Add(myEntry);
                    return;
                }
                var added = false;
                // Only the first entry with an equal time is merged; setting added stops the loop.
                for (var i = 0; !added && i < Count; i++)
                {
                    var updateEntry = this[i];
                    if (updateEntry.First == myEntry.First)
                    {
                        added = true;
                        // The new bits are ORed into the stored entry instead of adding a second
                        // entry for that time.
                        updateEntry.Or(myEntry.Second);
                    }
                }
                if (!added)
                {
                    Add(myEntry);
                }
            }
        }

        public void CopyFrom(UpdateCache fromUpdateCache, TimeInterval interval)
        {
            // The source lock is taken first and held throughout, so the source entries cannot
            // change during the copy.
            lock (fromUpdateCache.SyncRoot)
                lock (SyncRoot)
                {
                    // first find the range, then copy them outs.
                    var frameIndex = fromUpdateCache.Find(interval.Start);
                    // Nothing is copied when Find for the start returns Count. Otherwise every
                    // entry from the start index through the end index, inclusive, is added and
                    // sorted into this cache.
                    if (frameIndex == fromUpdateCache.Count) return;
                    var frameEndIndex = fromUpdateCache.Find(interval.End);
                    for (var i = frameIndex; i <= frameEndIndex; i++)
                    {
                        Add(fromUpdateCache[i]);
                    }
                }
        }

        public UpdateBits GetUpdateMask(TimeStamp firstTime, TimeStamp lastTime)
        {
            // An error time at either end, or a first time that IsLast, gives an empty mask
            // without searching.
            if (firstTime.IsError() || lastTime.IsError() || firstTime.IsLast())
            {
                return UpdateBits.Empty;
            }
            if (firstTime > lastTime)
            {
                throw new ArgumentException(string.Format("GetUpdateMask, first time:{0} must <= last time:{1}.", firstTime, lastTime));
            }
            lock (SyncRoot)
            {
                if (Count == 0) return UpdateBits.Empty;
                // first find the range, then copy them outs.
                var idx = Find(firstTime);
                var idxEnd = Find(lastTime);
                var update = new UpdateBits(0);
                var ue = this[idx];
                // The entry found for firstTime counts only if its time is strictly after
                // firstTime and not after lastTime, so an entry exactly at firstTime is left out.
                if ((ue.First > firstTime) && (ue.First <= lastTime))
                    update = ue.Second;
                // Later entries up to the end index, and never past the last entry, are ORed in
                // when their time is not after lastTime.
                while ((idx < idxEnd) && (idx < Count - 1))
                {
                    idx++;
                    ue = this[idx];
                    if (ue.First <= lastTime) // since the first frame time is the upper bound
                    {
                        update = update.BitOr(ue.Second);
                    }
                }
                return update;
            }
        }

        internal void RemoveUpdateEntriesAfter(UpdateIdEnum mask, TimeStamp changeTime)
        {
            lock (SyncRoot)
            {
                var removed = false;
                // Walks back from the newest entry and stops at the first one at or before
                // changeTime, which relies on the time order kept by Add.
                for (var index = Count - 1; index >= 0; index--)
                {
                    DataModelBase.UpdateEntry updateEntry = this[index];
                    if (updateEntry.First <= changeTime)
                    {
                        break;
                    }
                    // remove entries after the rewind location.
                    RemoveAt(index);
                    removed = true;
                }
                if (removed) // fire a update event with those impacted by rewind, return the changed even out
                {
                    // FlushUpdate runs while the lock is held, so anything it adds to this cache
                    // on the same thread is trimmed off afterwards, using this count.
                    var count = Count;

                    _dataModelBase.FlushUpdate(new Update(mask, null, BroadCastTypeEnum.BroadCast), BroadCastTypeEnum.BroadCast);

                    // Entries are dropped from the end until the cache is back to its size from
                    // before the flush.
                    while (count < Count)
                    {
                        RemoveAt(Count - 1);
                    }
                }
            }
        }
    }
}
