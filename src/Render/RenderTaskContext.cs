/*
 * Carries the fixed inputs of one render task (run mode, time, id, thread index, execution items
 * and task manager) and measures how much time has passed since the context was created.
 */
#region Using Directives
using System;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Times;
#endregion

namespace Alsaren.DataManager.Render
{
    public class RenderTaskContext
    {
        #region Private Fields

        /// <summary>
        /// CpuClock reading taken in the constructor; DelayInMs measures from it.
        /// </summary>
        private Double _startTime;

        #endregion Private Fields

        #region Public Properties

        public Int32 Id { get; private set; }

        public RunModeEnum RunMode { get; private set; }

        public Double Time { get; private set; }

        #endregion Public Properties

        #region Internal Properties

        internal IReadableList<ProcessUnitItem> ExecutionItems { get; private set; }

        #endregion Internal Properties

        #region Public Properties

        public Int32 ThreadIndex { get; private set; }

        public UtilityService.ITaskManager TaskManager { get; private set; }

        #endregion Public Properties

        #region Internal Methods

        /// <summary>
        /// The start time is sampled last, after every property has been assigned.
        /// </summary>
        internal RenderTaskContext(RunModeEnum runMode, Double time, Int32 id, Int32 threadIndex, IReadableList<ProcessUnitItem> executionItems, UtilityService.ITaskManager taskManager)
        {
            RunMode = runMode;
            Time = time;
            Id = id;
            ThreadIndex = threadIndex;
            ExecutionItems = executionItems;
            TaskManager = taskManager;
            _startTime = CpuClock.Current;
        }

        #endregion Internal Methods

        /// <summary>
        /// Scales the CpuClock difference by 1000; a difference of 0.004 gives 4.
        /// </summary>
        public Double DelayInMs => 1000 * ( CpuClock.Current - _startTime );
    }
}
