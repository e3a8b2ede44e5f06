namespace Alsaren.DataManager.Lists
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Base;
    using Data;
    using Utilities;

    /// <remarks>
    /// TimeVector: List a light weight wrapper on time/data pair, with additional allowance on duplicates, inserting etc.
    /// </remarks>
    public class TimeVector<T> : List<TimeElement<T>>
    {
        /// <remarks>
        /// Used when illegal time find in parameter list, it is used to contain "previous" value, instead of an exception.
        /// </remarks>
        private static readonly TimeElement<T> Dummy = new TimeElement<T>();

        public object SyncRoot
        {
            get { return ((System.Collections.ICollection)this).SyncRoot; }
        }

        public TimeVector(int capicity) : base(capicity)
        {
        }

        /// <summary>
        /// Frees every large payload before dropping the entries, so anything still holding those
        /// elements sees them freed.
        /// </summary>
        public new void Clear()
        {
            this.Select(timeElement => timeElement.Element)
                .OfType<ILargeElement>()
                .ToList()
                .ForEach(largeElement => largeElement.Free());
            base.Clear();
        }

        /// <summary>
        /// Remove Large Data Object too.
        /// </summary>
        public new bool Remove(TimeElement<T> item)
        {
            (item.Element as ILargeElement)?.Free();
            return base.Remove(item);
        }

        /// <summary>
        /// Remove Large Data Object too.
        /// </summary>
        public new void RemoveAt(int index)
        {
            (this[index].Element as ILargeElement)?.Free();
            base.RemoveAt(index);
        }

        /// <summary>
        /// Remove Large Data Object too.
        /// </summary>
        public new void RemoveRange(int index, int count)
        {
            // Frees each payload in [index, index+count) before removing the range.
            for (var i = 0; i < count; i++)
                (this[index + i].Element as ILargeElement)?.Free();
            base.RemoveRange(index, count);
        }

        public void DeepCopy(TimeVector<T> from, TimeInterval interval)
        {
            if (Count > 0)
            {
                Clear();
            }
            if (from.Count == 0) return; // nothing to copy
            // Tracks the last source entry before the interval while nothing has been copied yet,
            // so the value in effect at interval start can be prepended.
            var precedingIndex = -1; // FROM index if we decide to copy
            for (var index = 0; index < from.Count; index++)
            {
                var te = from[index];
                if (interval.Contains(te.Time))
                {
                    var element = new TimeElement<T>();
                    element.CopyFrom(te);
                    Add(element);
                    continue;
                }
                // copy the first before start if needed
                if (Count == 0)
                {
                    precedingIndex = index;
                }
            }
            if ((precedingIndex >= 0) && (Count > 0))
            {
                // The earlier value is prepended only if the first copied item starts after
                // interval start, so the result covers the start.
                if (this[0].Time > interval.Start)
                {
                    var te = from[precedingIndex];
                    TimeElement<T> element = new TimeElement<T>();
                    element.CopyFrom(te);
                    Insert(0, element);
                }
            }
            if (Count == 0)
            {
                // If nothing fell inside the interval, copy the latest value before Start, or else
                // the first source entry, so the result is never empty.
                var lastBeforeStart = from.FindLast(x => x.Time < interval.Start);
                TimeElement<T> element = new TimeElement<T>();
                var teToCopy = lastBeforeStart ?? from[0];
                element.CopyFrom(teToCopy);
                Add(element);
            }
        }

        #region Data Access Api
        /// <remarks>
        /// If no element is found, Dummy is returned.
        /// </remarks>
        public TimeElement<T> At(TimeStamp timeStamp)
        {
            // When FindIndex returns Count the time lies outside the vector, and Dummy is returned
            // instead of throwing.
            var i = ListEx.FindIndex(this, timeStamp, item => item.Time, 0, -1);
            if (i == Count)
            {
                return TimeVector<T>.Dummy;
            }
            return this[i];
        }

        public TimeElement<T> Insert(T newValue, TimeStamp time, ValueInsertRuleEnum packEqual)
        {
            bool changed;
            return Insert(newValue, time, packEqual, out changed);
        }

        /// <summary>
        /// Insert a vector in the vector, optimized for UpdateParameter api.
        /// </summary>
        /// <param name="newValue">the new data/element which is to be inserted.</param>
        /// <param name="t">new time at which elements is to be inserted</param>
        /// <param name="packEqual">if true, adjacent duplicates are merged (first discarded)</param>
        /// <param name="changed">true iff the well a value is changed (inserted or updated value).</param>
        public TimeElement<T> Insert(T newValue, TimeStamp t, ValueInsertRuleEnum packEqual, out bool changed)
        {
            var retValue = false;
            TimeElement<T> element;
            if (Count == 0) // empty, we can do anything
            {
                element = new TimeElement<T>(newValue, t);
                Add(element);
                retValue = true;
            }
            else if (t > this[Count - 1].Time) // the append case, the most usual case
            {
                element = this[Count - 1];
                // A value equal to the last one is not appended; the last element is returned and
                // changed stays false.
                if (!Math2.ArrayAwareEquals(element.Element, newValue))
                {
                    element = new TimeElement<T>((T)BuiltInParameter.RentIf(newValue), t);
                    Add(element);
                    retValue = true;
                }
            }
            else
            {
                var index = 0;
                while (this[index].Time < t) index++;
                element = this[index];
                if (element.Time == t) // the exact time to update case
                {
                    if (!Math2.ArrayAwareEquals(newValue, element.Element))
                    {
                        retValue = true;

                        // When the new value equals the one before, the updated slot is removed,
                        // and under KeepSecondValue so is an equal next slot; the earlier element
                        // then covers the span. Example: values A,B,A with B set to A leave a
                        // single A.
                        if (index > 0 && Math2.ArrayAwareEquals(newValue, this[index - 1].Element))
                        {
                            var howManyToRemove = 1;
                            if (packEqual == ValueInsertRuleEnum.KeepSecondValue)
                                if (Count > index + 1 && Math2.ArrayAwareEquals(newValue, this[index + 1].Element))
                                    howManyToRemove = 2;
                            element = this[index - 1];
                            for (var i = howManyToRemove - 1; i >= 0; i--)
                            {
                                RemoveAt(index + i);
                            }
                        }
                        else if (packEqual == ValueInsertRuleEnum.KeepSecondValue && Count > index + 1 && Math2.ArrayAwareEquals(newValue, this[index + 1].Element))
                        {
                            // The next slot holds the same value, so it is removed and this slot
                            // takes its value from t on.
                            RemoveAt(index + 1);
                            (element.Element as ILargeElement)?.Free();
                            element.Element = (T)BuiltInParameter.RentIf(newValue);
                        }
                        else
                        {
                            (element.Element as ILargeElement)?.Free();
                            element.Element = (T)BuiltInParameter.RentIf(newValue);
                        }
                    }
                }
                else // resettle the time case, add new element.
                {
                    if (!Math2.ArrayAwareEquals(newValue, element.Element))
                    {
                        element = new TimeElement<T>((T)BuiltInParameter.RentIf(newValue), t);
                        retValue = true;
                        Insert(index, element);
                    }
                    else
                    {
                        // An equal value at a later slot just has its start moved back to t, and
                        // no entry is added.
                        element.Time = t;
                    }
                }
            }
            changed = retValue;
            return element;
        }

        /// <summary>
        /// Flush, used when all vectors are invalidated when Save DataModel happens.
        /// </summary>
        /// <param name="removeAll">if false, the last element is added back to the list</param>
        public void Flush(bool removeAll)
        {
            if (Count == 0) return;
            if (removeAll) Clear();
            else
            {
                var te = this[Count - 1];
                // The kept last value is moved to TimeStamp.Zero so it applies from the start.
                te.Time = TimeStamp.Zero;
                base.RemoveAt(Count - 1);
                Clear();
                this.Add(te);
            }
        }
        #endregion

        public override string ToString()
        {
            if (Count == 0) return "empty time vector";
            return string.Format("(count:{0}. First:{1}, last:{2})", Count, this[0], this[Count - 1]);
        }
    }
}
