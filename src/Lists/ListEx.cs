/*
 * Extension helpers for lists: a duplicate-free insert, and an interpolation search over
 * time-ordered items. FindIndex takes a selector that reads each item's time stamp. It returns an
 * index relative to startIndex: the last item whose time is not after the requested time, clamped
 * to the searched range.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Lists
{
	internal static class ListEx
	{
		internal static void Insert<T>(this IList<T> list, T tobe) where T : class
		{
			// Null items are ignored, and an item already present by Contains equality is not
			// added twice.
			if (tobe != null)
			{
				bool contains = list.Contains(tobe);
				if (!contains)
				{
					list.Add(tobe);
				}
			}
		}

		internal static int FindIndex<T>(this IList<T> collection, TimeStamp time, Func<T, TimeStamp> timeSelector, int startIndex = 0, int length = -1)
		{
			int _length = length;
			// A length of -1 means search from startIndex to the end of the collection.
			if (_length == -1)
			{
				_length = collection.Count;
			}
			int result = _length;
			// Error times and empty ranges return the length itself, which is one past the last
			// valid index.
			if (time.IsError() || result == 0)
			{
				return result;
			}
			// Times before the second item fall into slot 0, including times earlier than the
			// first item.
			if (time.IsFirst() || _length == 1 || time < timeSelector(collection[startIndex + 1]))
			{
				return 0;
			}
			TimeStamp lastTime = timeSelector(collection[startIndex + _length - 1]);
			if (time.IsLast() || time >= lastTime)
			{
				result--;
			}
			else
			{
				TimeStamp firstTime = timeSelector(collection[startIndex]);
				// Interpolates the index from the time's position between first and last; e.g. 10
				// items at times 0..9 and time 4.5 give (int)(10*4.5/9)=5.
				int index = (int)(_length * (double)(time - firstTime) / (double)(lastTime - firstTime));
				if (index >= _length)
				{
					index = _length - 1;
				}
				result = index;
				// Steps back while the guessed item is later than the time; in the example item 5
				// (time 5) is later, so result drops to 4, whose time 4 fits.
				while (result > 0)
				{
					TimeStamp currentTime = timeSelector(collection[startIndex + result]);
					if (currentTime <= time)
					{
						break;
					}
					result--;
				}
				// Steps forward while the next item is not later than the time, stopping at
				// length-2 because time is already known to be before the last item; the example
				// stops at once since item 5 is later than 4.5.
				for (; result < _length - 2; result = index)
				{
					index = result + 1;
					TimeStamp nextTime = timeSelector(collection[startIndex + index]);
					if (nextTime > time)
					{
						break;
					}
				}
			}
			return result;
		}
	}
}
