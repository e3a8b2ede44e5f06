using System.Diagnostics;

namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// A high-resolution clock in seconds since the first use of the class. An instance measures
    /// the time since it was made.
    /// </summary>
    public class CpuClock
    {
        private static readonly long _origin = Stopwatch.GetTimestamp();
        private readonly double _start;

        public CpuClock()
        {
            _start = Current;
        }

        public static double Current
        {
            get { return (double)(Stopwatch.GetTimestamp() - _origin) / Stopwatch.Frequency; }
        }

        public static CpuClock Now
        {
            get { return new CpuClock(); }
        }

        public double TotalSeconds
        {
            get { return Current - _start; }
        }

        public double TotalMilliSeconds
        {
            get { return TotalSeconds * 1000.0; }
        }

        public double GetTime()
        {
            return TotalSeconds;
        }
    }
}
