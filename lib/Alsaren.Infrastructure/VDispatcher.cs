/*
 * Keeps one FIFO queue per priority value from 0 to Send, all guarded by locking the queue array
 * itself. BeginInvoke enqueues an item and pulses the array. The single worker thread takes the
 * head of the highest non-empty queue and waits when all queues are empty. Work runs outside the
 * lock, so a work item can call BeginInvoke without blocking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A dispatcher on its own background thread with a work queue: higher priorities run first,
    /// equal ones in the order queued. A failing work item is logged and the next one runs.
    /// </summary>
    public sealed class VDispatcher : IDispatcher
    {
        /// <summary>
        /// Each thread sees its own copy. Only Run sets it, so other threads read null.
        /// </summary>
        [ThreadStatic]
        private static VDispatcher _current;

        /// <summary>
        /// The array is indexed by the priority's numeric value. Send = 10 gives 11 queues, and
        /// Background, Normal and Send use indices 4, 9 and 10.
        /// </summary>
        private readonly Queue<KeyValuePair<Delegate, object[]>>[] _queues =
            new Queue<KeyValuePair<Delegate, object[]>>[(int)VDispatcherPriority.Send + 1];
        private readonly Thread _thread;

        public VDispatcher(string name)
        {
            for (int i = 0; i < _queues.Length; i++)
            {
                _queues[i] = new Queue<KeyValuePair<Delegate, object[]>>();
            }
            _thread = new Thread(Run) { IsBackground = true, Name = name };
            _thread.Start();
        }

        /// <summary>
        /// The dispatcher whose thread is the calling thread, or null.
        /// </summary>
        public static VDispatcher Current
        {
            get { return _current; }
        }

        public void BeginInvoke(VDispatcherPriority priority, Delegate method, params object[] args)
        {
            if (method == null) throw new ArgumentNullException("method");
            // Out-of-range casts are clamped, so priority 20 goes to the Send queue and -1 to
            // index 0.
            int index = Math.Clamp((int)priority, 0, _queues.Length - 1);
            lock (_queues)
            {
                _queues[index].Enqueue(new KeyValuePair<Delegate, object[]>(method, args));
                Monitor.Pulse(_queues);
            }
        }

        private void Run()
        {
            _current = this;
            while (true)
            {
                KeyValuePair<Delegate, object[]> item = default(KeyValuePair<Delegate, object[]>);
                lock (_queues)
                {
                    while (item.Key == null)
                    {
                        // The scan runs from the highest index down, so a queued Send item runs
                        // before a Normal item that was queued earlier.
                        for (int i = _queues.Length - 1; i >= 0 && item.Key == null; i--)
                        {
                            if (_queues[i].Count > 0)
                            {
                                item = _queues[i].Dequeue();
                            }
                        }
                        if (item.Key == null)
                        {
                            // Waiting releases the lock until BeginInvoke pulses, and then every
                            // queue is scanned again.
                            Monitor.Wait(_queues);
                        }
                    }
                }

                try
                {
                    // Action delegates are called directly. Any other delegate goes through
                    // DynamicInvoke with its stored arguments.
                    Action action = item.Key as Action;
                    if (action != null)
                    {
                        action();
                    }
                    else
                    {
                        item.Key.DynamicInvoke(item.Value);
                    }
                }
                catch (Exception e)
                {
                    // DynamicInvoke wraps a thrown exception in TargetInvocationException.
                    // Unwrapping it here logs the exception that the work item itself threw.
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Logger.WriteLineError("Dispatcher {0}: work item failed. {1}", _thread.Name, inner);
                }
            }
        }
    }
}
