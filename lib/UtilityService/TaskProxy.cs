using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.Infrastructure;

namespace UtilityService
{
    /// <summary>
    /// A job queued on a task manager. Task completes when the job has run (faulted when it threw,
    /// cancelled when it was cancelled before it started); the finished callback follows.
    /// </summary>
    public class TaskProxy
    {
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Action<TaskProxy> _job;
        private readonly Action<TaskProxy> _finished;

        internal TaskProxy(string name, Action<TaskProxy> job, Action<TaskProxy> finished, object tag, CancellationTokenSource cancel)
        {
            Name = name;
            Tag = tag;
            _job = job;
            _finished = finished;
            CancellTokenSource = cancel ?? new CancellationTokenSource();
        }

        public string Name { get; }

        public object Tag { get; }

        public Task Task => _completion.Task;

        /// <summary>
        /// Cancelling this source stops a job that has not started, and asks a running job to stop.
        /// </summary>
        public CancellationTokenSource CancellTokenSource { get; }

        public bool IsCanceled => CancellTokenSource.IsCancellationRequested || Task.IsCanceled;

        internal void Run()
        {
            try
            {
                if (CancellTokenSource.IsCancellationRequested)
                {
                    _completion.TrySetCanceled();
                }
                else
                {
                    _job(this);
                    _completion.TrySetResult(true);
                }
            }
            catch (OperationCanceledException)
            {
                _completion.TrySetCanceled();
            }
            catch (Exception e)
            {
                Logger.WriteLineError("Task {0} failed: {1}", Name, e);
                _completion.TrySetException(e);
            }
            _finished?.Invoke(this);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
