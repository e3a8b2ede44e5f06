/*
 * Counts runs and failed runs of process units, per thread, keyed by unit name plus dumped
 * options. Creating a counter writes RequestRun into the unit's UnitRunState connection parameter.
 * Dispose reads that state back and always counts a run for a non-None state. It also counts a
 * failure if the state is still RequestRun, meaning the unit never replaced it. Discard turns the
 * disposal into a no-op.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.Process
{
    internal class RunCounter
    {
        public int Runs { get; set; }
        public int Failed { get; set; }
    }
    internal class ProcessUnitPerfCounter:IDisposable
    {
        /// <summary>
        /// These values are stored as ints in the UnitRunState connection parameter; this class
        /// writes RequestRun (11) and only tests for None and RequestRun.
        /// </summary>
        internal enum ProcessUnitRunResult
        {
            None = 0,
            RequestRun = 11,
            SubFilterPerformance = 12,
            Done = 20,
        }

        private readonly ProcessUnitItem _entry;
        private readonly int _threadIndex;

 #region Dictionary
        /// <summary>
        /// Each thread has its own dictionary, which RunCounters creates lazily on that thread's
        /// first access, so counts are never shared or locked across threads.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, RunCounter> _runCounters;
        private static Dictionary<string, RunCounter> RunCounters { get { return _runCounters??(_runCounters = new Dictionary<string, RunCounter>()); } }
 #endregion 

        private RunCounter runCounter;
        private string fullName;
        private bool _discard;

        private CpuClock now = CpuClock.Now;

        public ProcessUnitPerfCounter(ProcessUnitItem entry, int threadIndex)
        {
            _entry = entry;
            _threadIndex = threadIndex;
            // For a unit named X whose options dump to Y, the key is "X/Y"; units with the same
            // name and options share one counter on a thread.
            fullName = string.Format("{0}/{1}", _entry.Name, ProcessUnitController.Dump(entry.Options));
            if (!RunCounters.TryGetValue(fullName, out runCounter))
            {
                runCounter = new RunCounter();
                RunCounters[fullName] = runCounter;
            }

            var runState = ProcessUnitRunResult.RequestRun;
            // Parallel units keep one run state per thread index, so the state is written to this
            // thread's slot.
            var threadedUnit = entry as ParallelProcessUnitItem;
            if (threadedUnit != null)
            {
                threadedUnit.SetConnectionParameter(ProcessorCmdEnum.UnitRunState, threadIndex, (int)runState);
            }
            else
            {
                entry.SetConnectionParameter(ProcessorCmdEnum.UnitRunState, (int)runState);
            }


        }

        public void Discard()
        {
            _discard = true;
        }

        public void Dispose()
        {
            if (_discard) return;
            ProcessUnitRunResult runState;
            object val;
            var threadedUnit = _entry as ParallelProcessUnitItem;
            if (threadedUnit != null)
            {
                threadedUnit.GetConnectionParameter(ProcessorCmdEnum.UnitRunState, _threadIndex, out val);
            }
            else
            {
                _entry.GetConnectionParameter(ProcessorCmdEnum.UnitRunState, out val);
            }
            // A missing or non-int value counts as None, and nothing is recorded.
            if (val is int)
            {
                runState = (ProcessUnitRunResult)(int)val;
            }
            else
            {
                runState = ProcessUnitRunResult.None;
            }
            if (runState != ProcessUnitRunResult.None)
            {
                // If the state is still 11, both Failed and Runs go up by one; if it is 20 (Done),
                // only Runs goes up.
                if (runState == ProcessUnitRunResult.RequestRun)
                {
                    runCounter.Failed++;
                }
                runCounter.Runs++;
            }

        }
    }
}
