/*
 * Keeps ITimeMark items sorted by time in one array, with the live items stored contiguously
 * between a first index and a next index, so removing the head only advances the first index. Add
 * appends an item and moves it back into time order. When the array end is reached, it compacts
 * the live range to the front, and it grows a full array to at least double its length. IndexOf
 * binary-searches on time and then matches by identity among items with equal times. Indexing,
 * adding, removal and search run under the SyncRoot lock.
 */
namespace Alsaren.DataManager.Lists
{
    using System;
    using System.Collections.Generic;
    using System.Runtime;
    using Data;
    using Alsaren.Infrastructure;

    /// <summary>
    /// Ring buffer data structure of type T
    /// </summary>
    ///
    /// <typeparam name="T">Generic type parameter.</typeparam>
    ///
    /// <remarks>
    /// The ring does not shuffle its elements upon deletion of the first element, avoiding excess copying of intermediary objects.
    /// It is best used under SMALL AMOUNTS of total element or in PRIMITIVE VALUE UPDATE phases.
    /// Originally, the elements are stored in a 10-sized array.  As more items are appended,
    /// the ring doubles its size when it is full.
    /// </remarks>
    public class QueueList<T> where T : ITimeMark
    {
        /// <summary>
        /// Live items occupy _list[_firstIndex] up to, but not including, _list[_nextIndex], in
        /// ascending Time order. Slots outside that range are kept at default(T).
        /// </summary>
        private T[] _list;
        private int _firstIndex;
        private int _nextIndex;

        private const int DefaultSize = 10;

        /// <summary>
        /// There is no wrap-around: a logical index is an offset from _firstIndex, which works
        /// because the live range is always contiguous.
        /// </summary>
        [TargetedPatchingOptOut(Constants.SafeInline)]
        private int ToActualIndex(int logicalIndex)
        {
            return _firstIndex + logicalIndex;
        }

        public int Capacity
        {
            [TargetedPatchingOptOut(Constants.SafeInline)]
            get
            {
                lock (SyncRoot)
                {
                    return _list.Length;
                }
            }
            // Setting a different value resizes under the lock. While items are held,
            // UpdateCapacity raises the request to at least double the current length: asking a
            // 10-slot queue that holds items for 5 gives 20.
            set
            {
                if (value != _list.Length)
                {
                    lock (SyncRoot)
                    {
                        UpdateCapacity(value);
                    }
                }
            }
        }

        public object SyncRoot
        {
            [TargetedPatchingOptOut(Constants.SafeInline)]
            get { return _sync; }
        }

        public int Count
        {
            get { return _nextIndex - _firstIndex; }
        }

        public T this[int index]
        {
            get
            {
                lock (SyncRoot)
                {
                    if ((index < 0) || (index >= Count))
                        throw new ArgumentOutOfRangeException("index", string.Format("Index {0} out of range {1}", index, Count));

                    return _list[ToActualIndex(index)];
                }
            }
        }

        /// <summary>
        /// Returns default(T) instead of throwing when the queue is empty, so an empty queue and a
        /// stored default value look the same.
        /// </summary>
        internal T First
        {
            get
            {
                lock (SyncRoot)
                {
                    return Count == 0 ? default(T) : _list[_firstIndex];
                }
            }
        }

        internal T Last
        {
            get
            {
                lock (SyncRoot)
                {
                    return Count == 0 ? default(T) : _list[_nextIndex - 1];
                }
            }
        }

        private readonly object _sync = new object(); // To avoid remote run on our objects.

        /// <summary>
        /// A capacity of zero or less falls back to DefaultSize, 10 slots.
        /// </summary>
        public QueueList(int capacity = 0)
        {
            if (capacity <= 0)
            {
                capacity = DefaultSize;
            }
            _list = new T[capacity];
            _firstIndex = 0;
            _nextIndex = 0;
        }

        /// <summary>
        /// Moves the live range to the array start so appends have room again, then clears the
        /// vacated tail slots so they no longer reference items. Example: first 3, next 8 becomes
        /// first 0, next 5, with slots 5 to 7 cleared. It does nothing when the range already
        /// starts at 0.
        /// </summary>
        private void Rearrange()
        {
            if (_firstIndex > 0)
            {
                var count = Count;
                Array.Copy(_list, _firstIndex, _list, 0, count);
                for (var index = count; index < _nextIndex; index++)
                    _list[index] = default(T);
                _nextIndex = _nextIndex - _firstIndex;
                _firstIndex = 0;
            }
        }

