/*
 * Pairs one value with a time stamp. set and CopyFrom store a Clone of any ILargeElement value, so
 * the element holds its own copy; assigning Element directly stores the value as given.
 */
namespace Alsaren.DataManager.Lists
{
    using System;
    using Base;
    using Data;
    using Utilities;

    /// <summary>
    /// Light weight time element data structure, 1 object wrapper
    /// </summary>
    public class TimeElement<T>
    {
        public T Element { get; set; }
        public TimeStamp Time { get; internal set; }

        public TimeElement(T t, TimeStamp time)
        {
            Element = t;
            Time = time;
        }

        public TimeElement() : this(default(T), TimeStamp.ErrorTime)
        {
        }

        internal void CopyFrom(TimeElement<T> e)
        {
            set(e.Element, e.Time);
        }

        public void set(T newValue, TimeStamp time)
        {
            Element = newValue;
            ILargeElement largeElement = newValue as ILargeElement;
            // The cast throws InvalidCastException if an ILargeElement value does not implement
            // ICloneable.
            if (largeElement != null) Element = (T)((ICloneable)largeElement).Clone();
            Time = time;
        }

        public override string ToString()
        {
            return string.Format("(At {0} = {1})", Time, Element);
        }
    }
}
