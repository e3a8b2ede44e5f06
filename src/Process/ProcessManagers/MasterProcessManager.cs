/*
 * Coordinates rendering for the main display and keeps a list of slave managers in step with it.
 * The constructor builds two RenderWork workers and a CineManager. Frame notifications arrive
 * through OnDataManagerCallback and are filtered in OnPostProcessFrameGenerated, which drops some
 * tissue frames and throttles ECG frames. Frames that pass are handed to worker 1 if they are
 * time-motion and to worker 0 otherwise. Redraw requests are merged under _renderRequestMutex and
 * run once on the record's dispatcher. When worker 0 finishes an update, active slaves are asked
 * to redraw, and most parameter changes are replayed on zoom-reference slaves. WaitAndStop and
 * Start bracket saving, pausing rendering through PauseCount.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.Models.Base;

namespace Alsaren.DataManager.Process.ProcessManagers
{
    /// <summary>
    /// Defines the <see cref="MasterProcessManager" />.
    /// 主屏渲染
    /// </summary>
    internal class MasterProcessManager : ProcessManagerBase, IMasterProcessManager
    {
        /// <summary>
        /// SetParameter applies these parameters to this manager only. Any parameter not listed
        /// here is also replayed on each slave whose IsZoomReference is true.
        /// </summary>
        private readonly HashSet<RecordParams> _excludeProcessManagerParameters = new HashSet<RecordParams>
        {
            RecordParams.DisplayDepth,
            RecordParams.ProcessUnitSection,
            RecordParams.LayoutSection,
            RecordParams.TissueDepth,
            RecordParams.TssueFocus,
            RecordParams.TissueScaleText,
            RecordParams.TissueDynamicRange,
            RecordParams.TissueScaleMode,
            RecordParams.Frequency,
            RecordParams.PresetIndex,
            RecordParams.ColorPresetIndex,
            RecordParams.TssueTgc1,
            RecordParams.TssueTgc2,
            RecordParams.TssueTgc3,
            RecordParams.TssueTgc4,
            RecordParams.TssueTgc5,
            RecordParams.TssueTgc6,
            RecordParams.B1FOV,
            RecordParams.ColorGammaHI,
            RecordParams.ColorGammaLOW,
            RecordParams.ColorScaleText,
            RecordParams.ColorAgingRatio,
            RecordParams.FocusScale
        };

        /// <summary>
        /// slave manger 集合
        /// </summary>
        private readonly List<ISlaveProcessManager> _slaves;
        /// <summary>
        /// OnSaveStart records this display interval and OnSaveEnd puts it back, so the cine view
        /// returns to where it was once a save finishes.
        /// </summary>
        private TimeInterval _fileSaveDisplayInterval;
        /// <summary>
        /// Left-edge time captured at save start. It is restored at save end only in Freeze or
        /// Cineloop mode.
        /// </summary>
        private double _fileSaveTimeAtLeftEdge;
        /// <summary>
        /// Read once from the Display/OnlyPostProcessWhenTimeout setting. When the value is 1,
        /// OnPostProcessFrameGenerated never pushes live updates to the workers.
        /// </summary>
        private readonly bool _onlyPostProcessWhenTimeout;
        /// <summary>
        /// Set when a dispatcher BeginRender is queued and cleared when it runs. Any RequestRedraw
        /// calls in between only add to _penddingRenderType, so one dispatcher call serves them
        /// all.
        /// </summary>
        private bool _redrawRequested;
        /// <summary>
        /// Raised by WaitAndStop for the span in which workers are being paused. Both BeginRender
        /// overloads skip rendering while it is set.
        /// </summary>
        private bool _renderPaused;
        /// <summary>
        /// Tissue thread count seen on the previous RearrangeRenderWorks call. A different count
        /// forces worker 0 to restart.
        /// </summary>
        private int _prevTissueThreads;
        /// <summary>
        /// Set to true whenever a frame that is not time-motion gets past the filters in
        /// OnPostProcessFrameGenerated; nothing in this class resets it.
        /// </summary>
        public volatile bool PostProcessFrameGenerated;
        /// <summary>
        /// Guards _penddingRenderType, _redrawRequested and _renderPaused. It also serialises calls
        /// into RenderWork.BeginRender from both BeginRender overloads.
        /// </summary>
        private object _renderRequestMutex = new object();
        /// <summary>
        /// Render types gathered for the next dispatcher BeginRender. RequestRedraw ORs types in;
        /// the dispatcher BeginRender and WaitAndStop reset it to None.
        /// </summary>
        private RenderTypeEnum _penddingRenderType = RenderTypeEnum.Both;
        /// <summary>
        /// Minimum gap, in milliseconds, between ECG frames forwarded to the workers; 0 turns
        /// throttling off. For example, an ECGDataRate of 250 gives 1000 / 250 = 4 ms.
        /// </summary>
        private double _minIntervalsForEcgData = 0;


        /// <summary>
        /// Timestamp of the last forwarded ECG frame, in the same unit as the frame tag. 0 means no
        /// ECG frame has been seen yet.
        /// </summary>
        private double _startTick = 0;
        private int _counter = 0;
        /// <summary>
        /// CpuClock time of the previous public BeginRender call. It is used to report the interval
        /// between calls in milliseconds.
        /// </summary>
        private double _lastTick = CpuClock.Current;
        /// <summary>
        /// Pushed once for each ECG frame that gets past the tissue/flow filter, whether or not
        /// throttling later drops it.
        /// </summary>
        private FrameRateCalculator _frameRate = new FrameRateCalculator("Ecg.RequestProcess");



        /// <summary>
        /// Initializes a new instance of the <see cref="MasterProcessManager"/> class.
        /// </summary>
        /// <param name="probeManager">
        /// The probeManager
        /// </param>
        public MasterProcessManager(IProbeManager probeManager)
            : base(probeManager)
        {
            SlaveMutex = new MutexObject();
            PauseCount = new CountEvent(0);
            _slaves = new List<ISlaveProcessManager>();

            // Only a configured value of exactly 1 enables timeout-only mode. Any other value,
            // including the default 0, leaves live updates on.
            _onlyPostProcessWhenTimeout = ResourceManager.GetValue<int>("Display", "OnlyPostProcessWhenTimeout", 0) == 1;

            CineManager = new CineManager(this);

            // Worker index matters elsewhere. OnPostProcessFrameGenerated sends time-motion frames
            // to index 1 and all others to index 0, and only index 0 drives slave redraws.
            var renders = new List<RenderWork>
            {
                new RenderWork(this, 0)
                {

                },
                new RenderWork(this, 1)
                {

                }
            };
            Renders = renders;

            CineManager.RunModeChanged += OnRunModeChanged;
            CineManager.CineChanged += OnCineChanged;
            CineManager.CineLoopComputed += OnCineLoopComputed;
            // The base handler is called once with the current run mode, so the manager starts in
            // step with the CineManager before any RunModeChanged event fires.
            OnRunModeChanged(CineManager, new RunModeChangedEventArgs(CineManager.RunMode));

            CineManager.RegisterEventHandlers();
            ProcessUnitController.RegisterEventHandlers();

            // Only worker 0's updates trigger RedrawSlaves, so slaves never redraw from
            // time-motion worker updates.
            renders[0].RenderUpdated += OnThreadUpdated;

            int ecgDataRate = ResourceManager.GetValue<int>("ECG", "ECGDataRate", 0);
            // The rate is an int, so any configured rate of 1 or more turns throttling on. For
            // example, 500 gives 1000 / 500 = 2 ms between forwarded ECG frames.
            if (ecgDataRate >= 0.1)
            {
                _minIntervalsForEcgData = 1000f / ecgDataRate;
            }
        }

        public MutexObject SlaveMutex { get; private set; }
        public CountEvent PauseCount { get; private set; }
        public IList<RenderWork> Renders { get; private set; }
        public bool IsSyncDisplay { get; set; }

        /// <summary>
        /// Only worker 0 accepts promoters. A null promoter throws ArgumentNullException before
        /// anything else runs.
        /// </summary>
        public void RegisterRenderPromoter(IProcessUnit promoter, bool register)
        {
            if (promoter == null)
            {
                throw new ArgumentNullException(nameof(promoter));
            }

            if (Renders.Count > 0)
            {
                Renders[0].RegisterRenderPromoter(promoter, register);
            }
        }

        private void OnThreadUpdated(object sender, RenderWorkEventArgs e)
        {
            // Slaves redraw from the same worker and context that just updated, before the base
            // tissue-updated notification is raised.
            RedrawSlaves((RenderWork)sender, e.Context);
            OnTissueRenderUpdated();
        }

        void IMasterProcessManager.ForceActivate(bool active)
        {
            // Takes Mutex, the same lock under which the start and stop callbacks call OnActivate,
            // so the two paths do not interleave.
            lock (Mutex)
            {
                OnActivate(active);
            }
        }

        /// <summary>
        /// 更新回放的策略
        /// </summary>
        void IMasterProcessManager.UpdateReplayStrategy()
        {
            // Each worker resets its timer for the current run mode, for example when switching
            // between live and cine replay.
            foreach (var renderWork in Renders)
            {
                renderWork.UpdateTimerState(CineManager.RunMode);
            }
        }

        protected override void OnActivate(bool active)
        {
            // Returns at once when the state already matches, so neither the stopper nor the
            // slaves are touched.
            if (Activated == active) return;

            IDisposable breaker = null;

            //如果Inactive，需要等待渲染完成再继续，否则会出现无效操作当前正在显示的内存
            if (!active)
            {
                breaker = CreateStopper(RenderUpdateState.RenderDone);
            }

            try
            {
                base.OnActivate(active);

                // Slaves follow the master's state under SlaveMutex. Each slave's change is
                // wrapped in that slave's own sync breaker.
                using (new MonitorWait(SlaveMutex, "Active/Deactive slaves"))
                {
                    foreach (var slave in _slaves)
                    {
                        using (slave.CreateSlaveSyncBreaker())
                        {
                            slave.ForceActivate(active);
                        }
                    }
                }
            }
            finally
            {
                // The stopper is disposed in finally, so it ends even if activating a slave
                // throws.
                breaker?.Dispose();
            }

            // Frozen or partly frozen views get no new frames, so they are redrawn once after
            // activation.
            if (active)
            {
                RedrawFrozenRegions();
            }
        }

        protected override void OnCineChanged(object sender, CineChangedEventArgs eventArgs)
        {
            base.OnCineChanged(sender, eventArgs);

            // Cine property changes other than SweepSpeed need nothing here beyond the base
            // handling.
            if (eventArgs.ChangedProperties.Any(x => x == CineProperty.SweepSpeed))
            {
                //Cine loop模式切换到实时的时候会导致SweepSpeed变化（主要是孕期的血管内径模式时会更改最小内径的配置），引起黑屏。现在stop一次，重绘一次
                using (CreateStopper())
                {
                    ProcessUnits.SetParameter(Record, RecordParams.HorizontalSweep, CineManager.HorizontalSweep);
                    Record.SetParameter(RecordParams.XSpeed, CineManager.HorizontalSweep); //Update the record param
                }
            }
        }

        protected override void OnProcessUnitsChanged(object sender, EventArgs eventArgs)
        {
            // While terminating, process unit changes are ignored so that workers are not
            // restarted during shutdown.
            if (((IDMProcessManager)this).Terminating)
            {
                return;
            }
            base.OnProcessUnitsChanged(sender, eventArgs);

            RearrangeRenderWorks();
        }

        private void RearrangeRenderWorks()
        {
            var currentMaxThreads = GetCurrentInParallelTissueMaxThreads(); //B模渲染线程数，会影响渲染数据集的划分
            var tissueThreadChanged = _prevTissueThreads != currentMaxThreads;  //B模渲染线程数是否改变
            _prevTissueThreads = currentMaxThreads;

            // Rearranging happens only when no worker is running yet, when the base has flagged a
            // process unit change, or when the tissue thread count changed. Otherwise the workers
            // are left alone.
            if (!Renders.Any(x => x.Start) || ProcessUnitsChanged || tissueThreadChanged)
            {
                // The flag is cleared here, so the next call with no new change skips rearranging.
                ProcessUnitsChanged = false;

                foreach (var render in Renders)
                {
                    // A worker is in use when any process unit maps to its index in the current
                    // run mode. Workers not in use are not stopped here; they keep their current
                    // Start state.
                    var inUse = RenderInUse(render);
                    if (inUse)
                    {
                        // Setting Start false and then true restarts worker 0 so it picks up the
                        // new thread count. Other workers are only started if idle.
                        if (render.Index == 0 && tissueThreadChanged)
                        {
                            // RenderThreadIndex==0的处理线程是B模并行渲染
                            // 但不是Zoom出来的B模，如果改变了B模线程数，会影响该线程的渲染ROI+判断是否启动优化算法的条件。因此当B模线程数改变的时候，要关闭线程、重启，以便能让处理线程的内存稳定
                            render.Start = false;
                        }
                        if (!render.Start)
                        {
                            render.Start = true;
                        }
                    }
                }
            }

            if (CineManager.RunMode == RunModeEnum.Freeze)
            {
                //冻结状态下没有后处理渲染，强制渲染一次
                RequestRedraw();
            }
        }

        #region Slave/Master 控制


        public bool HasSlave => _slaves.Count > 0;

        /// <summary>
        /// Returns the first slave matching the predicate, or null when none matches, while holding
        /// SlaveMutex.
        /// </summary>
        public ISlaveProcessManager FindSlave(Predicate<ISlaveProcessManager> predicate)
        {
            using (new MonitorWait(SlaveMutex, "MPM.RemoveSlave"))
            {
                return _slaves.Find(predicate);
            }
        }

        void IMasterProcessManager.AddSlave(ISlaveProcessManager slave)
        {
            // The master link is set before the slave is listed. No duplicate check is made, so
            // adding a slave twice lists it twice and it then receives each forwarded parameter
            // twice.
            slave.SetMaster(this);
            using (new MonitorWait(SlaveMutex, "MPM.AddSlave"))
            {
                _slaves.Add(slave);
            }
        }

        void IMasterProcessManager.RemoveSlave(ISlaveProcessManager slave)
        {
            using (new MonitorWait(SlaveMutex, "MPM.RemoveSlave"))
            {
                // Removing a slave that is not listed does nothing. The slave's master link is
                // cleared only when it was actually removed.
                if (_slaves.Contains(slave))
                {
                    _slaves.Remove(slave);
                    slave.SetMaster(null);
                }
            }
        }

        protected override bool SetParameter(DataModelBase dmObject, RecordParams paramId, object param)
        {
           // Pre is read from the record, with false when there is no record. With no slaves and
           // Pre false, a SimpleStopper is used; otherwise the full ProcessStopper is used. Either
           // one is held until the method returns, because of the using declaration.
           bool isPre=Record?.GetParameter(ParamCategoryEnum.None, RecordParams.Pre, false) ?? false;
           using IDisposable breaker = _slaves.Count is 0 && !isPre
                ? new SimpleStopper(this)
                : CreateStopper();

            // XSpeed is handled only through the CineManager. It returns true without calling the
            // base or forwarding to slaves.
            if (paramId == RecordParams.XSpeed)
            {
                // The value is parsed from its string form, so "2.5" sets SweepSpeed to 2.5. A
                // null or unparsable value is ignored, and the method still returns true.
                if (param != null && double.TryParse(param.ToString(), out double xSpeed))
                {
                    CineManager.SweepSpeed = xSpeed;
                }

                return true;
            }

            var result = base.SetParameter(dmObject, paramId, param);
            // The base result is returned whatever the slaves do. Non-excluded parameters are
            // replayed under SlaveMutex on zoom-reference slaves only, each inside its sync
            // breaker.
            if (!_excludeProcessManagerParameters.Contains(paramId))
            {
                using (new MonitorWait(SlaveMutex, "MPM.SyncSlaves"))
                {
                    foreach (var slave in _slaves)
                    {
                        if (slave.IsZoomReference)
                        {
                            using (slave.CreateSlaveSyncBreaker())
                            {
                                slave.SetParameter(dmObject, paramId, param);
                            }
                        }
                    }
                }

            }

            return result;
        }

        #endregion


        private bool RenderInUse(RenderWork render)
        {
            // The result depends on the run mode, since a process unit may map to a different
            // worker index in each mode.
            foreach (var processUnitItem in ProcessUnits.GetProcessUnitList())
            {
                if (processUnitItem.GetRenderIndex(CineManager.RunMode) == render.Index)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 请求重绘
        /// </summary>
        /// <param name="renderType">重绘类型，渲染/TimeMotion/both</param>
        public void RequestRedraw(RenderTypeEnum renderType = RenderTypeEnum.Both)
        {
            lock (_renderRequestMutex)
            {
                // Requests made before the dispatcher runs are merged. For example, TimeMotion and
                // then TissueFlow leave both flags pending for the single queued call.
                _penddingRenderType |= renderType;
                // Only the first request since the last dispatcher run queues a call. With no
                // Record, nothing is queued, but the type stays pending.
                if (!_redrawRequested && Record != null)
                {
                    _redrawRequested = true;
                    // Runs the parameterless BeginRender later, at Send priority, on the
                    // dispatcher of the object that created the record.
                    Record.CreateBy.BeginInvoke(VDispatcherPriority.Send, new Action(BeginRender));
                }
            }
        }

        protected override void OnLiveSetupEnd()
        {
            base.OnLiveSetupEnd();

            // Only workers that are currently started are told that live setup ended.
            foreach (var render in Renders)
            {
                if (render.Start)
                {
                    render.OnLiveSetupEnd();
                }
            }
        }

        public void BeginRender(RenderTypeEnum renderType, IReadableList<ProcessUnitItem> executionItems)
        {
            // The previous tick is kept so that, after rendering, the gap between this call and
            // the last one can be reported.
            var lastBeginRenderTic = _lastTick;
            _lastTick = CpuClock.Current;

            var rendered = false;
            // Subscribers are notified before the lock is taken, even if rendering is then skipped
            // because the manager is inactive, paused or stopped.
            RenderBegin?.Invoke(renderType);
            lock (_renderRequestMutex)
            {
                // Measures how long the lock took to acquire, since _lastTick was set just before
                // it. CpuClock values are in seconds, so 0.004 is logged as 4.0 ms.
                var elapsed = CpuClock.Current - _lastTick;
                if (1000 * elapsed >= 3)
                {
                    Logger.WriteLineError("BeginRender.Lock spent {0:F1} ms", 1000 * elapsed);
                }

                // Rendering needs three things: the manager active, PauseCount set (no WaitAndStop
                // outstanding), and no pause in progress.
                if (Activated && PauseCount.IsSet && !_renderPaused)
                {
                    rendered = true;

                    //Only one working flow/pw thread is allowed to proceed at a time
                    foreach (var render in Renders.Where(render => (render.RenderType & renderType) != RenderTypeEnum.None))
                    {
                        // A worker is run only if it is started and its RenderType shares a flag
                        // with the requested type. The caller's executionItems are passed through
                        // to it.
                        if (render.Start)
                            render.BeginRender(executionItems);
                    }
                }
            }

            if (rendered)
            {
                // The delta is reported only when rendering happened. For example, calls at 10.000
                // s and 10.016 s report 16 ms.
                IRuntimePerformance runtimePerformance = ServiceManager.Instance.GetService<IRuntimePerformance>();
                runtimePerformance?.Report(string.Format("BeginRender[{0}].Delta", (int)renderType), 1000 * (_lastTick - lastBeginRenderTic));
            }
        }

        private void BeginRender()
        {
            lock (_renderRequestMutex)
            {
                // The dispatcher path uses the merged pending types and passes null execution
                // items, unlike the public overload.
                if (Activated && PauseCount.IsSet && !_renderPaused)
                {
                    Logger.WriteLineInfoIf(_debugThread, "MPM.BeginRender invoked by dispatcher.");

                    //Only one working flow/pw thread is allowed to proceed at a time
                    foreach (var render in Renders.Where(render => (render.RenderType & _penddingRenderType) != RenderTypeEnum.None))
                    {
                        if (render.Start)
                            render.BeginRender(null);
                    }
                }

                // Pending state is cleared even when nothing rendered. A request that arrives
                // while inactive or paused is therefore dropped rather than kept for later.
                _penddingRenderType = RenderTypeEnum.None;
                _redrawRequested = false;
            }
        }

        private void RedrawSlaves(RenderWork renderWork, RenderTaskContext context)
        {
            // Active slaves are copied under SlaveMutex and redrawn after the lock is released, so
            // slave redraw work runs without SlaveMutex held. Slaves that are not
            // SlaveProcessManager instances are skipped.
            List<SlaveProcessManager> activeSlaves = new List<SlaveProcessManager>();

            using (new MonitorWait(SlaveMutex, "MPM.RedrawSlaves"))
            {
                foreach (var slave in _slaves)
                {
                    if (slave is SlaveProcessManager pm && pm.Activated)
                    {
                        activeSlaves.Add(pm);
                    }
                }
            }

            foreach (var slave in activeSlaves)
            {
                try
                {
                    slave.RequestRedraw(renderWork, context);
                }
                catch (Exception ex)
                {
                    // The first failing slave stops the loop. Later slaves are not redrawn, and
                    // the error surfaces as an InvalidOperationException wrapping the cause.
                    throw new InvalidOperationException("Redraw slave failed", ex);
                }
            }
        }

        internal override void OnGammaTableChanged()
        {
            base.OnGammaTableChanged();

            // Iterates over a copy of the slave list. Each SlaveProcessManager brings its gamma
            // table in line with the master's RenderManager.
            foreach (var slave in _slaves.ToList())
            {
                if (slave is SlaveProcessManager pm)
                {
                    pm.RenderManager.SynchronizeGammaTable(RenderManager);
                }
            }
        }

        protected override void OnDestroy()
        {
            // Workers are flagged as stopped first, then disposed through StopRender, before the
            // CineManager and the base are torn down.
            foreach (var render in Renders)
            {
                render.Start = false;
            }

            ((IMasterProcessManager)this).StopRender();

            CineManager.Dispose();

            base.OnDestroy();
        }

        protected override void OnDeleted(ModeRecord dmObject)
        {
            // Only the deletion of the cine frame controller is handled here. Other deleted mode
            // records are ignored and the base is not called.
            if (dmObject == CineManager.FrameController)
            {
                CineManager.ReleaseFrameController();
            }
        }

        protected override void OnStartCallback(DataManageMessage message)
        {
            UpdateIdEnum id = message.Description;
            lock (Mutex)
            {
                // Under Mutex, the scanner control state is set and the controller is told about
                // the start before any activation. Activation happens only when inactive and
                // _activeCounter equals 1.
                ProcessUnits.SetScannerCtrl(id);

                ProcessUnitController.OnStarted();

                if (!Activated && _activeCounter == 1)
                {
                    OnActivate(true);
                }

            }
        }

        protected override void OnStopCallback(DataManageMessage message)
        {
            // Waits for started workers to finish live setup before taking Mutex, so the wait does
            // not hold that lock.
            foreach (RenderWork render in Renders)
            {
                if (render.Start)
                    render.WaitForLiveSetupEnd();
            }

            UpdateIdEnum id = message.Description;
            lock (Mutex)
            {
                // The order is the reverse of the start callback: the controller stops, the
                // manager may deactivate, and the scanner control state is set last.
                ProcessUnitController.OnStopped();

                if (Activated && _activeCounter == 1)
                {
                    OnActivate(false);

                }

                ProcessUnits.SetScannerCtrl(id);
            }
        }

        protected override void OnFlushCallback(DataManageMessage message)
        {
            UpdateIdEnum id = message.Description;
            // Only flushes that come from this manager's own record are handled. The flush runs
            // under Mutex with rendering stopped.
            if (ReferenceEquals(message.SourceObject, Record))
            {
                lock (Mutex)
                {
                    using (CreateStopper())
                    {
                        CineManager.Flush();

                        ProcessUnits.SetScannerCtrl(id);
                    }
                }
            }
        }

        #region Cineloop/Read from file 控制

        private void SaveState(TimeInterval displayInterval)
        {
            // Display format, priority, process unit section, layout and display mode are written
            // to the record's ProcessUnit category, then the cine state for the given interval is
            // saved.
            Record.SetParameter(ParamCategoryEnum.ProcessUnit, RecordParams.DispFormat, ProcessUnitController.DispFormat);
            Record.SetParameter(ParamCategoryEnum.ProcessUnit, RecordParams.DispPriority, ProcessUnitController.DispPriority);
            Record.SetParameter(ParamCategoryEnum.ProcessUnit, RecordParams.ProcessUnitSection, ProcessUnitController.GetProcessUnitSection());
            Record.SetParameter(ParamCategoryEnum.ProcessUnit, RecordParams.LayoutSection, ProcessUnitController.GetLayoutSection().ToString());
            var displayMode = ProcessUnitController.GetDisplayMode();
            Record.SetParameter(ParamCategoryEnum.ProcessUnit, RecordParams.DisplayMode, displayMode);

            CineManager.SaveState(displayInterval);
        }

        private void OnSaveStart(DataManageMessage message)
        {
            // Rendering is paused first and OnSaveEnd resumes it through Start, so every save
            // start must be followed by a save end.
            WaitAndStop();
            SavingToFile = true;

            _fileSaveDisplayInterval = CineManager.DisplayInterval;

            TimeInterval readingTimeSpan=_fileSaveDisplayInterval;
            TimeInterval saveTimeSpan=_fileSaveDisplayInterval;
            // An array of at least three intervals gives the reading span in element 1 and the
            // save span in element 2; element 0 is not read. Any other value keeps both spans
            // equal to the current display interval.
            if (message.Value is TimeInterval[] saveTime)
            {
                if (saveTime.Length >= 3)
                {
                    readingTimeSpan = saveTime[1];
                    saveTimeSpan = saveTime[2];
                }
            }

            // The left-edge time comes from the process units' ReadCineLoop connection parameter
            // when it is available, and otherwise from the CineManager.
            bool complete = ProcessUnits.GetConnectionParameter(ProcessorCmdEnum.ReadCineLoop, out object timeAtLeftEdge);
            if (complete)
                _fileSaveTimeAtLeftEdge = (double)timeAtLeftEdge;
            else
                _fileSaveTimeAtLeftEdge = CineManager.TimeAtLeftEdge;

            ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.EvaluateDispInterval, saveTimeSpan);   //Actually, time interval
            // Non-zoom slaves get the same save span. Zoom-reference slaves are left unchanged.
            foreach (var saveSlave in _slaves.OfType<SlaveProcessManager>().Where(x => !x.IsZoomReference))
            {
                saveSlave.ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.EvaluateDispInterval, saveTimeSpan);
            }

            // The cine display interval switches to the reading span, and that span is what
            // SaveState records.
            CineManager.DisplayInterval = readingTimeSpan;
            SaveState(CineManager.DisplayInterval);
        }

        private void OnSaveEnd(DataManageMessage message)
        {
            //停止保存数据
            ProcessUnits.SetScannerCtrl(UpdateIdEnum.SaveEnded, false);
            // The interval carried by the message goes to the process units and to non-zoom
            // slaves, without the extra flag the start path leaves at its default.
            ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.DisplayInterval, message.Value, false);
            foreach (var saveSlave in _slaves.OfType<SlaveProcessManager>().Where(x => !x.IsZoomReference))
            {
                saveSlave.ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.DisplayInterval, message.Value, false);
            }

            CineManager.DisplayInterval = _fileSaveDisplayInterval;

            if (CineManager.RunMode == RunModeEnum.Freeze || CineManager.RunMode == RunModeEnum.Cineloop)
            {
                CineManager.TimeAtLeftEdge = _fileSaveTimeAtLeftEdge;
            }

            SavingToFile = false;

            // Signals the PauseCount added by OnSaveStart's WaitAndStop and redraws any frozen
            // regions.
            Start();
        }

        private void OnSenselessSaveStart(DataManageMessage message)
        {
            // Unlike OnSaveStart, this requires exactly three intervals. It neither pauses
            // rendering nor sets SavingToFile, and it does not change the cine display interval.
            if (message.Value is TimeInterval[] saveTime && saveTime.Length == 3)
            {
                TimeInterval readingTimeSpan = saveTime[1];
                TimeInterval saveTimeSpan = saveTime[2];

                ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.EvaluateDispInterval, saveTimeSpan);   //Actually, time interval
                foreach (var saveSlave in _slaves.OfType<SlaveProcessManager>().Where(x => !x.IsZoomReference))
                {
                    saveSlave.ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.EvaluateDispInterval, saveTimeSpan);
                }

                SaveState(readingTimeSpan);
            }
        }

        private void OnSenselessSaveEnd(DataManageMessage message)
        {
            //停止保存数据
            ProcessUnits.SetScannerCtrl(UpdateIdEnum.SaveEnded, false);
            // Only the connection parameters are updated. Nothing else is restored here, because
            // the senseless start changed nothing else.
            ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.DisplayInterval, message.Value, false);
            foreach (var saveSlave in _slaves.OfType<SlaveProcessManager>().Where(x => !x.IsZoomReference))
            {
                saveSlave.ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.DisplayInterval, message.Value, false);
            }
        }

        private void OnPostProcessFrameGenerated(ModeRecord modeRecord, object tag)
        {
            // Tissue frames are dropped while flow is not suppressed and a Flow2D mode record
            // exists whose kind is neither N.TherapyI nor N.SWEI.
            if (modeRecord.Kind() == ModeType.Tissue2D && !((IDMProcessManager)this).IsFlowSuppressed)
            {
                var flowMode = modeRecord.Record.FindModeRecord(ModeType.Flow2D, 0);
                var flowModeKind = flowMode?.Kind().Description;
                if (flowModeKind != null && flowModeKind != N.TherapyI && flowModeKind != N.SWEI)
                {
                    return;
                }
            }

            // The ECG tag must be a boxed double in seconds. With a 4 ms minimum and a last
            // forwarded frame at 1.000, a frame at 1.003 (3 ms) is dropped, while one at 1.005 is
            // forwarded and becomes the new start.
            if (_minIntervalsForEcgData > 0 && modeRecord.Kind().IsEcg())
            {
                var timestamp = (double)tag;
                // The first ECG frame only records its timestamp and is always forwarded.
                if (_startTick == 0)
                {
                    _startTick = timestamp;
                }
                else
                {
                    _counter++;

                    var gapCurrentTime = 1000*Math.Abs(timestamp - _startTick);
                    if (gapCurrentTime < _minIntervalsForEcgData)
                    {
                        return;
                    }

                    _startTick = timestamp;
                    _counter = 0;
                }
            }

            if (modeRecord.Kind().IsEcg())
            {
                _frameRate.Push();
            }

            var isTimeMotion = modeRecord.Kind().IsTimeMotion();
            if (!isTimeMotion)
            {
                PostProcessFrameGenerated = true;
            }

            // Live updates are pushed only when timeout-only mode is off and no WaitAndStop is
            // outstanding.
            if (!_onlyPostProcessWhenTimeout && PauseCount.IsSet)
            {
                //渲染频率增高后，渲染线程会等待pauseEvent/dispatcher pending的等待时间下降
                //因此原先"在pause/离开socket时刷新"的设计就无法实现了，这里直接启用timer timeout就可以了(at least for ECG)
                var timestamp = (double)tag;

                foreach (var render in Renders)
                {
                    //Tissue/Time Motion
                    if (render.Index == 1 == isTimeMotion)
                    {
                        render.RequestLiveUpdate(timestamp);
                    }
                }
            }
        }

        protected override void OnDataManagerCallback(object me, DataManageMessage message)
        {
            // The base handles the message first. Negative ids are then ignored, and unlisted ids
            // pass through with no extra work.
            base.OnDataManagerCallback(me, message);

            UpdateIdEnum id = message.Description;
            if (id < 0) return;

            switch (id)
            {
                case UpdateIdEnum.ReadingEnded:
                    CineManager.ReleaseFrameController();
                    break;
                case UpdateIdEnum.SaveEnded:
                    OnSaveEnd(message);
                    break;
                case UpdateIdEnum.SaveStarted:
                    OnSaveStart(message);
                    break;
                case UpdateIdEnum.SenselessSaveStarted:
                    OnSenselessSaveStart(message);
                    break;
                case UpdateIdEnum.SenselessSaveEnded:
                    OnSenselessSaveEnd(message);
                    break;
                case UpdateIdEnum.PostProcessFrameGeneratedEvent:
                case UpdateIdEnum.ImageReady:
                    // Both notifications share one path. The source object must be a ModeRecord,
                    // and the value is used as the frame tag.
                    var frameGenerated = message.Value;
                    OnPostProcessFrameGenerated((ModeRecord)message.SourceObject, frameGenerated);
                    break;
            }
        }

        /// <summary>
        /// The WaitAndStop.
        /// </summary>
        public void WaitAndStop()
        {
            // Pending requests are dropped and the pause flag is raised under the lock, so no
            // BeginRender can start a worker while the workers are being paused.
            lock (_renderRequestMutex)
            {
                _penddingRenderType = RenderTypeEnum.None;

                _redrawRequested = false;
                _renderPaused = true;
            }

            // Keeps PauseCount unset until a matching Start, so both BeginRender overloads and
            // live updates stay blocked after this returns.
            PauseCount.AddCount();

            var clock = new CpuClock();
            foreach (var render in Renders)
            {
                render.Pause();
            }

            // The pause flag can be lowered here because PauseCount still blocks rendering until
            // Start is called.
            _renderPaused = false;
            var elapsed = clock.TotalMilliSeconds;
            if (elapsed > 20)
            {
                //20ms会受到主线程侧的后处理Update影响(暂时没有办法消除)
                Logger.ForceWriteLine("MPM.WaitAndStop spent {0:F2} ms", elapsed);
            }
        }

        /// <summary>
        /// 开始
        /// </summary>
        /// <param name="renderUpdateState">启动方式</param>
        public void Start(RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone)
        {
            // Clears the pause added by WaitAndStop, then redraws any regions that live data will
            // not refresh.
            PauseCount.Signal();
            RedrawFrozenRegions();
        }

        internal void RedrawFrozenRegions()
        {
            // Freeze redraws both areas. In Live mode, a 2D freeze redraws tissue/flow and a TM
            // freeze redraws time motion. Any other state requests no redraw.
            var freezeArea = RenderTypeEnum.None;
            if (CineManager.RunMode == RunModeEnum.Freeze)
            {
                freezeArea = RenderTypeEnum.Both;
            }

            if (CineManager.RunMode == RunModeEnum.Live && Record is LiveRecord liveRecord)
            {
                if (liveRecord.LiveState == LiveState.TwoDFreeze)
                {
                    freezeArea = RenderTypeEnum.TissueFlow;
                }
                else if (liveRecord.LiveState == LiveState.TMFreeze)
                {
                    freezeArea = RenderTypeEnum.TimeMotion;
                }
            }

            if (freezeArea != RenderTypeEnum.None)
            {
                RequestRedraw(freezeArea);
            }
        }

        protected override void StartTransaction()
        {
            lock (Mutex)
            {
                // Transactions nest. Only the outermost start opens transactions on the controller
                // and the CineManager.
                TransactionLevel++;
                if (TransactionLevel == 1)
                {
                    ProcessUnitController.StartTransaction();

                    CineManager.StartTranscation();
                }
            }
        }

        protected override void DoTransaction()
        {
            lock (Mutex)
            {
                // An unmatched end logs an error and changes nothing, so the level never goes
                // below zero.
                if (TransactionLevel <= 0)
                {
                    Logger.WriteLineError("ProcessManager _transactionLevel <=0 when doing Transaction");
                    return;
                }

                TransactionLevel--;
                // Only the end of the outermost transaction applies the changes and requests a
                // full redraw. For example, two starts and two ends apply once, on the second end.
                if (TransactionLevel == 0)
                {
                    ProcessUnitController.DoTransaction();
                    CineManager.DoTransaction();

                    RequestRedraw();
                }
            }
        }

        public override IDisposable CreateStopper(RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone)
        {
            // Each call returns a new ProcessStopper bound to this manager with the requested
            // update state.
            return new ProcessStopper(this, renderUpdateState);
        }

        protected override void DoSetViewPort(IntRect viewPort)
        {
            base.DoSetViewPort(viewPort);
            // A viewport change redraws both tissue/flow and time motion.
            RequestRedraw(RenderTypeEnum.Both);
        }

        protected override void SetReadCineLoop(bool value)
        {
            base.SetReadCineLoop(value);
            // The base setting is applied first, then the CineManager is told whether to read cine
            // loops on demand.
            CineManager.ReadCineLoopsOnDemand(value);
        }

        public void ReplayByShedule(IReadableList<double> scheduleTime, System.Threading.CancellationTokenSource token)
        {
            ICineController cine = CineManager;
            // Replay covers the full cine range in Cineloop mode. Workers are marked stopped so
            // their own scheduling does not run during the scheduled updates.
            cine.CineStartTime = cine.StartTime;
            cine.CineEndTime = cine.EndTime;
            CineManager.RunMode = RunModeEnum.Cineloop;
            for (int j = 0; j < Renders.Count; j++)
            {
                RenderWork renderWork = Renders[j];
                renderWork.Start = false;
            }

            // Cancellation before activation returns with workers stopped and the mode left at
            // Cineloop.
            if (token.IsCancellationRequested)
            {
                return;
            }
            ((IProcessManager)this).Activate(true);
            // For each scheduled time, the cine current time is set and every worker gets one
            // update with a Cineloop context at that time. Cancellation is checked after each time
            // point.
            foreach(var currentTime in scheduleTime)
            {
                cine.CurrentTime = currentTime;
                foreach (RenderWork renderWork in Renders)
                {
                        renderWork.UpdateOnce(new RenderTaskContext(RunModeEnum.Cineloop, currentTime, 0, 0, null, null));
                }
                if (token.IsCancellationRequested)
                {
                    break;
                }
            }
            ((IProcessManager)this).Activate(false);
        }

        void IMasterProcessManager.StopRender()
        {
            foreach (var renderWork in Renders)
            {
                // Disposes every worker. OnDestroy calls this after clearing each worker's Start
                // flag.
                renderWork.Dispose();
            }
        }

        protected override void OnRunModeChanged(RunModeEnum preRunMode, RunModeEnum runMode)
        {
            foreach (var renderWork in Renders)
            {
                // Each worker receives both the previous and the new run mode.
                renderWork.OnRunModeChanged(preRunMode, runMode);
            }
        }
        #endregion

        #region Post Processing failover

        public event EventHandler PostProcessingFailed;
        public event EventHandler PostProcessingRecovered;
        public event Action<RenderTypeEnum> RenderBegin;

        protected virtual void OnPostProcessingFailed()
        {
            PostProcessingFailed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPostProcessingRecovered()
        {
            PostProcessingRecovered?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every call raises exactly one of the two events, so repeated reports of the same status
        /// raise repeated events.
        /// </summary>
        internal void ReportRenderWorkStatus(bool error)
        {
            if (error)
                OnPostProcessingFailed();
            else
                OnPostProcessingRecovered();
        }

        #endregion
    }
}