        /// <summary>
        /// Update the capacity; when the queue holds elements, the capacity at least doubles.
        /// </summary>
        protected virtual void UpdateCapacity(int capacity, bool removeFirst = false)
        {
            // A negative request means DefaultSize; with no items the array is simply resized,
            // which can shrink it.
            if (capacity < 0) capacity = DefaultSize;
            if (Count == 0)
            {
                Array.Resize(ref _list, capacity);
                _firstIndex = 0;
                _nextIndex = 0;
            }
            else
            {
                var ringOldCapacity = _list.Length;
                // With items present the new size is at least double, so a full 10-slot array
                // asked for -1 becomes 20.
                if (capacity < ringOldCapacity * 2) capacity = ringOldCapacity * 2;

                // Both boundary items are remembered so the compaction below can be checked for
                // keeping both ends in place; a mismatch throws.
                var last = _list[_nextIndex - 1];
                var first = _list[_firstIndex];
                try
                {
                    Array.Resize(ref _list, capacity);
                    // _nextIndex can never exceed the old length; this checks that invariant
                    // before compacting.
                    if (_nextIndex > ringOldCapacity)
                    {
                        throw new InvalidOperationException("Invalid _nextIndex.");
                    }
                    Rearrange();
                    if (Count > 0 && (!Equals(last, _list[_nextIndex - 1]) || !Equals(first, _list[_firstIndex])))
                    {
                        throw new InvalidOperationException();
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLineError("UpdateCapacity failed. {0}", e);
                    // The failure is logged and rethrown with its original stack, so the caller
                    // still sees it.
                    throw;
                }
            }
        }

        /// <summary>
        /// Searches only the live slots of the raw array, with OnFindIndex supplying each item's
        /// Time as the key. UpdateCache uses the result as a logical index.
        /// </summary>
        public int Find(TimeStamp time)
        {
            lock (SyncRoot)
            {
                return ListEx.FindIndex(this._list, time, OnFindIndex, _firstIndex, Count);
            }
        }

        private TimeStamp OnFindIndex(T item)
        {
            return item.Time;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new RingEnumerator(this);
        }

        /// <summary>
        /// One insertion-sort pass: the newest item at the end is swapped backward while its Time
        /// is strictly earlier than its neighbour's. An item with an equal time therefore lands
        /// after the existing ones. Example: 1,3,5 plus 4 gives 1,3,5,4, then 1,3,4,5, and the pass
        /// stops at 3.
        /// </summary>
        protected virtual void SortElementAfterAdd()
        {
            // inserting, sorting
            for (var i = _nextIndex - 1; i > _firstIndex; i--)
            {
                if (_list[i].Time < _list[i - 1].Time)
                {
                    var temp = _list[i];
                    _list[i] = _list[i - 1];
                    _list[i - 1] = temp;
                }
                else break;
            }
        }

        public virtual void Add(T item)
        {
            lock (SyncRoot)
            {
                if (Count >= _list.Length)
                {
                    // A full array is grown to at least double its length before the new item is
                    // stored.
                    UpdateCapacity(-1, _list.Length > 0 && item.Time > _list[_list.Length - 1].Time);
                }
                // If the only free slots are before _firstIndex, compaction makes room at the end.
                if (_nextIndex >= _list.Length) Rearrange();
                _nextIndex++;
                _list[_nextIndex - 1] = item;
                SortElementAfterAdd();
                // Compacting again once the end is reached leaves room for the next Add when head
                // slots are free; on a full array with _firstIndex at 0 it changes nothing.
                if (_nextIndex >= _list.Length) Rearrange();
            }
        }

        public virtual void Clear()
        {
            Reset(DefaultSize);
        }

        /// <summary>
        /// Clears the live slots, zeroes both indexes and resizes to size, so Clear also shrinks a
        /// grown array back to 10 slots.
        /// </summary>
        protected virtual void Reset(int size)
        {
            lock (SyncRoot)
            {
                for (var index = _firstIndex; index < _nextIndex; index++)
                    _list[index] = default(T);
                _firstIndex = _nextIndex = 0;
                Array.Resize(ref _list, size);
            }
        }

        /// <summary>
        /// IndexOf takes the same lock again; Monitor locks are re-entrant on one thread, so this
        /// does not block.
        /// </summary>
        public bool Contains(T item)
        {
            lock (SyncRoot)
            {
                return IndexOf(item) >= 0;
            }
        }

        public virtual bool Remove(T item)
        {
            lock (SyncRoot)
            {
                var index = IndexOf(item);
                if (index >= 0)
                {
                    RemoveAt(index);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// QuickSearch item in the list, it checkes BYREFERENCE! it could return a valid value even if 2 key are exactly the same.
        /// </summary>
        public int IndexOf(T item)
        {
            lock (SyncRoot)
            {
                // The comparer looks only at Time, so with several items at the same time the
                // search can land on any of them; identity is checked next by reference.
                var index = Array.BinarySearch(_list, _firstIndex, Count, item, new FrameTimeCompare());
                if ((index >= _firstIndex) &&
                    (!ReferenceEquals(item, _list[index])))
                {
                    // Scans outward from the hit, backward first and then forward, only through
                    // neighbours with an equal Time, looking for the very same object. If none
                    // matches, the result is -1.
                    var currentIndex = index;
                    index = -1;
                    for (var i = currentIndex - 1; (i >= _firstIndex) && (_list[i].Time == item.Time); i--)
                    {
                        if (ReferenceEquals(item, _list[i]))
                        {
                            index = i;
                            break;
                        }
                    }
                    if (index == -1)
                    {
                        for (var i = currentIndex + 1; (i < _nextIndex) && (_list[i].Time == item.Time); i++)
                        {
                            if (ReferenceEquals(item, _list[i]))
                            {
                                index = i;
                                break;
                            }
                        }
                    }
                }
                // Converts the array position to a logical index; a negative search result,
                // meaning no item has that time, becomes -1.
                return index < 0 ? -1 : index - _firstIndex;
            }
        }

        public virtual void RemoveFirst()
        {
            RemoveAt(0);
        }

        public virtual void RemoveAt(int index)
        {
            lock (SyncRoot)
            {
                // An empty queue returns before the index is checked, so RemoveAt on an empty
                // queue never throws.
                if (Count == 0) return;
                if ((index < 0) || (index >= Count))
                {
                    throw new ArgumentOutOfRangeException("index", string.Format("Index {0} out of range {1}", index, Count));
                }
                // Removing the head costs O(1): its slot is cleared and _firstIndex advances, and
                // the freed slot is reclaimed by a later compaction.
                if (index == 0)
                {
                    _list[_firstIndex] = default(T);
                    _firstIndex++;
                }
                else
                {
                    var idx = ToActualIndex(index);
                    // Other positions shift the following items left by one and clear the old last
                    // slot, keeping the range contiguous.
                    Array.Copy(_list, idx + 1, _list, idx, Count - index - 1);
                    _nextIndex--;
                    _list[_nextIndex] = default(T);
                }
            }
        }

        public override string ToString()
        {
            lock (SyncRoot)
            {
                if (Count == 0) return "empty queue";
                return string.Format("(count:{0}. First:{1}, last:{2})", Count, _list[_firstIndex], _list[_nextIndex - 1]);
            }
        }

        /// <summary>
        /// Orders items by Time only, so distinct items with equal times compare as 0.
        /// </summary>
        private class FrameTimeCompare : IComparer<T>
        {
            public int Compare(T x, T y)
            {
                if (x.Time == y.Time)
                {
                    return 0;
                }
                if (x.Time < y.Time)
                {
                    return -1;
                }
                return 1;
            }
        }

        /// <summary>
        /// Reads through the queue's indexer, so each Current takes the queue lock separately, and
        /// MoveNext compares against the current Count. Items added or removed during enumeration
        /// change what later steps see.
        /// </summary>
        private class RingEnumerator : IEnumerator<T>
        {
            private readonly QueueList<T> _queue;

            private int _index = -1;

            private readonly object _mutex = new object();

            public T Current
            {
                get
                {
                    // Reading Current before the first MoveNext throws here; reading it past the
                    // end makes the queue indexer throw ArgumentOutOfRangeException.
                    if (_index < 0)
                    {
                        throw new InvalidOperationException("index < 0");
                    }
                    return _queue[_index];
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            internal RingEnumerator(QueueList<T> queue)
            {
                if (queue == null) throw new ArgumentNullException("queue");
                _queue = queue;
                // Enters a lock on the enumerator's own private mutex. Monitor requires Dispose,
                // which exits it, to run on the thread that created the enumerator.
                System.Threading.Monitor.Enter(_mutex);
            }

            public void Dispose()
            {
                System.Threading.Monitor.Exit(_mutex);
            }

            public bool MoveNext()
            {
                _index++;
                return _index < _queue.Count;
            }

            public void Reset()
            {
                _index = -1;
            }
        }
    }
}
