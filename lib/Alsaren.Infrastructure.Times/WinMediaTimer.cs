using System;
using System.Threading;

namespace Alsaren.Infrastructure.Times
{
    /// <summary>
    /// A periodic timer on System.Threading.Timer, in place of the Windows multimedia timer. It
    /// starts disabled; a tick that comes while the callback still runs is skipped, and a
    /// callback exception is logged.
    /// </summary>
    public sealed class WinMediaTimer : IDisposable
    {
        private readonly TimerCallback _callback;
        private readonly object _state;
        private readonly object _sync = new object();
        private readonly Timer _timer;
        private int _interval;
        private volatile bool _enable;
        private bool _disposed;
        private int _running;

        public WinMediaTimer(TimerCallback callback, object state, int interval)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            _callback = callback;
            _state = state;
            _interval = Math.Max(1, interval);
            _timer = new Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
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
                _timer.Dispose();
            }
        }

        private void Apply()
        {
            if (!_disposed)
            {
                _timer.Change(_enable ? _interval : Timeout.Infinite, _enable ? _interval : Timeout.Infinite);
            }
        }

        private void OnTick(object unused)
        {
            if (!_enable || Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }
            try
            {
                _callback(_state);
            }
            catch (Exception e)
            {
                Logger.WriteLineError("WinMediaTimer callback failed. {0}", e);
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        }
    }
}
