/*
 * Starts a CpuClock when constructed. On the first Dispose it formats the name and logs the
 * elapsed milliseconds at Verbose level; any later Dispose call does nothing.
 */
using System;
using System.Globalization;
using Alsaren.Infrastructure.Times;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Measures a using block and logs its name and duration at Verbose level when disposed.
    /// </summary>
    public sealed class Performance : IDisposable
    {
        private readonly string _format;
        private readonly object[] _args;
        private readonly CpuClock _clock = new CpuClock();
        private bool _disposed;

        public Performance(string format, params object[] args)
        {
            _format = format;
            _args = args;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Below Verbose the message would be dropped anyway, so the formatting work is skipped
            // and the clock is never read.
            if (Logger.LogLevel < LogLevelEnum.Verbose)
            {
                return;
            }

            // The clock is read before the name is formatted, so formatting time is not counted.
            // For example, 0.0123 seconds logs as "12.300 ms".
            double ms = _clock.TotalMilliSeconds;
            string name = _format;
            if (_args != null && _args.Length > 0)
            {
                try
                {
                    name = string.Format(CultureInfo.InvariantCulture, _format, _args);
                }
                catch (FormatException)
                {
                    // The bare format is logged.
                }
            }
            Logger.WriteLineVerbose("Performance: {0} took {1:F3} ms.", name, ms);
        }
    }
}
