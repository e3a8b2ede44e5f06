using System;
using System.Collections.Generic;
using System.Threading;

namespace Alsaren.DataManager.Threads
{
    /// <summary>
    /// Reader/writer lock of a record. Both sides are recursive; the writer may also read, and a
    /// thread that alone reads may write. Not bound to the owning thread's stack: PopWrite lets
    /// the writer go for a while and PushWrite takes it back at the same depth.
    /// </summary>
    public class ReadWriteLock
    {
        private readonly object _sync = new object();
        private readonly Dictionary<int, int> _readers = new Dictionary<int, int>();
        private int _writer = -1;
        private int _writeDepth;

        internal void EnterRead()
        {
            int me = Environment.CurrentManagedThreadId;
            lock (_sync)
            {
                while (_writer != -1 && _writer != me)
                {
                    Monitor.Wait(_sync);
                }
                _readers.TryGetValue(me, out int n);
                _readers[me] = n + 1;
            }
        }

        internal void ExitRead()
        {
            int me = Environment.CurrentManagedThreadId;
            lock (_sync)
            {
                if (!_readers.TryGetValue(me, out int n)) throw new SynchronizationLockException("Read lock not held by this thread.");
                if (n > 1) _readers[me] = n - 1;
                else _readers.Remove(me);
                Monitor.PulseAll(_sync);
            }
        }

        internal void EnterWrite(int depth)
        {
            int me = Environment.CurrentManagedThreadId;
            lock (_sync)
            {
                while ((_writer != -1 && _writer != me) || _readers.Count > (_readers.ContainsKey(me) ? 1 : 0))
                {
                    Monitor.Wait(_sync);
                }
                _writer = me;
                _writeDepth += depth;
            }
        }

        internal void ExitWrite(int depth)
        {
            lock (_sync)
            {
                if (_writer != Environment.CurrentManagedThreadId) throw new SynchronizationLockException("Write lock not held by this thread.");
                _writeDepth -= depth;
                if (_writeDepth <= 0)
                {
                    _writeDepth = 0;
                    _writer = -1;
                }
                Monitor.PulseAll(_sync);
            }
        }

        public bool WriterTakenInThisThread()
        {
            lock (_sync)
            {
                return _writer == Environment.CurrentManagedThreadId;
            }
        }

        /// <summary>
        /// Lets go of this thread's write lock at every depth; null when this thread does not write.
        /// </summary>
        public IWaitFor PopWrite()
        {
            lock (_sync)
            {
                if (_writer != Environment.CurrentManagedThreadId) return null;
                int depth = _writeDepth;
                ExitWrite(depth);
                return new WaitFor(null, depth);
            }
        }

        /// <summary>
        /// Takes the write lock back at the depth that PopWrite let go.
        /// </summary>
        public void PushWrite(IWaitFor popped)
        {
            if (popped is WaitFor w && w.Depth > 0) EnterWrite(w.Depth);
        }
    }
}
