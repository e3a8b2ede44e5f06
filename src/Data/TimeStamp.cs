using System;
using System.Globalization;

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// A point on the time axis in seconds. A value type: copies never share state, so
    /// IncreaseTo/DecreaseTo change only the variable they are called on. ErrorTime (NaN) marks an
    /// unset time; StaticTime is the same value and stamps a parameter without time dependence.
    /// </summary>
    [Serializable]
    public struct TimeStamp : IEquatable<TimeStamp>, IComparable<TimeStamp>
    {
        public static readonly TimeStamp FirstTime = new TimeStamp(double.MinValue);
        public static readonly TimeStamp LastTime = new TimeStamp(double.MaxValue);
        public static readonly TimeStamp ErrorTime = new TimeStamp(double.NaN);
        public static readonly TimeStamp StaticTime = ErrorTime;
        public static readonly TimeStamp Zero = new TimeStamp(0.0);

        /// <summary>Scratch target for ref/out arguments whose result is not wanted.</summary>
        public static TimeStamp Dummy = ErrorTime;

        private double _time;

        public TimeStamp(double time)
        {
            _time = time;
        }

        public double Time => _time;

        public bool IsFirst() => _time <= double.MinValue;

        public bool IsLast() => _time >= double.MaxValue;

        public bool IsError() => double.IsNaN(_time);

        /// <summary>Moves this time later to t when t is later; an error time is ignored.</summary>
        public void IncreaseTo(TimeStamp t)
        {
            if (!t.IsError() && (IsError() || t._time > _time))
                _time = t._time;
        }

        /// <summary>Moves this time earlier to t when t is earlier; an error time is ignored.</summary>
        public void DecreaseTo(TimeStamp t)
        {
            if (!t.IsError() && (IsError() || t._time < _time))
                _time = t._time;
        }

        public static implicit operator double(TimeStamp t) => t._time;
        public static implicit operator TimeStamp(double t) => new TimeStamp(t);

        public static bool operator ==(TimeStamp a, TimeStamp b) => a._time.Equals(b._time);
        public static bool operator !=(TimeStamp a, TimeStamp b) => !a._time.Equals(b._time);
        public static bool operator <(TimeStamp a, TimeStamp b) => a._time < b._time;
        public static bool operator >(TimeStamp a, TimeStamp b) => a._time > b._time;
        public static bool operator <=(TimeStamp a, TimeStamp b) => a._time <= b._time;
        public static bool operator >=(TimeStamp a, TimeStamp b) => a._time >= b._time;

        public static TimeStamp operator +(TimeStamp a, double d) => new TimeStamp(a._time + d);
        public static TimeStamp operator -(TimeStamp a, double d) => new TimeStamp(a._time - d);
        public static double operator *(TimeStamp a, double d) => a._time * d;

        public bool Equals(TimeStamp other) => _time.Equals(other._time);

        public override bool Equals(object obj) => obj is TimeStamp t && Equals(t);

        public override int GetHashCode() => _time.GetHashCode();

        public int CompareTo(TimeStamp other) => _time.CompareTo(other._time);

        public override string ToString()
        {
            if (IsError()) return "Error";
            if (IsFirst()) return "First";
            if (IsLast()) return "Last";
            return _time.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
