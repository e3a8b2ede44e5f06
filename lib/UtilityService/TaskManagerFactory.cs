using System.Collections.Generic;
using System.Threading;

namespace UtilityService
{
    /// <summary>
    /// Shares task managers by name; a closed one is replaced by a new one.
    /// </summary>
    public class TaskManagerFactory
    {
        private readonly Dictionary<string, TaskManager> _managers = new Dictionary<string, TaskManager>();

        public static TaskManagerFactory Instance { get; } = new TaskManagerFactory();

        /// <summary>
        /// The affinity mask is a hint for the processors to use; .NET threads do not take it, so
        /// it is not applied.
        /// </summary>
        public ITaskManager GetTaskManager(string name, ThreadPriority priority, uint affinity)
        {
            lock (_managers)
            {
                if (!_managers.TryGetValue(name, out TaskManager manager) || manager.IsClosed)
                {
                    manager = new TaskManager(name, priority);
                    _managers[name] = manager;
                }
                return manager;
            }
        }
    }
}
