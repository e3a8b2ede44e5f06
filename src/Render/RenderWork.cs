/*
 * Drives post-processing and rendering for one render index of a process manager. Each render
 * request rolls the cine clock, picks one update thread from a small pool, registers the matching
 * process units with a TaskSorter and queues a task that runs the units in list order and then
 * raises RenderUpdated. Requests reach BeginRender from the media timer on index 0, from an
 * optional PWV timer on index 1, or from RequestLiveUpdate, and an optional maximum render rate
 * throttles the first and last of these. The running task count is guarded by the thread lifecycle
 * lock and caps concurrency at the current thread limit. Start must be true to build the threads
 * before any render is queued, and Pause waits for running tasks to drain, entering a critical
 * error state that blocks further updates if they do not finish in time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UtilityService;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.Visuals;
using Logger = Alsaren.Infrastructure.Logger;

namespace Alsaren.DataManager.Render
{
    /// <summary>
    /// Each instance owns its own update thread pool, process unit snapshot and timers. Index 0 is
    /// the tissue/flow renderer and gets the multi-thread pool and the main timer; other indices
    /// run on one thread.
    /// </summary>
    class RenderWork : IDisposable
    {
        internal const int SpecialReplayId = -100;

        private bool _disposed;
        private MasterProcessManager _processManager;
        private int _index;
        private ITaskManager[] _updateThreads;
        private object _threadLifeCycle = new object();
        private int _maxThreads = 1;
        private TaskSorter _taskSorter = new TaskSorter();
        private static CpuClock _startTime;
        /// <summary>
        /// Time of the last queued render. It starts far below any real time, so the first
        /// BeginRender never matches it and is never dropped as a duplicate.
        /// </summary>
        private double _lastRollTime = -1e22;
        /// <summary>
        /// Sequence number given to each queued render as its context id; Pause resets it to zero.
        /// </summary>
        private int _executionCounter = 0;
        private static int _counter;
        private WinMediaTimer _timer;
        private WinMediaTimer _timerPWV;
        private CineManager _cineManager;
        /// <summary>
        /// Number of queued or running render tasks, changed under _threadLifeCycle and compared
        /// with _maxThreads to decide whether a new request is accepted or dropped.
        /// </summary>
        private int _runningTasks;
        private bool _debugThread;
        /// <summary>
        /// Registered live render promoters. While the list is non-empty the timer stays on in live
        /// mode, and ProcessUnitsUpdate treats cineloop renders as post-process-only.
        /// </summary>
        private List<IProcessUnit> _liveRenderPromoters;
        /// <summary>
        /// Units downstream of the registered promoters. RegisterRenderPromoter rebuilds it and the
        /// live timer copies it to request a partial render; both sides lock its SyncRoot.
        /// </summary>
        private readonly List<ProcessUnitItem> _timerTriggerItemCache = new List<ProcessUnitItem>();

        /// <summary>
        /// Snapshot of this renderer's units, without frame-processing ones; UpdateProcessUnits
        /// replaces it, and it is read and written under _processUnitsLock.
        /// </summary>
        readonly NotificationList<ProcessUnitItem> _processUnits;
        private object _processUnitsLock = new object();

        public MutexObject RenderMutex
        {
            get;
            private set;
        }

        /// <summary>
        /// Raised on the update thread after a successful ProcessUnitsUpdate, not on the thread
        /// that called BeginRender.
        /// </summary>
        public event EventHandler<RenderWorkEventArgs> RenderUpdated;

        /// <summary>
        /// Counters used only for the RenderThreadPerformance log: requests accepted past the
        /// duplicate checks, full renders and interpolation renders.
        /// </summary>
        private int _renderRequestCount;
        private int _renderCount;
        private int _interpolationCount;

        /// <summary>
        /// Set when a request is dropped because the threads are busy while the tissue image is
        /// frozen, so that the last finishing task queues one more render for the final frozen
        /// time.
        /// </summary>
        private bool _doRenderOnFreeze;

        /// <summary>
        /// Set by ReportError. While true, every ProcessUnitsUpdate returns false without running
        /// units, until Pause sees zero running tasks and clears it.
        /// </summary>
        private bool _criticalError;

        /// <summary>
        /// In this class, turns on the render/interpolation ratio log every 50 requests and the
        /// per-attempt flow interpolation log.
        /// </summary>
        internal static readonly bool RenderThreadPerformance = ResourceManager.GetValue<bool>("FactoryDebug", "RenderThreadPerformance");

        /// <summary>
        /// Enables the partial live render path in ExecuteTimer and lets a render promoter build a
        /// frame when no earlier unit did; the static constructor reloads it from the same setting.
        /// </summary>
        private static readonly bool DoFlowInterpolation = ResourceManager.GetValue("PostProcessing", "DoFlowInterpolation", true);

        /// <summary>
        /// At zero or above, Setup tells each update thread to use this many OpenCV threads; a
        /// negative value skips that step.
        /// </summary>
        private int _openCvThreads = ResourceManager.GetValue<int>("PostProcessing", "OpenCVThreads", -1);
        /// <summary>
        /// When the setting is 1, UpdateTimerState keeps the timer on regardless of run mode or
        /// promoters.
        /// </summary>
        private bool _onlyPostProcessWhenTimeout = ResourceManager.GetValue("Display", "OnlyPostProcessWhenTimeout", 0) == 1;

        public int Index
        {
            get { return _index; }
        }

        /// <summary>
        /// Reading tells whether the thread pool exists. Setting true builds it through Setup
        /// unless the process manager is terminating. Setting false detaches the pool under the
        /// lock and closes the task managers only after the lock is released. Setting the current
        /// value again does nothing.
        /// </summary>
        public bool Start
        {
            get
            {
                lock (_threadLifeCycle)
                {
                    return _updateThreads != null;
                }
            }
            set
            {
                ITaskManager[] threadsToClose = null;
                lock (_threadLifeCycle)
                {
                    var oldValue = _updateThreads != null;
                    if (oldValue != value)
                    {
                        if (value)
                        {
                            if (!((IDMProcessManager)_processManager).Terminating)
                            {
                                Setup(_processManager.Description);
                            }
                        }
                        else
                        {
                            // Nulling the array first makes BeginRender return early for any
                            // request that arrives while the threads are being closed.
                            threadsToClose = _updateThreads;
                            _updateThreads = null;
                        }
                        Logger.ForceWriteLine("RenderWork {0} start {1}", _index, value);
                    }
                }

                if (threadsToClose != null)
                {
                    foreach (var t in threadsToClose)
                    {
                        t.Close();
                    }
                }
            }
        }


        public RenderTypeEnum RenderType { get; private set; }

        public TaskSorter TaskSorter
        {
            get { return _taskSorter; }
        }

        /// <summary>
        /// Timer period in milliseconds. The constructor replaces 25 for index 0 and for the PWV
        /// timer on index 1.
        /// </summary>
        private int _defaultTimerPeriod = 25;

        /// <summary>
        /// Builds the timers but not the update threads; Start has to be set before renders can be
        /// queued.
        /// </summary>
        public RenderWork(MasterProcessManager processManager, int index)
        {
            _processUnits = new NotificationList<ProcessUnitItem>(null);

            _processManager = processManager;
            _cineManager = _processManager.CineManager;

            _index = index;

            RenderType = _index == 0 ? RenderTypeEnum.TissueFlow : RenderTypeEnum.TimeMotion;
            this.RenderMutex = new MutexObject();

            _liveRenderPromoters = new List<IProcessUnit>();

            // Per-index cap on renders per second, read from the key MaxRenderRate_<index>. A
            // value of 0 or less disables throttling in NeedRenderIf.
            _maxRenderFR = ResourceManager.GetValue<int>("Display", string.Format("MaxRenderRate_{0}", _index), 0);

            //thread 0 run strain wall motion, and user may change update frequency
            //por MM0 and PWD,renderer no need to poll.
            if (_index == 0)
            {
                var sName = "TimerFrequency" + _index;
                double freq = ResourceManager.GetValue<double>("Display", sName, 100);
                // Clamping keeps the period between 1 and 5000 ms: 1000 Hz gives 1 ms, 0.2 Hz
                // gives 5000 ms and the default 100 Hz gives 10 ms.
                if (freq > 1000) freq = 1000;
                if (freq < 0.2) freq = 0.2;
                _defaultTimerPeriod = IntervalFromHz(freq);
                _timer = new WinMediaTimer(TimerTick, _index, _defaultTimerPeriod);
            }

            // The PWV timer exists only on index 1 and only when the TimerPWV setting is on;
            // UpdateProcessUnits later enables or disables it.
            if (_index == 1 && ResourceManager.GetValue("Display", "TimerPWV", false))
            {
                var sName = "TimerFrequency" + _index;
                double freq = ResourceManager.GetValue<double>("Display", sName, 100);
                if (freq > 1000) freq = 1000;
                if (freq < 0.2) freq = 0.2;
                _defaultTimerPeriod = IntervalFromHz(freq);
                _timerPWV = new WinMediaTimer(TimerPWVTick, _index, _defaultTimerPeriod);
            }

            // Computes the initial tissue thread limit from the current display format; for
            // indices other than 0 it returns at once.
            OnScanImageDisplayFormatChanged();
        }

        /// <summary>
        /// Captures the FPS start time and loads the static switches for flow interpolation,
        /// preemptive frame updates and the first-scan dump window.
        /// </summary>
        static RenderWork()
        {
            _startTime = CpuClock.Now;

            DoFlowInterpolation = ResourceManager.GetValue<bool>("PostProcessing", "DoFlowInterpolation", true);
            PreemptiveFrameUpdate = ResourceManager.GetValue<bool>("PostProcessing", "PreemptiveFrameUpdate", true);
            _dumpFirstScanFrameIntervalAsSeconds = ResourceManager.GetValue<double>("DebugLog", "DumpFirstScanFrameIntervalAsSeconds");
        }

        /// <summary>
        /// Replaces the unit snapshot under the lock, so a render never reads a half-built list.
        /// Frame-processing units are left out here and called at draw time instead. The PWV timer
        /// state is refreshed from the full list first, so a PWV display unit counts even when it
        /// is frame-processing.
        /// </summary>
        public void UpdateProcessUnits(IEnumerable<ProcessUnitItem> items)
        {
            lock (_processUnitsLock)
            {
                UpdatePWVUpdateProcessUnit(items);

                _processUnits.Clear();

                // 在后处理线程中排除画图的Unit,在渲染时再调用
                foreach (var item in items)
                {
                    if (item.FrameProcessing) continue;
                    _processUnits.Add(item);
                }
            }
        }

        /// <summary>
        /// Turns the PWV timer on only in live mode when the list holds the PWV display unit, and
        /// off otherwise; it does nothing when no PWV timer was created.
        /// </summary>
        private void UpdatePWVUpdateProcessUnit(IEnumerable<ProcessUnitItem> items)
        {
            if (_timerPWV != null)
                _timerPWV.Enable = _cineManager.RunMode == RunModeEnum.Live && items.Any(item => item.Name == Alsaren.DataManager.Infrastructure.ProcessUnitNames.PWVModeDisp.Name);
        }


        /// <summary>
        /// Queues the live-setup notification on update thread 0, so it runs in order with that
        /// thread's render tasks. It indexes the thread array directly, so Start must be true.
        /// </summary>
        public void OnLiveSetupEnd()
        {
            var sTask = _updateThreads[0];
            _liveSetupTask = sTask.StartNewTaskProxy("OnLiveSetupEnd", DoLiveSetupEnd, null);
        }

        /// <summary>
        /// Blocks for at most one second on the queued notification, logs when the wait took 20 ms
        /// or more, and clears the handle so a second call returns at once.
        /// </summary>
        public void WaitForLiveSetupEnd()
        {
            if (_liveSetupTask != null && _liveSetupTask.Task != null)
            {
                var current = CpuClock.Current;
                var result = _liveSetupTask.Task.Wait(1000);
                var taken = 1000.0 * (CpuClock.Current - current);
                Logger.ForceWriteLineIf(taken >= 20, "WaitForLiveSetupEnd spent {0:F3} ms, res:{1}", taken, result);
            }
            _liveSetupTask = null;
        }

        /// <summary>
        /// Runs on update thread 0 and tells each unit that this index renders in live mode that
        /// live setup has ended.
        /// </summary>
        private void DoLiveSetupEnd()
        {
            lock (_processUnitsLock)
            {
                var items = _processUnits;
                foreach (var item in items)
                {
                    if (item.GetRenderIndex(RunModeEnum.Live) == _index)
                    {
                        item.SetScannerCtrl(UpdateIdEnum.LiveSetupEnd);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for every render request. It advances the cine clock and drops requests that
        /// would repeat the last rendered time. If fewer tasks are running than the thread limit,
        /// it chooses a thread, registers units with the TaskSorter and queues an update task. A
        /// non-empty executionItems asks for a partial (interpolation) render of just those units;
        /// null asks for all units of this index.
        /// </summary>
        public void BeginRender(IReadableList<ProcessUnitItem> executionItems)
        {
            double t = _cineManager.GetRunningTime();
            double b = _cineManager.CineBaseTime;
            // Rolls the cine manager to the running time relative to its base time; CurrentTime,
            // read below, reflects that roll.
            _cineManager.Roll(t - b);

            var mode = _cineManager.RunMode;

            var time = _cineManager.CurrentTime;
            // In cineloop a repeated time means the frame is already drawn, so the request is
            // dropped.
            if (mode == RunModeEnum.Cineloop && _lastRollTime == time)
            {
                return;
            }

            // In live mode a repeated time is dropped only for full renders. Partial renders with
            // executionItems still go through, and a last time of exactly 0 never counts as a
            // repeat.
            if (mode == RunModeEnum.Live && _lastRollTime != 0 && _lastRollTime == time && executionItems == null)
            {
                return;
            }

            lock (_threadLifeCycle)
            {
                // Requests that arrive after Start was set to false end here without touching any
                // counter.
                if (_updateThreads == null) //already closed
                {
                    return;
                }
                _renderRequestCount++;

                // Requests beyond the thread limit are not queued; the else branch below either
                // remembers them for a frozen image or logs them.
                if (_runningTasks < _maxThreads)
                {
                    // Round-robin choice: with a limit of 3 the indices go 0, 1, 2, 0 and so on.
                    // The conditions below force thread 0 where frames must be drawn in order on
                    // one thread.
                    var threadIndex = _nextThread;
                    _nextThread++;
                    _nextThread %= _maxThreads;
                    if (mode == RunModeEnum.Freeze)
                    {
                        threadIndex = 0;
                    }
                    else if (threadIndex != 0 && mode == RunModeEnum.Cineloop && _processManager.SingleThreadCineloop)
                    {
                        //Live 后处理生成,Cineloop 使用最新后处理图
                        threadIndex = 0;
                    }
                    else if (_index == 0 && IsTissueFreezed())
                    {
                        threadIndex = 0;    //for freeze by imager states.
                    }


                    if (mode == RunModeEnum.Cineloop) //2D mMode cause threadIndex >0 to wait for update, which cause CPU surge
                    {
                        try
                        {
                            // A failure while inspecting the record's modes is logged, and the
                            // thread chosen so far is kept.
                            if (RenderType == RenderTypeEnum.TissueFlow &&
                                _processManager.Record.Modes.Any(x => x.IsDoppler()))
                            {
                                //RenderFlow
                                threadIndex = 0;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLineError("RenderWork:{0}", e);
                        }
                    }

                    var taskManager = _updateThreads[threadIndex];

                    // When the post-process stage has produced a new frame, the flag is consumed
                    // here and the request is widened to a full render, so every unit after the
                    // promoter is drawn.
                    if (_index == 0 && _processManager.PostProcessFrameGenerated)
                    {
                        _processManager.PostProcessFrameGenerated = false;
                        executionItems = null; //render all process units after promoter
                    }

                    if (executionItems != null && executionItems.Count > 0)
                    {
                        // If preemptive updates refuse any unit, the request is dropped. The
                        // request counter has already been raised but the task counter has not, so
                        // no task is owed a finish.
                        var pushed = TryPushInterpolationTask(executionItems, mode, taskManager);
                        if (!pushed)
                        {
                            return;
                        }

                        _interpolationCount++;
                    }
                    else
                    {
                        // Full render: each unit of this index is pushed onto the sorter for the
                        // chosen thread before the task is queued, so the sorter holds the order
                        // before any task enters it.
                        _renderCount++;

                        //pushing units first, then render them asynchesouly
                        //保证代码块的线程安全
                        lock (_processUnitsLock)
                        {
                            var items = _processUnits;
                            foreach (var item in items)
                            {
                                if (item.GetRenderIndex(mode) == _index)
                                {
                                    _taskSorter.Push(item, taskManager);
                                }
                            }
                        }
                    }

                    _lastRollTime = time;
                    // OnTaskFinished lowers this count on the update thread, so it is raised here,
                    // still under the lock, ahead of the task that will lower it.
                    _runningTasks++;
                    //count grow must before push to prevent race

                    Logger.ForceWriteLineIf(_debugThread, "Roll to {0}, t:{1}", time, threadIndex);

                    PushRender(taskManager, mode, time, _executionCounter++, threadIndex, executionItems);

                    // Every 50 accepted requests it logs full and interpolation renders as
                    // fractions of the requests, then resets all three counters. For example, 40
                    // full and 5 interpolation renders out of 50 log 0.8000 and 0.1000.
                    if (RenderThreadPerformance)
                    {
                        if (_renderRequestCount >= 50)
                        {
                            Logger.ForceWriteLine("RenderPerf: Total render request: {0}, actual render done:{1}, execute perf:{2:F4}, interp:{3:F4}.",
                                                    _renderRequestCount, _renderCount + _interpolationCount,
                                                    ((double)_renderCount / _renderRequestCount), ((double)_interpolationCount / _renderRequestCount));
                            _interpolationCount = _renderCount = _renderRequestCount = 0;
                        }
                    }
                }
                else
                {
                    // With the tissue image frozen, a dropped request would leave the frozen frame
                    // stale, so it is remembered here and replayed by OnTaskFinished.
                    if (_index == 0 && IsTissueFreezed())
                    {
                        _doRenderOnFreeze = true;
                    }
                    else if (RenderType == RenderTypeEnum.TissueFlow)
                    {
                        // Logs only on every 256th busy drop, because the low eight bits of the
                        // counter are zero once per 256 increments.
                        Logger.ForceWriteLineIf(((++_threadBusyCount) & 0xff) == 0, "Ignore since threads are busy. Running: {0}", _runningTasks);
                    }
                }
            }
        }

        private long _threadBusyCount;

        /// <summary>
        /// Registers the units of a partial render with the sorter. With preemptive updates it is
        /// all or nothing: the first unit the sorter refuses makes every unit already pushed exit
        /// again, and false tells BeginRender to drop the request. Without preemptive updates every
        /// unit is pushed and the result is true.
        /// </summary>
        private bool TryPushInterpolationTask(IReadableList<ProcessUnitItem> executionItems, RunModeEnum runMode, ITaskManager taskManager)
        {
            if (PreemptiveFrameUpdate)
            {
                var entered = new List<ProcessUnitItem>();
                foreach (var item in executionItems)
                {
                    if (item.GetRenderIndex(runMode) == _index)
                    {
                        var result = _taskSorter.Push(item, taskManager, true);
                        if (result)
                        {
                            entered.Add(item);
                        }
                        else
                        {
                            foreach (var u in entered)
                            {
                                _taskSorter.Exit(u, taskManager);
                            }
                            return false;
                        }
                    }
                }
            }
            else
            {
                foreach (var item in executionItems)
                {
                    if (item.GetRenderIndex(runMode) == _index)
                    {
                        _taskSorter.Push(item, taskManager);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stops the timers first so that no further tick can request a render, then closes the
        /// update threads through Start; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                if (_timerPWV != null)
                {
                    _timerPWV.Dispose();
                    _timerPWV = null;
                }
                Start = false;
            }
        }

        /// <summary>
        /// Only render index 0 advances the shared static counter; every 100th call resets it and
        /// takes a new start time. All instances share the counter and the start time.
        /// </summary>
        private static void DumpFps(int threadIndex, IRuntimePerformance service)
        {
            if (threadIndex == 0)
            {
                _counter++;
                if (_counter % 100 == 0)
                {
                    _counter = 0;
                    _startTime = CpuClock.Now;
                }
            }
        }

        /// <summary>
        /// Copies the handler to a local so that an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        void OnRenderUpdated(RenderTaskContext c)
        {
            var h = RenderUpdated;
            if (h != null)
            {
                h(this, new RenderWorkEventArgs(c));
            }
        }

        /// <summary>
        /// Refreshes the timer for the new mode. On a change from live to freeze it also asks the
        /// process manager for a redraw, so the frozen frame is drawn once more.
        /// </summary>
        public void OnRunModeChanged(RunModeEnum prevRunMode, RunModeEnum runMode)
        {
            if (this._timer != null)
            {
                UpdateTimerState(runMode);
            }

            if (prevRunMode == RunModeEnum.Live && runMode == RunModeEnum.Freeze)
            {
                _processManager.RequestRedraw(RenderType);
            }
        }

        /// <summary>
        /// Runs on the update thread after each render task. If this is the last running task and a
        /// render was deferred while frozen, it queues one more full render for the current time,
        /// unless that time was already rendered. The deferral flag is cleared whenever the last
        /// task finishes, whether or not a render was replayed.
        /// </summary>
        void OnTaskFinished(RenderTaskContext c)
        {
            bool doFreeze = false;
            lock (_threadLifeCycle)
            {
                if (_runningTasks == 1)
                {
                    if (_doRenderOnFreeze && _processManager.PauseCount.IsSet && IsTissueFreezed())
                    {
                        doFreeze = true;
                    }
                    _doRenderOnFreeze = false;
                }
            }

            var taskManager = c.TaskManager;

            if (doFreeze)
            {
                var mode = _cineManager.RunMode;
                var time = _cineManager.CurrentTime;

                if (time != _lastRollTime)
                {
                    lock (_threadLifeCycle)
                    {
                        _lastRollTime = time;
                        // The replay is counted before this task's own decrement below, so the
                        // running count never drops to zero in between and Pause does not see an
                        // idle pool.
                        _runningTasks++;
                        //count grow must before push to prevent race

                        lock (_processUnitsLock)
                        {
                            var items = _processUnits;
                            foreach (var item in items)
                            {
                                if (item.GetRenderIndex(mode) == _index)
                                {
                                    _taskSorter.Push(item, taskManager);
                                }
                            }
                        }

                        // The replay is queued on the finishing task's manager with thread index 0
                        // in its context.
                        PushRender(taskManager, mode, time, _executionCounter++, 0, null);
                        taskManager = null;
                    }
                }
            }

            lock (_threadLifeCycle)
            {
                _runningTasks--;
            }
        }

        /// <summary>
        /// True when the cine manager is frozen, or when a live record reports a 2D-only freeze,
        /// which the code treats as a freeze of index 0.
        /// </summary>
        bool IsTissueFreezed()
        {
            if (_processManager.CineManager.RunMode == RunModeEnum.Freeze)
            {
                return true;
            }
            var lrec = _processManager.Record as LiveRecord;   //hack: 2D freeze will cause index 0 to freeze for loosing toned updating
            if (lrec != null)
            {
                if (lrec.LiveState == LiveState.TwoDFreeze)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls every millisecond until no render task is running or the process manager is
        /// terminating. The timeout is 1000 ms by default, 30000 ms for an active live 3D visual
        /// past its pre-3D stage, and unlimited when the critical-error debug break is set. On
        /// timeout it logs and enters the critical error state. Afterwards it resets the sequence
        /// counter, the sorter, the perf counters and the thread limit.
        /// </summary>
        public void Pause()
        {
            if (_updateThreads != null)
            {
                if (!_disposed)
                {
                    CpuClock clock = new CpuClock();
                    var timeout = ResourceManager.GetValue("FactoryDebug", "PostProcessingTimeout", 1000);
                    var scanImage = _processManager.ProbeManager.ScanImage;
                    if (scanImage.ActiveVisual == scanImage.LiveVisual
                        && scanImage.LiveVisual.WorkingModes.FirstOrDefault(x => x is IThreeD) is IThreeD threeDMode
                        && !threeDMode.InPre3D)
                    {
                        timeout = ResourceManager.GetValue("FactoryDebug", "PostProcessingTimeout4D", 30000);
                    }

                    if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                    {
                        timeout = int.MaxValue;
                    }

                    while (_runningTasks != 0 && !((IDMProcessManager)_processManager).Terminating)
                    {
                        Thread.Sleep(1);
                        if (clock.TotalMilliSeconds > timeout)
                        {
                            Logger.WriteLineError("RenderWork.Pause failed, current running tasks:{0}.", _runningTasks);
                            ReportError();
                            break;
                        }
                    }

                    // A critical error is cleared only when the wait really drained all tasks, and
                    // the process manager is told that the render work recovered.
                    if (_runningTasks == 0 && _criticalError)
                    {
                        _criticalError = false;
                        Logger.ForceWriteLine("RenderWork.Pause, recovered from a critical error.");
                        _processManager.ReportRenderWorkStatus(false);
                    }
                }
                _executionCounter = 0;
                _taskSorter.Reset();
                _interpolationCount = _renderCount = _renderRequestCount = 0;
                OnScanImageDisplayFormatChanged();
            }
        }

        /// <summary>
        /// Last display format seen; OnScanImageDisplayFormatChanged recomputes the thread limit
        /// only when the format differs from it.
        /// </summary>
        MultiDisplayFormatEnum _displayFormat;

        /// <summary>
        /// Recomputes the tissue thread limit for index 0 when the scan image's display format
        /// changes. For a process manager other than the active visual's, Dual and Quad read their
        /// own limits from config, falling back to InParallelTissueMaxThreads (3 if unset). Every
        /// other case uses the process manager's current limit. The result is clamped to at least 1
        /// and to no more than the threads Setup created.
        /// </summary>
        void OnScanImageDisplayFormatChanged()
        {
            if (_index != 0) return;
            var scanImage = ServiceManager.Instance.GetService<IProbeManager>().ScanImage;
            var otherProcessManager = scanImage.ActiveVisual?.RenderManager?.ProcessManager;
            // True when this renderer belongs to the active visual; the format-specific limits are
            // then skipped.
            var skipCalDimetion = _processManager == otherProcessManager;
            if (scanImage.DisplayFormat == _displayFormat)
            {
                return;
            }

            var defaultThreads = ResourceManager.GetValue("PostProcessing", "InParallelTissueMaxThreads", 3);
            var currentThreads = _processManager.GetCurrentInParallelTissueMaxThreads();
            var threads = currentThreads;
            _displayFormat = scanImage.DisplayFormat;

            if (!skipCalDimetion)
            {
                switch (_displayFormat)
                {
                    case MultiDisplayFormatEnum.Dual:
                        threads = ResourceManager.GetValue("PostProcessing", "InParallelTissueDualOther", defaultThreads);
                        break;

                    case MultiDisplayFormatEnum.Quad:
                        threads = ResourceManager.GetValue("PostProcessing", "InParallelTissueQuadOther", defaultThreads);
                        break;
                }
            }

            //逻辑提示: 水平注释和垂直标尺共享一个绘制线程(_isSharingThread ), 这会导致多视图卡顿, 放开会导致竖线不停闪烁
            //temporary solution for vertical marker mash
            threads = Math.Max(1, threads);
            lock (_threadLifeCycle)
            {
                if (_updateThreads != null)
                {
                    threads = Math.Min(threads, _updateThreads.Length);
                }
                if (_maxThreads != threads)
                {
                    _maxThreads = threads;
                }
            }
        }

        /// <summary>
        /// Runs the units of one render in list order on an update thread. The list is
        /// coerciveExecuteItems when given (run without the sorter), otherwise the context's
        /// partial list (interpolation, post-process units only), otherwise a snapshot of all
        /// units. The first non-visualizer unit builds a frame from the time, later ones transform
        /// it, and visualizers update from the time directly. Returns false when the manager is
        /// inactive, after a critical error, or when the sorter reports Waiting.
        /// </summary>
        internal bool ProcessUnitsUpdate(RenderTaskContext context, List<ProcessUnitItem> coerciveExecuteItems = null)
        {
            var mode = context.RunMode;
            var time = context.Time;
            var id = context.Id;
            var threadIndex = context.ThreadIndex;
            var localTaskManager = context.TaskManager;
            CpuClock clock = CpuClock.Now;

            var perf = Alsaren.Infrastructure.ServiceManager.Instance.GetService<IRuntimePerformance>();
            if (perf != null)
            {
                DumpFps(_index, perf);
            }
            var renderDelay = context.DelayInMs;
            var frameInterpolation = false;
            // With live render promoters registered, a cineloop render only draws post-process
            // output, and a promoter may then build the frame itself.
            var onlyRenderPostProcess = _liveRenderPromoters.Count > 0 && _cineManager.RunMode == RunModeEnum.Cineloop;
            List<ProcessUnitItem> executeItems;
            // Coerced items bypass the sorter entirely: clearing the task manager leaves
            // threadExitItems null, so no Enter or Exit calls are made.
            if (coerciveExecuteItems != null && coerciveExecuteItems.Count > 0)
            {
                executeItems = coerciveExecuteItems;
                onlyRenderPostProcess = false;
                localTaskManager = null;
            }
            else if (context.ExecutionItems != null && context.ExecutionItems.Count > 0)
            {
                executeItems = context.ExecutionItems.ToList();
                onlyRenderPostProcess = true;
                frameInterpolation = true;
            }
            else
            {
                lock (_processUnitsLock)
                {
                    executeItems = _processUnits.ToList();
                }
            }

            //缓存执行体列表，避免遍历中修改列表项异常
            List<ProcessUnitItem> threadExitItems = null;
            // Every unit pushed in BeginRender has to exit the sorter even if this pass stops
            // early. This copy holds the units not yet exited, and the outer finally exits
            // whatever is left.
            if (localTaskManager != null)
            {
                threadExitItems = executeItems.ToList();
            }

            // Elapsed milliseconds per unit, keyed by name, options and performance tag. Skipped
            // units keep 0 and are not reported.
            var preRenderUpdates = new Dictionary<string, double>();

            Frame frame = null;
            try
            {
                // Returning here still runs the outer finally, so this render's sorter entries are
                // released.
                if (!_processManager.Activated || _criticalError)
                {
                    return false;
                }

                frame = null;
                var cancel = false;
                // Start/end logging of each unit is on only while fewer than the configured
                // seconds have passed since the scan started; a value of 0 or less turns it off.
                bool dumpOutput = _dumpFirstScanFrameIntervalAsSeconds > 0 && CpuClock.Current - _processManager.ScanStartTime < _dumpFirstScanFrameIntervalAsSeconds;
                foreach (var item in executeItems)
                {
                    var start1Tick = CpuClock.Current;
                    // After Dispose the remaining units are not run; the outer finally still exits
                    // them.
                    if (_disposed)
                    {
                        break;
                    }

                    if (item.GetRenderIndex(mode) != _index)
                    {
                        continue;
                    }

                    // Cancellation is sticky: once the pause count is not set, every remaining
                    // unit in this pass is skipped.
                    if (!cancel)
                    {
                        if (!_processManager.PauseCount.IsSet)
                        {
                            cancel = true;
                        }
                    }

                    var perf1 = new ProcessUnitPerfCounter(item, threadIndex);

                    var task = $"{item.Name}/{ProcessUnitController.Dump(item.Options)}-{item.GetPerformanceTag(threadIndex):X8}";
                    Logger.ForceWriteLineIf(dumpOutput, "{0}-Start", task);
                    preRenderUpdates[task] = 0;

                    var ignorePerf = false;
                    try
                    {
                        // Only time-dependent units take their turn in the sorter, and only when
                        // this render was registered there.
                        if (!cancel && threadExitItems != null && item.IsTimeDependent())
                        {
                            // A Waiting result counts as a critical error: the render stops, and
                            // later renders return false until Pause recovers. Canceled skips this
                            // unit and every later one.
                            var result = _taskSorter.Enter(item, localTaskManager);
                            if (result == TaskSorter.TaskState.Waiting)
                            {
                                ReportError();
                                return false;
                            }
                            else if (result == TaskSorter.TaskState.Canceled)
                            {
                                cancel = true;
                            }
                        }

                        if (!cancel)
                        {
                            if (item.Visulizer)
                            {
                                item.Update(time, id, threadIndex);
                            }
                            else
                            {
                                // The first unit starts the chain from the render time. A non-null
                                // frame marks the live mode record as having post-processing
                                // output.
                                if (item.IsFirstInProcessUnitsList)
                                {
                                    frame = item.Update(time, id, threadIndex);
                                    if (frame != null)
                                    {
                                        var liveModeRecord = item.ModeRecord as LiveModeRecord;
                                        if (liveModeRecord != null)
                                        {
                                            liveModeRecord.PostProcessingReady = true;
                                        }
                                    }
                                }
                                else
                                {
                                    //是否插值补绘,逐帧捕获
                                    if (frame != null)
                                    {
                                        // Later units transform the frame built so far.
                                        frame = item.Update(frame, id, threadIndex);
                                    }
                                    else if (DoFlowInterpolation && onlyRenderPostProcess && item.ProcessModule.IsRenderPromoter())
                                    {
                                        // With no frame yet, a render promoter may build one from
                                        // the time in post-process-only renders. If that fails in
                                        // an interpolation render, the rest of the chain is
                                        // cancelled. Any other unit without a frame is skipped and
                                        // its timing ignored.
                                        frame = item.Update(time, id, threadIndex);
                                        Logger.ForceWriteLineIf(RenderThreadPerformance, "Actual flow interpolation: {0}.", frame != null ? "Success" : "Fail");

                                        if (frame == null && frameInterpolation)
                                        {
                                            cancel = true;
                                        }
                                    }
                                    else
                                    {
                                        ignorePerf = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            ignorePerf = true;
                            perf1.Discard();
                            // A cancelled chain disposes the partial frame unless it carries the
                            // Enabled flag; visualizer units do not trigger the disposal.
                            if (frame != null && !item.Visulizer && !frame.ContainsFlag(FrameFlagsEnum.Enabled))
                            {
                                ((IDisposable)frame).Dispose();
                                frame = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A unit failure does not stop the pass. It is logged at most once per 5
                        // seconds of the error monitor clock, and the loop goes on.
                        if (Math.Abs(Logger.ErrorMonitorClock.TotalMilliSeconds - _lastErrorLogTime) >= 5000)
                        {
                            Logger.WriteLineError("RenderWork do update fail:{0}.", e);
                            _lastErrorLogTime = Logger.ErrorMonitorClock.TotalMilliSeconds;
                        }
                    }
                    finally
                    {
                        // Exiting here and removing the unit from the copy means each unit is
                        // exited once, even if its update throws.
                        if (threadExitItems != null)
                        {
                            _taskSorter.Exit(item, localTaskManager);
                            threadExitItems.Remove(item);
                        }
                        perf1.Dispose();
                    }

                    if (!ignorePerf)
                    {
                        var time1 = 1000.0 * (CpuClock.Current - start1Tick);
                        preRenderUpdates[task] = time1;
                    }
                    Logger.ForceWriteLineIf(dumpOutput, "{0}-End, output: time:{1}, gridSize:{2}", task, frame?.FrameTime, frame?.GridSize);
                }
            }
            finally
            {
                // Exits the units never reached: those for another render index, those not run
                // after Dispose, and those left after an early return.
                threadExitItems?.ForEach(x => _taskSorter.Exit(x, localTaskManager));
            }


            // Reports each unit that ran with a measured time, then the duration of the whole pass
            // and the context's delay, both in milliseconds.
            if (perf != null && clock != null)
            {
                foreach (var item in preRenderUpdates)
                {
                    if (item.Value != 0)
                    {
                        perf.Report(item.Key, item.Value);
                    }
                }
                perf.Report($"UpdateThread[{_index}]:Time", clock.TotalMilliSeconds);
                perf.Report($"PostProcessDelay[{_index}]:Time", renderDelay);
            }

            return true;
        }

        /// <summary>
        /// Wraps the request in a context, carried as the task's tag, and queues UpdateTask on the
        /// chosen thread.
        /// </summary>
        private void PushRender(ITaskManager taskManager, RunModeEnum runMode, double currentTime, int executionCounter, int threadIndex, IReadableList<ProcessUnitItem> executionItems)
        {
            Logger.ForceWriteLineIf(_debugThread, "PushRender {0:F3}, current tasks:{1}", currentTime, taskManager.TaskCount);
            var context = new RenderTaskContext(runMode, currentTime, executionCounter, threadIndex, executionItems, taskManager);
            taskManager.StartNewTaskProxy("", UpdateTask, null, context, null);
        }

        /// <summary>
        /// Runs one render synchronously on the calling thread and raises RenderUpdated only on
        /// success; it does not touch the running task count.
        /// </summary>
        public void UpdateOnce(RenderTaskContext context)
        {
            var result = ProcessUnitsUpdate(context);
            if (result)
            {
                OnRenderUpdated(context);
            }
        }

        private int _nextThread;

        /// <summary>
        /// On Dispose, reports the milliseconds since a given tick, but only if Commit was called;
        /// an uncommitted monitor reports nothing.
        /// </summary>
        internal class PerformanceMonitor : IDisposable
        {
            private readonly string _entry;
            private readonly double _oldTick;
            bool _commitMe;

            public void Commit()
            {
                _commitMe = true;
            }

            public PerformanceMonitor(string entry, double lastTick)
            {
                _entry = entry;
                _oldTick = lastTick;
            }

            public void Dispose()
            {
                var perf = ServiceManager.Instance.GetService<IRuntimePerformance>();
                if (_commitMe && perf != null)
                {
                    // CpuClock values are in seconds, so the difference is scaled to milliseconds:
                    // 0.012 s is reported as 12.
                    double usedTime = 1000.0 * (CpuClock.Current - _oldTick);
                    perf.Report(_entry, usedTime);
                }
            }
        }

        private double _oldTick1;

        private double _oldTick2;

        private int _timerCounter;

        /// <summary>
        /// Handles a timer-driven render request. The first monitor reports the interval since the
        /// previous tick. Live mode requests a render only while the pause count is set: without
        /// flow interpolation only after a new post-process frame, with it a partial render of the
        /// promoters' downstream units, or a full render when none are cached. Cineloop requests a
        /// full render and reports how long it took.
        /// </summary>
        private void ExecuteTimer(int taskIndex)
        {
            using (var monitor = new PerformanceMonitor("RenderWork.ExecuteTimer2", _oldTick2))
            {
                monitor.Commit();
                _oldTick2 = CpuClock.Current;
            }



            using (var monitor = new PerformanceMonitor("RenderWork.ExecuteTimer1", CpuClock.Current))
            {
                //this check depsendencies on DrawScanLine etc.
                if (_processManager.PauseCount.IsSet)
                {
                    if (_cineManager.RunMode == RunModeEnum.Live)
                    {
                        //fix bug: there is race here: cached enqueued cmds overrides live updated cmds can cause color swap failure in scence live
                        //本行针对的问题: 开启彩色CFM时,开始语音时CFM色阶不能实时换色, 需要触发其他条件才生效. 为了解决该问题 增加冗余机制 总是渲染后处理过程的算法, 虽然也会造成实时数据的覆盖, 但从结果看不影响使用
                        //实现方式有两种: 1.依赖后处理完成再画图,导致帧频下降; 2. 按实时数据的帧率依次插值 2. 依次跳帧 处理相对平滑

                        if (!DoFlowInterpolation)
                        {
                            // Without interpolation, live renders follow post-process frames only,
                            // and BeginRender consumes the flag.
                            if (_processManager.PostProcessFrameGenerated)
                            {
                                _processManager.BeginRender(RenderType, null);
                            }
                        }
                        else
                        {
                            // The cache is copied under its lock because RegisterRenderPromoter
                            // may rebuild it at the same time. An empty copy becomes null, which
                            // BeginRender treats as a full render.
                            var items = new NotificationList<ProcessUnitItem>(null);
                            lock (((ICollection)_timerTriggerItemCache).SyncRoot)
                            {
                                items.AddRange(_timerTriggerItemCache);
                            }

                            if (items.Count == 0)
                            {
                                items = null;
                            }
                            _processManager.BeginRender(RenderType, items);
                        }
                    }
                    else if (_cineManager.RunMode == RunModeEnum.Cineloop)
                    {
                        // Dirty is cleared on both sides of the render, so changes made while
                        // drawing, for example during file loading, do not leave the render
                        // manager marked dirty.
                        _processManager.RenderManager.Dirty = false; //update may dirty rm ... for file loading
                        _processManager.BeginRender(RenderType, null);
                        monitor.Commit();
                        _processManager.RenderManager.Dirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// PWV timer tick: requests a full render whenever the pause count is set, with no rate
        /// limit.
        /// </summary>
        private void ExecutePWVTimer(int taskIndex)
        {
            if (_processManager.PauseCount.IsSet)
                _processManager.BeginRender(RenderType, null);
        }

        private TaskProxy _liveSetupTask;
        private static readonly bool PreemptiveFrameUpdate;
        private double _lastErrorLogTime = 0;

        /// <summary>
        /// Task body on the update thread: render first, then OnTaskFinished, which lowers the
        /// running count for this task.
        /// </summary>
        private void UpdateTask(TaskProxy args)
        {
            RenderTaskContext context = (RenderTaskContext)args.Tag;
            UpdateOnce(context);
            OnTaskFinished(context);
        }

        [DllImport("UipLab.dll", EntryPoint = "PIA_PreRunUMatTaskForCurThread")]
        static extern void PIA_PreRunUMatTaskForCurThread();

        [DllImport("ImageProcessAlgWrapLib.dll", EntryPoint = "PIA_OpenCvThreads")]
        private static extern void PIA_OpenCvThreads(int num);

        /// <summary>
        /// Builds the update thread pool. Index 0 gets as many threads as the process manager's
        /// current tissue limit, at least 1; other indices get one. The running count and the
        /// round-robin position start again from zero.
        /// </summary>
        private void Setup(string description)
        {
            var desc = string.Empty;
            if (!string.IsNullOrEmpty(description))
            {
                desc = $" (<{description}>)";
            }

            if (_index == 0)
            {
                _maxThreads = _processManager.GetCurrentInParallelTissueMaxThreads(); //enable live multi-update
                _maxThreads = Math.Max(1, _maxThreads);
            }
            else
            {
                _maxThreads = 1;
            }

            _updateThreads = new ITaskManager[_maxThreads];
            bool hasAfinity = ResourceManager.GetValue("Product-GeneralSpecification", "SupporthreadAfinity", false);
            for (int i = 0; i < _maxThreads; i++)
            {
                uint affinity = 0;
                if (hasAfinity && _index == 0)
                {
                    // With affinity support on index 0, thread i gets mask bit i+1 and bit 0 is
                    // left unused: thread 0 gets mask 2, thread 2 gets mask 8.
                    affinity = 1u << (i + 1);         //for swift rendering ...
                }
                _updateThreads[i] = TaskManagerFactory.Instance.GetTaskManager( string.Format("UpdateThread-[{0}-{1}]{2}", _index, i, desc), ThreadPriority.Highest, affinity);

                //create thread local uipLabUmat
                if (ResourceManager.GetValue("PostProcessing", "PreRunUMatOCLTask", true) && _processManager.IsLiveRecord() && _index == 0)
                {
                    // Queued as the first task of each live index-0 thread, so the native
                    // per-thread setup runs before any render on that thread.
                    _updateThreads[i].StartNewTaskProxy("PreRunUMatOCLTask", PIA_PreRunUMatTaskForCurThread, null);
                    Logger.ForceWriteLine(string.Format("StartNewTaskProxy PreRunUMatOCLTask {0} successfully", i));
                }

                if (_openCvThreads >= 0)
                {
                    // Queued on each thread so the native OpenCV thread setting is made from that
                    // thread.
                    _updateThreads[i].StartNewTaskProxy("SetOpenCVThreads", () =>
                    {
                        PIA_OpenCvThreads(_openCvThreads);
                        Logger.ForceWriteLine("OpenCVThreads:{0}", _openCvThreads);
                    }, null);
                }
            }

            _nextThread = 0;
            _runningTasks = 0;
        }

        /// <summary>
        /// Main timer tick: skipped when the maximum render rate would be exceeded, otherwise
        /// handled by ExecuteTimer.
        /// </summary>
        void TimerTick(object state)
        {
            if (!NeedRenderIf(CpuClock.Current))
            {
                return;
            }
            ExecuteTimer(0);
        }

        void TimerPWVTick(object state)
        {
            ExecutePWVTimer(0);
        }

        static double _dumpFirstScanFrameIntervalAsSeconds;

        private double _maxRenderFR = 0;
        private double _lastFrameTime = 0;

        /// <summary>
        /// Rate limiter shared by timer ticks and live update requests. Times are in seconds, and
        /// the gap to the last accepted time is compared in milliseconds with 1000 / max rate. At
        /// 50 renders per second the interval is 20 ms, so a request 0.015 s after the last
        /// accepted one is rejected, while one 0.025 s after is accepted and becomes the new
        /// reference.
        /// </summary>
        private bool NeedRenderIf(double time)
        {
            if (_maxRenderFR <= 0) return true;
            var curTime = time;
            // The absolute value makes a time earlier than the reference count as elapsed time
            // too.
            var timeDelta = Math.Abs(curTime - _lastFrameTime) * 1000;
            var frameInterval = 1000 / _maxRenderFR;
            if (timeDelta < frameInterval)
            {
                // If update rate too fast, leave the execution of previous update with its current state. May cause frame corruption of 2D layout.
                // 强制绘图的问题:  PWD Ref按时间轴滚动,PWD窗口是2秒滚动，但是PWD Window显示为连续滚动,建议 M 线默认20ms ,超声脉冲 PRF
                // PWDWindow按照时间轴滚动是人为故意的,工程师关心PW的移动速度,希望PWD的移动速度与探头参数.
                // 建议外部控制渲染跳帧,内部不做控制
                //运动目标显示优化 修改PW按时间轴滚动导致的动态拖痕（改为强制绘图）
                Logger.ForceWriteLineIf(_debugMaxRenderRate, $"RenderWork: delta:{timeDelta:F3}, FrameInterval:{frameInterval:F3}, ignored");
                return false;
            }
            Logger.ForceWriteLineIf(_debugMaxRenderRate, $"RenderWork: delta:{timeDelta:F3}, FrameInterval:{frameInterval:F3}, accept");
            _lastFrameTime = curTime;
            return true;
        }

        /// <summary>
        /// Live update from a new frame time. While either timer is enabled, the timer drives
        /// rendering and this request is ignored; otherwise the rate limit and the pause count
        /// decide whether a full render is requested.
        /// </summary>
        public void RequestLiveUpdate(double frameTime)
        {
            if (_timer != null && _timer.Enable)
            {
                return;
            }

            if (_timerPWV != null && _timerPWV.Enable)
            {
                return;
            }

            if (!NeedRenderIf(frameTime))
            {
                return;
            }

            if (_processManager.PauseCount.IsSet)
            {
                Logger.ForceWriteLineIf(_debugThread, "Render {0}.RequestLiveUpdate", _index);
                _processManager.BeginRender(RenderType, null);
            }
        }

        private bool _debugMaxRenderRate = ResourceManager.GetValue("DebugLog", "DebugMaxRenderRate", false);

        /// <summary>
        /// Turns the main timer on in cineloop, in live mode with at least one render promoter, or
        /// whenever OnlyPostProcessWhenTimeout is set, and off otherwise. While it is on, its
        /// interval follows the scan image's replay frame rate: 25 Hz gives 40 ms and 30 Hz gives
        /// 33 ms.
        /// </summary>
        internal void UpdateTimerState(RunModeEnum runMode)
        {
            if (this._timer == null)
                return;

            bool timerOn = runMode == RunModeEnum.Cineloop || _liveRenderPromoters.Count > 0 && runMode == RunModeEnum.Live || _onlyPostProcessWhenTimeout;

            if (timerOn)
            {
                //sets owned timer frequcency
                var scanImage = _processManager.ProbeManager.ScanImage;
                var rate = scanImage.GetReplayFrameRateStrategy(_processManager);
                var tick = IntervalFromHz(rate);

                _timer.Interval = tick;
                if (!_timer.Enable)
                {
                    _timer.Enable = true;
                }
            }
            else
            {
                _timer.Enable = false;
            }
        }

        /// <summary>
        /// Rounds 1000 / hz to the nearest millisecond by adding 0.5 before truncating: 30 Hz gives
        /// 33.83, which truncates to 33.
        /// </summary>
        private int IntervalFromHz(double hz)
        {
            return (int)(1000 / hz + 0.5);
        }

        /// <summary>
        /// Adds or removes a live render promoter; only the index with the main timer keeps
        /// promoters. When the set changes, it rebuilds the timer trigger cache from the units
        /// after each promoter, without duplicates and with non-visualizers before visualizers,
        /// then updates the timer state, since an empty set can switch the live timer off.
        /// </summary>
        public void RegisterRenderPromoter(IProcessUnit promoter, bool register)
        {
            if (_timer == null)
            {
                return;
            }

            bool changed = false;
            List<IProcessUnit> copyList;
            lock (((ICollection)_liveRenderPromoters).SyncRoot)
            {
                if (register)
                {
                    if (!_liveRenderPromoters.Contains(promoter))
                    {
                        _liveRenderPromoters.Add(promoter);
                        changed = true;
                    }
                }
                else
                {
                    changed = _liveRenderPromoters.Remove(promoter);
                }

                // A snapshot is taken under the lock so that the cache can be rebuilt outside it.
                copyList = _liveRenderPromoters.ToList();
            }

            if (changed)
            {
                var timerTriggerItems = new List<ProcessUnitItem>();
                var visualTriggerItems = new List<ProcessUnitItem>();
                foreach (var uiPromoter in copyList)
                {
                    foreach (var item in _processManager.ProcessUnits.GetProcessUnitsAfter(uiPromoter))
                    {
                        if (item.Visulizer)
                        {
                            if (!visualTriggerItems.Contains(item))
                            {
                                visualTriggerItems.Add(item);
                            }
                        }
                        else
                        {
                            if (!timerTriggerItems.Contains(item))
                            {
                                timerTriggerItems.Add(item);
                            }
                        }
                    }
                }

                lock (((ICollection)_timerTriggerItemCache).SyncRoot)
                {
                    _timerTriggerItemCache.Clear();
                    _timerTriggerItemCache.AddRange(timerTriggerItems);
                    _timerTriggerItemCache.AddRange(visualTriggerItems); //这个模块的部分单元依赖于M(参考  VolumeProvider)
                }

                UpdateTimerState(_cineManager.RunMode);
            }
        }

        /// <summary>
        /// Enters the critical error state: ProcessUnitsUpdate refuses further renders and the
        /// process manager is notified. With the debug setting on, the debugger also breaks here.
        /// </summary>
        void ReportError()
        {
            _criticalError = true;
            _processManager.ReportRenderWorkStatus(true);
            if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
            {
                Debugger.Break();
            }
        }
    }
}
