/*
 * Runs submitted jobs one at a time on a single background thread of its own. StartNewTaskProxy
 * wraps the delegate in a TaskProxy, records it in _pending and then adds it to the blocking
 * queue. Work takes proxies from the queue in order, marks each as _running, runs it and then
 * drops it from _pending. One lock on _pending guards both _pending and _running, so TaskCount and
 * CancelAllTasks see a consistent state. After Close, the jobs already queued still drain, and
 * then the loop in Work ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Alsaren.Infrastructure;

namespace UtilityService
{
    /// <summary>
    /// Runs its jobs on one background thread of its own, one after another.
    /// </summary>
    public class TaskManager : ITaskManager
    {
        private readonly BlockingCollection<TaskProxy> _queue = new BlockingCollection<TaskProxy>();
        /// <summary>
        /// Holds the queued jobs and the running one. It also serves as the lock for _running.
        /// </summary>
        private readonly List<TaskProxy> _pending = new List<TaskProxy>();
        private readonly Thread _thread;
        private TaskProxy _running;

        public TaskManager(string name, ThreadPriority priority)
        {
            Name = name;
            // As a background thread, it does not keep the process alive at exit.
            _thread = new Thread(Work) { Name = name, IsBackground = true, Priority = priority };
            _thread.Start();
        }

        public string Name { get; }

        public int TaskCount
        {
            get
            {
                lock (_pending)
                {
                    return _pending.Count;
                }
            }
        }

        internal bool IsClosed => _queue.IsAddingCompleted;

        public TaskProxy StartNewTaskProxy(string name, Delegate job, Action<TaskProxy> finished)
        {
            return StartNewTaskProxy(name, job, finished, null, null);
        }

        public TaskProxy StartNewTaskProxy(string name, Delegate job, Action<TaskProxy> finished, object tag, CancellationTokenSource cancel)
        {
            Action<TaskProxy> run = job as Action<TaskProxy>;
            // A plain Action is wrapped so that it ignores the proxy argument.
            if (run == null && job is Action action) run = p => action();
            if (run == null) throw new ArgumentException("A job is an Action or an Action<TaskProxy>.", nameof(job));

            TaskProxy proxy = new TaskProxy(name, run, finished, tag, cancel);
            // The entry is recorded before the job is queued. Otherwise a fast job could finish,
            // and be removed by Work, before it was added, leaving a stale entry that TaskCount
            // would count forever.
            lock (_pending)
            {
                _pending.Add(proxy);
            }
            try
            {
                _queue.Add(proxy);
            }
            catch (InvalidOperationException)
            {
                lock (_pending)
                {
                    _pending.Remove(proxy);
                }
                throw new ObjectDisposedException(Name, "The task manager is closed.");
            }
            return proxy;
        }

        /// <summary>
        /// Cancels the queued jobs, and with includeRunning also signals the running one.
        /// </summary>
        public void CancelAllTasks(bool includeRunning)
        {
            lock (_pending)
            {
                foreach (TaskProxy proxy in _pending)
                {
                    if (includeRunning || proxy != _running) proxy.CancellTokenSource.Cancel();
                }
            }
        }

        public void Close()
        {
            _queue.CompleteAdding();
        }

        private void Work()
        {
            foreach (TaskProxy proxy in _queue.GetConsumingEnumerable())
            {
                lock (_pending)
                {
                    _running = proxy;
                }
                try
                {
                    proxy.Run();
                }
                catch (Exception e)
                {
                    // TaskProxy.Run catches the job's own exceptions, but its finished callback
                    // runs outside that try. An exception thrown by the callback lands here.
                    Logger.WriteLineError("Task manager {0}: task {1} finished with {2}", Name, proxy.Name, e);
                }
                lock (_pending)
                {
                    _running = null;
                    _pending.Remove(proxy);
                }
            }
        }
    }
}
