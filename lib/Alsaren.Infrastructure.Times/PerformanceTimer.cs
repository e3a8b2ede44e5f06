using System.Diagnostics;

namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// A stopwatch that can be reset, and restarted at once.
    /// </summary>
    public class PerformanceTimer
    {
        private readonly Stopwatch _watch = new Stopwatch();

        public double ElapsedMilliseconds
        {
            get { return _watch.Elapsed.TotalMilliseconds; }
        }

        public void Reset(bool start)
        {
            _watch.Reset();
            if (start)
            {
                _watch.Start();
            }
        }
    }
}
