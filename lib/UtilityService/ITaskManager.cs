using System;
using System.Threading;

namespace UtilityService
{
    /// <summary>
    /// A named worker that runs queued jobs one after another, in the order they were started.
    /// A job is an Action or an Action&lt;TaskProxy&gt;.
    /// </summary>
    public interface ITaskManager
    {
        string Name { get; }

        /// <summary>
        /// Jobs queued or running.
        /// </summary>
        int TaskCount { get; }

        TaskProxy StartNewTaskProxy(string name, Delegate job, Action<TaskProxy> finished);

        TaskProxy StartNewTaskProxy(string name, Delegate job, Action<TaskProxy> finished, object tag, CancellationTokenSource cancel);

        /// <summary>
        /// Takes no more jobs; those queued still run, then the worker ends.
        /// </summary>
        void Close();
    }
}
