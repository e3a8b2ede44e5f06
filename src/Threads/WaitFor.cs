using System;
using System.Threading;

namespace Alsaren.DataManager.Threads
{
    /// <summary>
    /// Takes a lock and gives it back on Dispose, for use in a using block.
    /// </summary>
    public sealed class WaitFor : IWaitFor
    {
        private Action _release;

        internal WaitFor(Action release, int depth)
        {
            _release = release;
            Depth = depth;
        }

        /// <summary>
        /// Recursion depth of a write lock handed out by ReadWriteLock.PopWrite.
        /// </summary>
        internal int Depth { get; }

        /// <summary>
        /// A null lock is not taken.
        /// </summary>
        public static IDisposable Create(ReadWriteLock readWriteLock, WaitKindEnum kind)
        {
            if (readWriteLock == null) return new WaitFor(null, 0);
            if (kind == WaitKindEnum.Read)
            {
                readWriteLock.EnterRead();
                return new WaitFor(readWriteLock.ExitRead, 0);
            }
            readWriteLock.EnterWrite(1);
            return new WaitFor(() => readWriteLock.ExitWrite(1), 1);
        }

        public static IDisposable Create(Mutex mutex)
        {
            mutex.WaitOne();
            return new WaitFor(mutex.ReleaseMutex, 0);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}
