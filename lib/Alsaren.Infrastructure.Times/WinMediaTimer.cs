using System;
using System.Diagnostics;
using System.Threading;

namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// A periodic timer in place of the Windows multimedia timer: like it, the callback runs on a
    /// thread of the timer's own, so ticks never wait for a busy thread pool. It starts disabled;
    /// enabling it or setting the period starts a period anew; ticks missed while the callback
    /// still runs are skipped, and a callback exception is logged.
    /// </summary>
    public sealed class WinMediaTimer : IDisposable
    {
        private readonly TimerCallback _callback;
        private readonly object _state;
        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _interval;
        private volatile bool _enable;
        private bool _disposed;
        private long _due;

        public WinMediaTimer(TimerCallback callback, object state, int interval)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            _callback = callback;
            _state = state;
            _interval = Math.Max(1, interval);
            new Thread(Work) { IsBackground = true, Name = "WinMediaTimer", Priority = ThreadPriority.Highest }.Start();
        }

        /// <summary>
        /// The period in milliseconds, at least 1.
        /// </summary>
        public int Interval
        {
            get { return _interval; }
            set
            {
                lock (_sync)
                {
                    _interval = Math.Max(1, value);
                    Apply();
                }
            }
        }

        public bool Enable
        {
            get { return _enable; }
            set
            {
                lock (_sync)
                {
                    _enable = value;
                    Apply();
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _enable = false;
                _disposed = true;
                Monitor.Pulse(_sync);
            }
        }

        private void Apply()
        {
            _due = _clock.ElapsedMilliseconds + _interval;
            Monitor.Pulse(_sync);
        }

        private void Work()
        {
            while (WaitForTick())
            {
                try
                {
                    _callback(_state);
                }
                catch (Exception e)
                {
                    Logger.WriteLineError("WinMediaTimer callback failed. {0}", e);
                }
            }
        }

        /// <summary>
        /// Waits for the next due tick and returns true, or returns false once disposed.
        /// </summary>
        private bool WaitForTick()
        {
            lock (_sync)
            {
                while (!_disposed)
                {
                    long now = _clock.ElapsedMilliseconds;
                    if (_enable && now >= _due)
                    {
                        // The next tick is the first period boundary after now.
                        _due = now + _interval - (now - _due) % _interval;
                        return true;
                    }
                    Monitor.Wait(_sync, _enable ? (int)(_due - now) : Timeout.Infinite);
                }
                return false;
            }
        }
    }
}
