/*
 * Holds image frames in a queue-based list that can be given a fixed capacity. Setting MaxSize to
 * a positive value turns on fixed-size mode. In that mode Add stamps each frame's check point, and
 * a capacity request of -1 releases and evicts one frame, chosen by oldest check point. Any other
 * capacity request in fixed mode releases every held frame and resets the list. Without a fixed
 * size, capacity changes go straight to the base list.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure;
using Alsaren.DataTypes;
namespace Alsaren.DataManager.Lists
{
	public class FrameContainer : QueueList<ImageBuffer.Frame>
	{
		private int _maxSize;
		private bool _fixedSize;
		private bool _keepNewData;
		[Obsolete("TODO, need to do unit test when list is not empty")]
		public int MaxSize
		{
			get
			{
				return _maxSize;
			}
			set
			{
				if (_maxSize != value)
				{
					_maxSize = value;
					// Zero or a negative value turns fixed mode off but keeps the current frames
					// and capacity as they are.
					_fixedSize = (_maxSize > 0);
					if (_maxSize > 0)
					{
						// In fixed mode this releases every frame already held before resetting,
						// so changing MaxSize on a non-empty container discards its frames.
						UpdateCapacity(_maxSize);
					}
				}
			}
		}

		internal FrameContainer(int capacity)
        : base(capacity)
		{
			_fixedSize = false;
		}

        protected override void UpdateCapacity(int capacity, bool removeFirst = false)
        {
            if (_fixedSize)
            {
                // A capacity of -1 is handled as a request to evict exactly one frame rather than
                // to resize.
                if (capacity == -1)
                {
                    if (Count > 0)
                    {
                        int lru = 0;
                        // With removeFirst set, or only one frame held, index 0 is evicted without
                        // searching; otherwise the frame with the smallest LastCheckPoint wins.
                        if (!removeFirst && Count > 1)
                        {
                            for (int i = 1; i < Count; i++)
                            {
                                if (((ImageBuffer.IPerformanceFacility)this[i]).LastCheckPoint < ((ImageBuffer.IPerformanceFacility)this[lru]).LastCheckPoint)
                                {
                                    lru = i;
                                }
                            }
                        }

                        // The frame is released before it leaves the list, so its resources are
                        // not lost along with the reference.
                        ImageBuffer.Frame.Release(this[lru]);
                        RemoveAt(lru);
                    }
                }
                else
                {
                    for (int i = Count - 1; i >= 0; i--)
                    {
                        ImageBuffer.Frame.Release(this[i]);
                    }
                    Reset(capacity);
                }
            }
            else
            {
                base.UpdateCapacity(capacity);
            }
        }

        public ImageBuffer.Frame At(TimeStamp timeStamp)
        {
            int index = Find(timeStamp);
            // An index outside 0..Count-1 from Find means no match, reported as null rather than
            // as an exception.
            if (index >= 0 && index < Count)
            {
                return (this[index]);
            }
            return null;
        }

        public override void Add(ImageBuffer.Frame item)
        {
            // Check points are only stamped in fixed mode, where the eviction search in
            // UpdateCapacity ranks frames by them.
            if (_fixedSize)
            {
                ((ImageBuffer.IPerformanceFacility)item).SetCheckPoint();
            }
            base.Add(item);
        }
    }
}
