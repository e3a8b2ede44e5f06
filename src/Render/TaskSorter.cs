/*
 * Orders the task managers that want to work on the same process unit item. Push queues a manager
 * for an item, Enter polls until that manager reaches the head of the queue, and Exit removes its
 * entry. Cancelable entries are dropped whenever non-cancelable work is pushed or waits behind
 * them. The item map is locked on its SyncRoot, and each queue locks its own list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using UtilityService;

namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// 处理单元（ProcessUnits）拥有三个独立的任务（Memory,Calculate,PrePost），任何一个时刻，
    /// 处理单元（ProcessUnits）的某一个任务（Memory,Calculate,PrePost）只能由一个线程去运行，
    /// 不同处理单元的不同任务可以同时被不同的线程运行。TaskSorter用于处理这个限制条件，一个单元的
    /// 任务时，如果已经处于运行状态，那么TaskSorter将其放入队列中等待被处理。
    /// </summary>
    internal class TaskSorter
    {
        private static bool _debugEnterExit = false;
        internal enum TaskState
        {
            Ready,
            Waiting,
            Canceled,
        };

        /// <summary>
        /// Waits up to the PostProcessingTimeout setting, 3000 ms by default, or without limit when
        /// the DMCriticalError break flag is set. An item that was never pushed, or was cleared by
        /// Reset, returns Canceled at once.
        /// </summary>
        public TaskState Enter(ProcessUnitItem item, ITaskManager manager)
        {
            CpuClock waitClock = null;
            if (_debugEnterExit)
            {
                waitClock = new CpuClock();
            }

            var timeout = ResourceManager.GetValue<int>("FactoryDebug", "PostProcessingTimeout", 3000);
            if (ResourceManager.GetValue<bool>("DebugBreaks", "DMCriticalError", false))
            {
                timeout = int.MaxValue;
            }
            ExecuteTaskQueue queue;
            lock (((ICollection)_map).SyncRoot)
            {
                if (!_map.TryGetValue(item, out queue))
                {
                    if (ResourceManager.GetValue<bool>("DebugBreaks", "DMCriticalError", false))
                    {
                        Logger.WriteLineError("debugbreak, item:{0} not found while trying to execute.", item);
                        System.Diagnostics.Debugger.Break();
                    }
                    return TaskState.Canceled;
                }
            }

            var timer = new CpuClock();
            var state = TaskState.Canceled;
            bool isWait = false;
            // Polls every millisecond. If the timeout runs out, Waiting is returned, so callers
            // must treat Waiting as a failure to enter.
            while (timer.TotalMilliSeconds < timeout)
            {
                state = queue.RetrieveTaskState(manager);
                if (state == TaskState.Waiting)
                {
                    System.Threading.Thread.Sleep(1);
                    isWait = true;
                }
                else
                {
                    break;
                }
            }

            if (state == TaskState.Waiting)
            {
                Logger.WriteLineError("item({0} - task:{1}) fail to enter executing queue.", item, manager.Name);
            }
            else if (waitClock != null && state == TaskState.Ready)
            {
                if (isWait)
                {
                    Logger.ForceWriteLine(
                        "item({0} - task:{1}) ready to execute. wait time:{2}ms.", item, manager.Name, waitClock.TotalMilliSeconds);
                }
                else
                {
                    Logger.ForceWriteLine(
                        "item({0} - task:{1}) ready to execute.", item, manager.Name);
                }
            }
            return state;
        }

        public void Exit(ProcessUnitItem item, ITaskManager manager)
        {
            ExecuteTaskQueue queue;
            lock (((ICollection)_map).SyncRoot)
            {
                // Removes this manager's first entry even if it is not at the head. An unknown
                // item is ignored.
                _map.TryGetValue(item, out queue);
            }

            if (queue != null)
            {
                queue.PopTask(manager);
            }
        }

        /// <summary>
        /// Creates the item's queue on first use. Returns false only when a cancelable push meets
        /// non-cancelable work already queued.
        /// </summary>
        public bool Push(ProcessUnitItem item, ITaskManager manager, bool cancelable = false)
        {
            ExecuteTaskQueue queue;
            lock (((ICollection)_map).SyncRoot)
            {
                if (!_map.TryGetValue(item, out queue))
                {
                    queue = new ExecuteTaskQueue();
                    _map.Add(item, queue);
                }
            }
            return queue.PushTask(manager, cancelable);
        }

        public void Reset()
        {
            lock (((ICollection)_map).SyncRoot)
            {
                _map.Clear();
            }
        }

        private class ExecuteTaskQueue
        {
            public ExecuteTaskQueue()
            {
                _taskQueue = new List<ExecuteTask>();
            }

            /// <summary>
            /// Ready when the manager is at the head, Waiting when it is further back, and Canceled
            /// when it is not queued at all.
            /// </summary>
            public TaskState RetrieveTaskState(ITaskManager manager)
            {
                TaskState state = TaskState.Canceled;
                lock (((ICollection)_taskQueue).SyncRoot)
                {
                    if(_taskQueue.Count > 0 && _taskQueue[0].Manager == manager)
                    {
                        state = TaskState.Ready;
                        // A cancelable head with any non-cancelable entry behind it is removed and
                        // reports Canceled. For example, with [A cancelable, B normal], A is
                        // dropped and B reaches the head.
                        if (_taskQueue[0].Cancelable)
                        {
                            for (int i = 1; i < _taskQueue.Count; i ++)
                            {
                                if (!_taskQueue[i].Cancelable)
                                {
                                    _taskQueue.RemoveAt(0);
                                    state = TaskState.Canceled;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int i = 1; i < _taskQueue.Count; i++)
                        {
                            if (_taskQueue[i].Manager == manager)
                            {
                                state = TaskState.Waiting;
                                break;
                            }
                        }
                    }
                }
                return state;
            }

            public void PopTask(ITaskManager manager)
            {
                lock (((ICollection)_taskQueue).SyncRoot)
                {
                    for (int i = 0; i < _taskQueue.Count; i ++)
                    {
                        if (_taskQueue[i].Manager == manager)
                        {
                            _taskQueue.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            public bool PushTask(ITaskManager manager, bool cancelable)
            {
                lock (((ICollection)_taskQueue).SyncRoot)
                {
                    if (cancelable)
                    {
                        foreach (var item in _taskQueue)
                        {
                            if (!item.Cancelable)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // A non-cancelable push removes every cancelable entry first, so [A
                        // cancelable, B cancelable] plus C becomes [C].
                        for (int i = _taskQueue.Count - 1; i >= 0; i --)
                        {
                            if (_taskQueue[i].Cancelable)
                            {
                                _taskQueue.RemoveAt(i);
                            }
                        }
                    }

                    // The same manager may be queued more than once; each Exit removes one of its
                    // entries.
                    _taskQueue.Add(new ExecuteTask(manager, cancelable));
                }
                return true;
            }

            private readonly List<ExecuteTask> _taskQueue;
            private struct ExecuteTask
            {
                public bool Cancelable { get; private set; }
                public ITaskManager Manager { get; private set; }
                public ExecuteTask(ITaskManager manager, bool cancelable)
                {
                    Manager = manager;
                    Cancelable = cancelable;
                }
            }
        }
        /// <summary>
        /// Keyed by process unit item. Entries are only added by Push and only removed by Reset.
        /// </summary>
        private readonly Dictionary<ProcessUnitItem, ExecuteTaskQueue> _map = new Dictionary<ProcessUnitItem, ExecuteTaskQueue>(); 
    }
}
