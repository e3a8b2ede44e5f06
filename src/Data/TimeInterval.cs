using System;

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// A span [Start, End] on the time axis. A blittable value type (two doubles), so copies are
    /// independent and it can be marshaled as raw bytes. It is empty when End is before Start (or not a number); [t, t] is one point.
    /// </summary>
    [Serializable]
    public struct TimeInterval : IEquatable<TimeInterval>
    {
        public static readonly TimeInterval EmptyTimeInterval = new TimeInterval(TimeStamp.LastTime, TimeStamp.FirstTime);
        public static readonly TimeInterval Error = new TimeInterval(TimeStamp.ErrorTime, TimeStamp.ErrorTime);
        public static readonly TimeInterval WholeTimeAxis = new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime);

        private double _start;
        private double _end;

        public TimeInterval(TimeStamp start, TimeStamp end)
        {
            _start = start;
            _end = end;
        }

        public TimeStamp Start
        {
            get => new TimeStamp(_start);
            set => _start = value;
        }

        public TimeStamp End
        {
            get => new TimeStamp(_end);
            set => _end = value;
        }

        public void Set(TimeStamp start, TimeStamp end)
        {
            _start = start;
            _end = end;
        }

        public double Length() => _end - _start;

        public bool IsEmpty() => !(_end >= _start);

        public bool Contains(TimeStamp t) => t.Time >= _start && t.Time <= _end;

        /// <summary>The overlap of both spans; empty when they do not overlap.</summary>
        public TimeInterval Intersect(TimeInterval other)
        {
            return new TimeInterval(Math.Max(_start, other._start), Math.Min(_end, other._end));
        }

        /// <summary>The smallest span covering both; an empty span adds nothing.</summary>
        public TimeInterval CoveringInterval(TimeInterval other)
        {
            if (other.IsEmpty()) return this;
            if (IsEmpty()) return other;
            return new TimeInterval(Math.Min(_start, other._start), Math.Max(_end, other._end));
        }

        public static bool operator ==(TimeInterval a, TimeInterval b) => a.Equals(b);
        public static bool operator !=(TimeInterval a, TimeInterval b) => !a.Equals(b);

        public bool Equals(TimeInterval other) => _start.Equals(other._start) && _end.Equals(other._end);

        public override bool Equals(object obj) => obj is TimeInterval t && Equals(t);

        public override int GetHashCode() => HashCode.Combine(_start, _end);

        public override string ToString() => $"[{Start}, {End}]";
    }
}
