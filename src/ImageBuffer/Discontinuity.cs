/*
 * Wraps a TimeInterval as a discontinuity mark whose ITimeMark time is the interval's start, so
 * time-ordered lists such as QueueList sort and search it by that start. Two marks are equal when
 * their intervals are equal. The == and != operators box both values and go through that Equals
 * override.
 */
namespace Alsaren.DataManager.ImageBuffer
{
    using System;
    using Data;
    using Lists;

    public partial struct Discontinuity : ITimeMark
    {
        private readonly TimeInterval _interval;
        public TimeInterval Interval { get { return _interval; } }

        TimeStamp ITimeMark.Time { get { return GetTime(); } }

        public override bool Equals(object obj)
        {
            return obj is Discontinuity && _interval.Equals(((Discontinuity)obj)._interval);
        }

        public Discontinuity(TimeInterval i)
        {
            _interval = i;
        }

        private TimeStamp GetTime()
        {
            return _interval.Start;
        }

        public static bool operator==(Discontinuity a, Discontinuity b)
        {
            return object.Equals(a, b);
        }
        public static bool operator!=(Discontinuity a, Discontinuity b)
        {
            return !object.Equals(a, b);
        }

        public override string ToString()
        {
            return string.Format("Disc:{0}", _interval);
        }
    }
}
