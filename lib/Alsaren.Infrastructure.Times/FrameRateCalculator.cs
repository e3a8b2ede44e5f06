/*
 * Counts calls to Push under a lock. Once at least five seconds have passed since the current
 * window began, it logs the count divided by the elapsed seconds and starts a fresh window.
 */
namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// Counts Push calls and logs their rate per second at Verbose level every few seconds.
    /// </summary>
    public class FrameRateCalculator
    {
        private const double ReportSeconds = 5.0;
        private readonly string _name;
        private readonly object _sync = new object();
        private CpuClock _clock = new CpuClock();
        private int _count;

        public FrameRateCalculator(string name)
        {
            _name = name;
        }

        public void Push()
        {
            lock (_sync)
            {
                _count++;
                double seconds = _clock.TotalSeconds;
                // The push that crosses the limit is counted first. For example, 150 pushes over
                // 5.2 seconds log 28.8 per second, and then the count and the clock restart
                // together.
                if (seconds >= ReportSeconds)
                {
                    Logger.WriteLineVerbose("{0}: {1:F1} per second.", _name, _count / seconds);
                    _count = 0;
                    _clock = new CpuClock();
                }
            }
        }
    }
}
