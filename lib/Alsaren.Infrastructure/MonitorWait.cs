using System;
using System.Threading;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Holds the lock of a MutexObject until disposed; a wait longer than a second is logged with
    /// the caller's name.
    /// </summary>
    public sealed class MonitorWait : IDisposable
    {
        private const int WarnAfterMs = 1000;
        private MutexObject _mutex;

        public MonitorWait(MutexObject mutex, string name)
        {
            if (mutex == null) throw new ArgumentNullException("mutex");
            if (!Monitor.TryEnter(mutex, WarnAfterMs))
            {
                Logger.WriteLineWarning("MonitorWait({0}) has waited more than {1} ms for the lock.", name, WarnAfterMs);
                Monitor.Enter(mutex);
            }
            _mutex = mutex;
        }

        public void Dispose()
        {
            MutexObject mutex = _mutex;
            _mutex = null;
            if (mutex != null)
            {
                Monitor.Exit(mutex);
            }
        }
    }
}
