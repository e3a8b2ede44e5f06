using System;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Runs work on the thread that owns the dispatcher.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Queues the delegate and returns at once.
        /// </summary>
        void BeginInvoke(VDispatcherPriority priority, Delegate method, params object[] args);
    }
}
