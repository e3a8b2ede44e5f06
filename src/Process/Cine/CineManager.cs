/*
 * Controls replay timing for the process manager's current record: the run mode (Live, Freeze or
 * Cineloop), the cine loop bounds and speed held in CineInfo, the displayed acquisition time, and
 * the time-motion window described by a left edge plus a horizontal sweep. Roll is the periodic
 * driver: it maps an elapsed value into the loop with GetCineTime, moves the current time through
 * SetCurrentTime (which can jump over recording gaps), then recomputes the scroll window and sends
 * the left edge to the process units. Setters stage values in CineInfo and commit them through
 * UpdateCine, unless StartTranscation has opened a batch that DoTransaction later commits. Loop
 * bounds, speed, sweep and backup times are written to the record by SaveState and read back by
 * RestoreState when the record changes. SyncRoot guards run mode changes, commits and current time
 * moves, and a nested frame controller getter decides which mode record turns frame numbers into
 * times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.CustomEventArgs;
using Alsaren.Infrastructure.Times;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;

namespace Alsaren.DataManager.Process.Cine
{
    /// <summary>
    /// RegisterEventHandlers must be called separately after construction to follow record and
    /// process unit changes, and UnregisterEventHandlers undoes it; Dispose only releases the frame
    /// controller.
    /// </summary>
    internal class CineManager : ICineController, IDisposable
    {
        /// <summary>
        /// Epsilon for time comparisons: scroll edge moves smaller than this are not reported as
        /// shifts, and loop bounds within it of InvalidTime count as unset.
        /// </summary>
        private const double Tolerance = 1e-06;
        /// <summary>
        /// Sentinel far below any real time; it marks cine start and end as unset after a record
        /// change and marks the left edge as needing recomputation.
        /// </summary>
        private const double InvalidTime = -1e+22;
        /// <summary>
        /// Sentinel for "follow the newest data": CurrentTime reports the interval end while
        /// _currentTime holds it, and SetCurrentTime skips gap jumping for it.
        /// </summary>
        private const double LatestTime = 1e+21;

        private RunModeEnum _runMode;
        /// <summary>
        /// Clock reading from which cine playback is measured; UpdateBaseTime moves it so the
        /// elapsed time lands on the current time when Cineloop starts.
        /// </summary>
        private double _cineBasetime;
        /// <summary>
        /// Total time skipped by gap jumps in SetCurrentTime; Roll adds it to the elapsed value so
        /// playback continues after a jump instead of being pulled back. UpdateBaseTime resets it
        /// to 0.
        /// </summary>
        private double _cineJumpDelta;
        /// <summary>
        /// Lower and upper clamp for the CineSpeed setter, read from the "Display" resources with
        /// defaults 0.1 and 10.
        /// </summary>
        private readonly double _minCineSpeed;
        private readonly double _maxCineSpeed;
        /// <summary>
        /// Window that limits every time the manager uses: the record interval, the current time
        /// and the scroll range are all clipped to it.
        /// </summary>
        private TimeInterval _displayInterval;
        /// <summary>
        /// Displayed acquisition time; may hold LatestTime in Live.
        /// </summary>
        private double _currentTime;
        /// <summary>
        /// Last timestamp seen by the right-edge scrolling branch of ComputeReplayDataShift, so the
        /// window only moves when the timestamp changes.
        /// </summary>
        private double _lastAcqTime;
        /// <summary>
        /// Gate for SetCurrentTime: while false only the final clamp runs. It starts false and is
        /// set true by SetRunMode and ComputeDefaultCineLoop.
        /// </summary>
        private bool _allowAcqTimeChange;
        /// <summary>
        /// Width of the time-motion window, taken from CineInfo.SweepSpeed by UpdateHorizontalSweep
        /// or from the record in RestoreState.
        /// </summary>
        private double _horizontalSweep;
        private double _timeAtLeftEdge;
        /// <summary>
        /// Set when the loop bounds or run mode change; ComputeReplayDataShift reads and clears it
        /// once.
        /// </summary>
        private bool _cineChanged;
        /// <summary>
        /// Requests a full recomputation of the left edge on the next ComputeReplayDisplayRange,
        /// which clears it.
        /// </summary>
        private bool _recomputeReplayTimes;
        /// <summary>
        /// Tells the next recomputation to start from the caller's left edge instead of the default
        /// derived from the loop or data end.
        /// </summary>
        private bool _setTimeAtLeftEdge;
        private readonly bool _useRightEdgeForScrolling;
        /// <summary>
        /// When true the left edge is kept at or after the first data time; otherwise the right
        /// edge is kept at or before the last data time.
        /// </summary>
        private bool _alignTimeMotionLeft;
        /// <summary>
        /// Cycle index of the loop set by SetCineCycle; -1 means no cached cycle, so GetCineCycle
        /// queries the record again.
        /// </summary>
        private int _cineCycleCache;
        /// <summary>
        /// Requested cycle range, first cycle in Start and last in End; a Start of -1 means no
        /// pending request for ComputeDefaultCineLoop.
        /// </summary>
        private TimeInterval _reqCineCycle;
        private bool _readCineLoopsOnDemand;
        /// <summary>
        /// Mode record used to turn frame numbers into times and back; resolved lazily by
        /// UpdateFrameController and cleared by ReleaseFrameController.
        /// </summary>
        private ModeRecord _frameController;
        private readonly MasterProcessManager _processManager;
        /// <summary>
        /// While true, cine setters only stage values in CineInfo and leave the commit to
        /// DoTransaction.
        /// </summary>
        private bool _transaction;
        private readonly IFrameControllerGetter _frameControllerGetter;
        /// <summary>
        /// Created only when the FlowRefreshMode resource is 1; null otherwise, which turns off the
        /// flow-specific time and frame handling.
        /// </summary>
        private readonly SpecialCineController _specialCine;
        /// <summary>
        /// Margin used when skipping intermittent intervals in SetCurrentTime; a target must be at
        /// least this far inside the interval to trigger a jump.
        /// </summary>
        private double _jumpOverSecondsForFreezeGap;

        /// <summary>
        /// Lock held while the run mode changes, while UpdateCine commits loop bounds, while frame
        /// or time setters move the current time, and for the whole of Roll.
        /// </summary>
        public object SyncRoot { get; private set; }
        public ModeRecord FrameController => _frameController;
        public CineInfo CineInfo { get; private set; }

        /// <summary>
        /// The setter changes the mode under SyncRoot but raises RunModeChanged after releasing it,
        /// passing the previous mode to handlers.
        /// </summary>
        public RunModeEnum RunMode
        {
            get
            {
                return _runMode;
            }
            set
            {
                RunModeEnum previousRunMode = RunModeEnum.Live;
                var runModeChanged = false;
                lock (SyncRoot)
                {
                    if (_runMode != value)
                    {
                        previousRunMode = _runMode;
                        runModeChanged = true;
                        SetRunMode(value);
                    }
                }

                if (runModeChanged)
                {
                    OnRunModeChanged(previousRunMode);
                }
            }
        }

        public double TimeAtLeftEdge
        {
            get
            {
                return _timeAtLeftEdge;
            }

            set
            {
                // The left edge can only be set in a replay mode with a record; the flags make the
                // next Roll use this value as the starting point of its recomputation, where it is
                // still clamped to keep the current time visible.
                if (_processManager.Record == null || _runMode == RunModeEnum.Live) return;
                using (_processManager.CreateStopper())
                {
                    _setTimeAtLeftEdge = true;
                    _recomputeReplayTimes = true;
                    _timeAtLeftEdge = value;
                }
            }
        }

        public double HorizontalSweep => _horizontalSweep;

        /// <summary>
        /// Derived from the left edge and sweep; the private setter moves the left edge so the
        /// width is kept, e.g. sweep 4 and right edge 10 give left edge 6.
        /// </summary>
        public double TimeAtRightEdge
        {
            get
            {
                return _timeAtLeftEdge + _horizontalSweep;
            }
            private set
            {
                _timeAtLeftEdge = value - _horizontalSweep;
            }
        }

        public double RightScrollTime => TimeAtRightEdge;

        public double LeftScrollTime => _timeAtLeftEdge;

        /// <summary>
        /// In flow special replay the time is snapped to the flow frame found for the current time;
        /// the LatestTime sentinel is reported as the end of the clipped record interval.
        /// </summary>
        public double CurrentTime
        {
            get
            {
                if (this.IsFlowSpecialReplay())
                {
                    return this._specialCine.GetFlowFrameTime();
                }
                else if (_currentTime == LatestTime)
                {
                    return GetTimeInterval().End;
                }

                return _currentTime;
            }
        }

        public TimeInterval DisplayInterval
        {
            get { return _displayInterval; }
            set { SetDisplayInterval(value); }
        }

        /// <summary>
        /// The setter stages the new sweep and flags a left edge recomputation; outside a
        /// transaction UpdateCine commits it and copies it into _horizontalSweep.
        /// </summary>
        public double SweepSpeed
        {
            get { return this.CineInfo.SweepSpeed.New; }
            set
            {
                using (_processManager.CreateStopper())
                {
                    this.CineInfo.SweepSpeed.New = value;

                    _recomputeReplayTimes = true;

                    if (!_transaction)
                        UpdateCine();
                }
            }
        }

        public event EventHandler<RunModeChangedEventArgs> RunModeChanged;

        public event EventHandler<CineChangedEventArgs> CineChanged;

        public event EventHandler CineLoopComputed;

        public event EventHandler ReachCineEnd;

        private static bool? _ecgWorksOnTissueUpdating = null;
        /// <summary>
        /// Read from the "EcgTrace" resource on first use and cached in the static field for all
        /// instances; Roll uses it to include Ecg traces when finding the scrollable data interval.
        /// </summary>
        private static bool EcgWorksOnTissueUpdating
        {
            get
            {
                if (_ecgWorksOnTissueUpdating == null)
                {
                    _ecgWorksOnTissueUpdating = Alsaren.Infrastructure.ResourceManager.GetValue("EcgTrace", "EcgWorksOnTissueUpdating", false);
                }

                return _ecgWorksOnTissueUpdating.Value;
            }
        }

        /// <summary>
        /// Field initializers run first, so _clock is ready for the base time. Clear needs SyncRoot
        /// and CineInfo to exist and leaves the manager in Freeze with zeroed cine info.
        /// </summary>
        public CineManager(MasterProcessManager processManager)
        {
            this.SyncRoot = new object();
            this.CineInfo = new CineInfo();

            _processManager = processManager;

            _cineBasetime = _clock.GetTime();

            _displayInterval.Set(TimeStamp.FirstTime, TimeStamp.LastTime);

            _minCineSpeed = Alsaren.Infrastructure.ResourceManager.GetValue<double>("Display", PMStr.MinCineSpeed, 0.1);
            _maxCineSpeed = Alsaren.Infrastructure.ResourceManager.GetValue<double>("Display", PMStr.MaxCineSpeed, 10);

            _useRightEdgeForScrolling = true;

            Clear();

            _readCineLoopsOnDemand = false;

            //FactoryDebug is just for develop,please no use for user!
            if (Alsaren.Infrastructure.ResourceManager.GetValue<int>("FactoryDebug", "FlowRefreshMode", 0) == 1)
            {
                this._specialCine = new SpecialCineController(this);
                this._frameControllerGetter = new FlowFrameControllerGetter(this, processManager, this._specialCine);
            }
            else
            {
                this._frameControllerGetter = new TissueFrameControllerGetter(this, processManager);
            }
            _jumpOverSecondsForFreezeGap = Alsaren.Infrastructure.ResourceManager.GetValue<double>("Product-GeneralSpecification", "JumpOverSecondsForFreezeGap", 0.2);
        }

        /// <summary>
        /// Subscribes to record and process unit changes; calls must be paired with
        /// UnregisterEventHandlers so the manager is not kept alive by the process manager's
        /// events.
        /// </summary>
        public void RegisterEventHandlers()
        {
            _processManager.RecordChanged += OnProcessManagerRecordChanged;
            _processManager.ProcessUnitController.ProcessUnitsChanged += OnProcessUnitsChanged;
        }

        public void UnregisterEventHandlers()
        {
            _processManager.RecordChanged -= OnProcessManagerRecordChanged;
            _processManager.ProcessUnitController.ProcessUnitsChanged -= OnProcessUnitsChanged;
        }

        /// <summary>
        /// Resets all cine state for the new record: the run mode returns to Freeze, loop bounds
        /// become InvalidTime so they count as unset, the display interval is widened again, and
        /// the frame controller is re-resolved on next use.
        /// </summary>
        private void OnProcessManagerRecordChanged(object sender, EventArgs eventArgs)
        {
            ReleaseFrameController();

            Clear();

            this.CineInfo.Clear(InvalidTime);
            _cineCycleCache = -1;
            _reqCineCycle = new TimeInterval();
            _displayInterval.Set(TimeStamp.FirstTime, TimeStamp.LastTime);
            _alignTimeMotionLeft = true;

            if (_processManager.Record != null)
            {
                // RestoreState may load saved loop bounds; ComputeDefaultCineLoop(false) then
                // fills in a default only where the bounds are still InvalidTime.
                RestoreState();

                if (_runMode != RunModeEnum.Live)
                {
                    ComputeDefaultCineLoop(false);
                }
            }
        }

        /// <summary>
        /// A new set of process units may need a different frame controller and window, so both are
        /// invalidated and rebuilt on the next Roll or frame access.
        /// </summary>
        private void OnProcessUnitsChanged(object sender, EventArgs eventArgs)
        {
            _timeAtLeftEdge = InvalidTime;
            _recomputeReplayTimes = true;

            ReleaseFrameController();
        }

        /// <summary>
        /// The getter releases its controller and the cached copy is cleared, so the next
        /// UpdateFrameController asks the getter again.
        /// </summary>
        public void ReleaseFrameController()
        {
            this._frameControllerGetter.Release();
            _frameController = null;
        }

        /// <summary>
        /// Does nothing without a record or when the mode is unchanged. The flags force the next
        /// Roll to recompute the window from scratch with left alignment.
        /// </summary>
        private void SetRunMode(RunModeEnum runMode)
        {
            var record = _processManager.Record;
            if (record == null || _runMode == runMode)
                return;

            _timeAtLeftEdge = InvalidTime;
            _cineChanged = true;
            _recomputeReplayTimes = true;
            _setTimeAtLeftEdge = false;
            _alignTimeMotionLeft = true;
            _allowAcqTimeChange = true;

            RunModeEnum preRunMode = _runMode;
            _runMode = runMode;

            if (_runMode != RunModeEnum.Live)
            {
                // Leaving Live needs a fresh loop over the newest data, so alwaysUpdate ignores
                // saved or requested bounds.
                if (preRunMode == RunModeEnum.Live)
                {
                    ComputeDefaultCineLoop(true);
                }
            }

            _cineChanged = true;

            if ((preRunMode == RunModeEnum.Live) != (_runMode == RunModeEnum.Live))
            {
                _recomputeReplayTimes = true;
                _allowAcqTimeChange = true;
            }

            // Live shows the newest data over the full range, so the left edge is marked with the
            // error time and any display restriction is lifted.
            if (_runMode == RunModeEnum.Live)
            {
                _timeAtLeftEdge = TimeStamp.ErrorTime;
                
                _displayInterval.Set(TimeStamp.FirstTime, TimeStamp.LastTime);
            }

            // Rebasing the clock makes Cineloop playback continue from the current time instead of
            // jumping to wherever the old base time points.
            if (_runMode == RunModeEnum.Cineloop)
            {
                UpdateBaseTime();
            }
        }

        private readonly CpuClock _clock = new CpuClock();


        //get cine time by delta time
        private double GetCineTime(double deltaTime)
        {
            var cineTime = deltaTime * (double)this.CineInfo.CineSpeed;
            double loopFraction = 0;
            double interval = (double)this.CineInfo.CineEndTime - (double)this.CineInfo.CineStartTime;
            if (interval >= 0.001)
            {
                loopFraction = cineTime % interval / interval;
            }
            return ((double)this.CineInfo.CineEndTime - (double)this.CineInfo.CineStartTime) * loopFraction
                    + (double)this.CineInfo.CineStartTime;

        }

        /// <summary>
        /// Picks the base time so that an elapsed value of clock minus base, scaled by speed, lands
        /// on the clamped current time. Example: loop 2 to 6, speed 2, current 5, clock 100: offset
        /// 3, divided by 2 is 1.5, base 98.5.
        /// </summary>
        private void UpdateBaseTime()
        {
            var clock = _clock.GetTime();

            /*set cineTime by current time*/
            var cineStartTime = (double)this.CineInfo.CineStartTime;
            var cineEndTime = (double)this.CineInfo.CineEndTime;
            var current = Math.Min(Math.Max(_currentTime, cineStartTime), cineEndTime);

            var cine_current = current - cineStartTime;
            var cineAcqTime = cine_current / (double)this.CineInfo.CineSpeed;
            _cineBasetime = clock - cineAcqTime;

            _cineJumpDelta = 0;
        }

        public double CineBaseTime
        {
            get { return _cineBasetime; }
        }

        /// <summary>
        /// 清空unitsFlush调用时的时间轴，丢失的数据将被重新加入并重新计算
        /// </summary>
        public void Flush()
        {
            // Only the left edge and display interval are reset; _recomputeReplayTimes is left as
            // it is.
            using (_processManager.CreateStopper())
            {
                //清空时间轴
                _timeAtLeftEdge = TimeStamp.ErrorTime;
                _displayInterval.Start = TimeStamp.FirstTime;
                _displayInterval.End = TimeStamp.LastTime;
            }
        }

        /// <summary>
        /// Leaves the manager in Freeze with cine info cleared to 0; the current time, sweep and
        /// scroll state are untouched.
        /// </summary>
        private void Clear()
        {
            _runMode = RunModeEnum.Freeze;

            this.CineInfo.Clear(0);
        }

        private void OnRunModeChanged(RunModeEnum preRunMode)
        {
            RunModeChanged?.Invoke(this, new RunModeChangedEventArgs(preRunMode));
        }


        /// <summary>
        /// Moves the current time, jumping over gaps when allowed, and always ends by clamping to
        /// the display interval, even when the gate is closed or the time is LatestTime.
        /// </summary>
        private void SetCurrentTime(double acqTime)
        {
            if (_allowAcqTimeChange)
            {
                if (acqTime != LatestTime)
                {
                    // Direction is judged against the old current time; an unchanged time counts
                    // as forward.
                    var isForward = acqTime - _currentTime >= 0d;

                    //jump over the freeze gap
                    var record = _processManager.Record;
                    if (record != null)
                    {
                        var isJump = false;
                        var intervals = record.GetTimeIntervals();

                        // Gaps between record intervals are skipped only when the target is more
                        // than 0.5 past the earlier interval's end. Example: intervals [0,10] and
                        // [20,30]: forward to 12 jumps to 20, forward to 10.3 stays.
                        if (isForward)
                        {
                            for (int i = 0; i < (intervals.Length - 1); i++)
                            {
                                if ((acqTime > (intervals[i].End + 0.5d)) && (acqTime < intervals[i + 1].Start))
                                {
                                    _currentTime = intervals[i + 1].Start;
                                    isJump = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Backward moves mirror the forward case: a target more than 0.5
                            // before a later interval's start but after the earlier end snaps back
                            // to that earlier end, e.g. 18 becomes 10 for the intervals above.
                            for (int i = (intervals.Length - 1); i > 0; i--)
                            {
                                if ((acqTime < (intervals[i].Start - 0.5d)) && (acqTime > intervals[i - 1].End))
                                {
                                    _currentTime = intervals[i - 1].End;
                                    isJump = true;
                                    break;
                                }
                            }
                        }

                        if (!isJump)
                        {
                            // Intermittent interval skipping is applied only when the record has a
                            // mode named N.CBI, N.UltrafastCBI or N.UrmCBI.
                            var mode = record.Modes.FirstOrDefault(x => x.ModeName == N.CBI || x.ModeName == N.UltrafastCBI || x.ModeName == N.UrmCBI);
                            if (mode != null)
                            {
                                var intervalsParam = record.GetParameter<TimeInterval[]>(ParamCategoryEnum.Intermittently, RecordParams.IntermittentIntervalList);
                                if (intervalsParam != null && intervalsParam.Length != 0)
                                {
                                    var isSkip = false;
                                    for (var i = 0; i < intervalsParam.Length; i++)
                                    {
                                        var interval = intervalsParam[i];
                                        if (isForward)
                                        {
                                            // target acqtime should at least exceed the jump-over time of intermittent time to prevent gap on image
                                            isSkip = (acqTime >= (interval.Start + _jumpOverSecondsForFreezeGap)) && (acqTime < interval.End);
                                        }
                                        else
                                        {
                                            // target acqtime should at most exceed the jump-over time of intermittent time to prevent gap on image
                                            isSkip = (acqTime <= (interval.End - _jumpOverSecondsForFreezeGap)) && (acqTime > interval.Start);
                                        }

                                        if (isSkip)
                                        {
                                            // Example with jump margin 0.2 and interval [5,8]:
                                            // forward to 5.1 stays, forward to 5.3 moves to 8;
                                            // backward to 7.9 moves to 5, backward to 7.85 stays.
                                            _currentTime = isForward ? interval.End : interval.Start;
                                            isJump = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (!isJump)
                        {
                            _currentTime = acqTime;
                        }
                        else
                        {
                            // The skipped amount is added to the jump offset; for a 5.3 to 8 jump
                            // it grows by 2.7, so the next Roll lands past the gap.
                            _cineJumpDelta += _currentTime - acqTime;
                        }
                    }
                }
                else
                {
                    _currentTime = acqTime;
                }
            }

            _currentTime = Math.Min(Math.Max(_currentTime, _displayInterval.Start), _displayInterval.End);
        }

        /// <summary>
        /// Signed distance of a time outside an interval, 0 inside. Example with [2,6]: 1 gives -1,
        /// 7 gives 1, 4 gives 0.
        /// </summary>
        private double TimeLength(double time, TimeInterval interval)
        {
            var sinceStart = time - interval.Start;
            var sinceEnd = time - interval.End;
            if (sinceStart < 0) return sinceStart;
            if (sinceEnd > 0) return sinceEnd;
            return 0;
        }

        /// <summary>
        /// Clamps to the record interval clipped by the display interval before SetCurrentTime, so
        /// gap jumps never start from a time outside the data.
        /// </summary>
        private void SetCineCurrentTime(double acqTime)
        {
            var interval = GetTimeInterval();
            acqTime = Math.Min(Math.Max(interval.Start, acqTime), interval.End);
            SetCurrentTime(acqTime);
        }
        /// <summary>
        /// Reversed intervals are ignored; a zero-length interval is widened by 0.001 so later
        /// divisions and clamps have a real range. The current time is then clamped into the new
        /// window.
        /// </summary>
        private void SetDisplayInterval(TimeInterval interval)
        {
            if (interval.Start > interval.End)
            {
                return;
            }
            if (interval.Start == interval.End) //0.001 tolerance for nearly equal
            {
                interval.End = interval.End + 0.001;
            }
            using (_processManager.CreateStopper())
            {
                _displayInterval = interval;
                _recomputeReplayTimes = true;
                SetCurrentTime(_currentTime);
            }
        }

        /// <summary>
        /// Returns TmScrollAbsolute when the left edge was recomputed, TmScrollRelative when it
        /// only moved, and TmScrollNo otherwise. Data bounds are clipped to the display interval,
        /// with a negative display start treated as 0.
        /// </summary>
        internal TmScrollType ComputeReplayDisplayRange(double dataManagerTimeStamp, double firstTime, double lastTime)
        {
            var scrollType = TmScrollType.TmScrollNo;
            var displayIntervalStart = _displayInterval.Start;
            if (displayIntervalStart < 0)
                displayIntervalStart = 0;

            if (firstTime < displayIntervalStart)
                firstTime = displayIntervalStart;
            if (lastTime > _displayInterval.End)
                lastTime = _displayInterval.End;

            if (_recomputeReplayTimes)
            {
                _recomputeReplayTimes = false;
                // Default window ends at the loop end in Cineloop and at the data end otherwise; a
                // caller-set left edge replaces this default once.
                var timeAtLeftEdge = _runMode == RunModeEnum.Cineloop ? (double)this.CineInfo.CineEndTime - _horizontalSweep : lastTime - _horizontalSweep;
                if (_setTimeAtLeftEdge)
                {
                    timeAtLeftEdge = _timeAtLeftEdge;
                    _setTimeAtLeftEdge = false;
                }
                // These two clamps keep the given timestamp inside the window. Example: sweep 5,
                // Freeze, data 0 to 20, timestamp 12: default 15 exceeds 12, so the left edge
                // becomes 12 and the window is 12 to 17.
                if (timeAtLeftEdge > dataManagerTimeStamp)
                    timeAtLeftEdge = dataManagerTimeStamp;
                if (timeAtLeftEdge + _horizontalSweep < dataManagerTimeStamp)
                    timeAtLeftEdge = dataManagerTimeStamp - _horizontalSweep;

                // Alignment runs after the visibility clamps, so with too little data it wins:
                // data 0 to 3 and sweep 5 give -2, then 0 when aligned left.
                if (_alignTimeMotionLeft)
                {
                    if (timeAtLeftEdge > lastTime - _horizontalSweep)
                        timeAtLeftEdge = lastTime - _horizontalSweep;
                    if (timeAtLeftEdge < firstTime)
                        timeAtLeftEdge = firstTime;
                }
                else
                {
                    if (timeAtLeftEdge > lastTime - _horizontalSweep)
                        timeAtLeftEdge = lastTime - _horizontalSweep;
                }
                _timeAtLeftEdge = timeAtLeftEdge;
                scrollType = TmScrollType.TmScrollAbsolute;
            }
            // The shift check also clears _cineChanged and may move the edge further; an absolute
            // recompute still takes precedence in the returned type.
            bool timeShifted = ComputeReplayDataShift(dataManagerTimeStamp, firstTime, lastTime);
            if (scrollType == TmScrollType.TmScrollNo && timeShifted)
                scrollType = TmScrollType.TmScrollRelative;
            return scrollType;
        }

        /// <summary>
        /// Moves the window just enough to keep the timestamp visible and reports whether the left
        /// edge moved by more than Tolerance.
        /// </summary>
        private bool ComputeReplayDataShift(double dataManagerTimeStamp, double firstTime, double lastTime)
        {
            var cineChanged = _cineChanged;
            _cineChanged = false;

            // After a loop change in Cineloop, a loop and timestamp that already fit leave the
            // window alone. A loop longer than one sweep leaves the timestamp as given; otherwise,
            // when the timestamp is within one sweep of a loop end lying outside the window, the
            // window follows that loop end so the whole loop comes into view.
            if (cineChanged && _runMode == RunModeEnum.Cineloop)
            {
                if ((double)this.CineInfo.CineStartTime >= LeftScrollTime && ((double)this.CineInfo.CineStartTime) <= RightScrollTime &&
                    (double)this.CineInfo.CineEndTime >= LeftScrollTime && ((double)this.CineInfo.CineEndTime) <= RightScrollTime &&
                    dataManagerTimeStamp >= LeftScrollTime && dataManagerTimeStamp <= RightScrollTime)
                {
                    return false;
                }
                else if (((double)this.CineInfo.CineEndTime - (double)this.CineInfo.CineStartTime) > _horizontalSweep)
                {
                }
                else if ((double)this.CineInfo.CineStartTime < LeftScrollTime && dataManagerTimeStamp <= (double)this.CineInfo.CineStartTime + _horizontalSweep)
                    dataManagerTimeStamp = (double)this.CineInfo.CineStartTime;
                else if ((double)this.CineInfo.CineEndTime > RightScrollTime && dataManagerTimeStamp >= (double)this.CineInfo.CineEndTime - _horizontalSweep)
                    dataManagerTimeStamp = (double)this.CineInfo.CineEndTime;
            }

            // Timestamp left of the window: the left edge moves to it, but not before the first
            // data time.
            if (dataManagerTimeStamp < LeftScrollTime)
            {
                var oldLeftEdge = _timeAtLeftEdge;
                _timeAtLeftEdge = dataManagerTimeStamp;
                _timeAtLeftEdge = Math.Max(_timeAtLeftEdge, firstTime);
                if (!_alignTimeMotionLeft)
                    TimeAtRightEdge = Math.Min(TimeAtRightEdge, lastTime);

                return Math.Abs(oldLeftEdge - _timeAtLeftEdge) > Tolerance;
            }

            // Timestamp right of the window: the right edge moves to it, but not past the last
            // data time.
            if (dataManagerTimeStamp > RightScrollTime)
            {
                var oldLeftEdge = _timeAtLeftEdge;
                var timeAtRightEdge = dataManagerTimeStamp;
                TimeAtRightEdge = Math.Min(timeAtRightEdge, lastTime);
                if (_alignTimeMotionLeft)
                    _timeAtLeftEdge = Math.Max(_timeAtLeftEdge, firstTime);

                return Math.Abs(oldLeftEdge - _timeAtLeftEdge) > Tolerance;
            }

            // Outside Cineloop in time-motion display, the window follows each new timestamp at
            // its right edge. Example: sweep 5, first time 0: timestamp 12 gives left edge 7,
            // timestamp 3 gives left edge 0.
            if (_useRightEdgeForScrolling && _processManager.TimeMotionDisplay && _runMode != RunModeEnum.Cineloop)
            {
                if (Math.Abs(dataManagerTimeStamp - _lastAcqTime) > Tolerance)
                {
                    var timeAtLeft = dataManagerTimeStamp - _horizontalSweep;
                    if (timeAtLeft >= firstTime)
                    {
                        if (Math.Abs(_timeAtLeftEdge - timeAtLeft) > Tolerance)
                        {
                            var oldLeftEdge = _timeAtLeftEdge;
                            _timeAtLeftEdge = timeAtLeft;
                            return Math.Abs(oldLeftEdge - _timeAtLeftEdge) > Tolerance;
                        }
                    }
                    else
                    {
                        if (Math.Abs(_timeAtLeftEdge - firstTime) > Tolerance)
                        {
                            var oldLeftEdge = _timeAtLeftEdge;
                            _timeAtLeftEdge = firstTime;
                            if (!_alignTimeMotionLeft)
                                TimeAtRightEdge = Math.Min(TimeAtRightEdge, lastTime);
                            return Math.Abs(oldLeftEdge - _timeAtLeftEdge) > Tolerance;
                        }
                    }
                }

                // Reached only when the edge did not move, so a moved window is checked again on
                // the next timestamp.
                _lastAcqTime = dataManagerTimeStamp;
            }

            return false;
        }

        /// <summary>
        /// alwaysUpdate false honours a pending cycle request and keeps loop bounds that are
        /// already set; true always builds a fresh default loop. A saved frame time is reused as
        /// the current time for records that are not live.
        /// </summary>
        private void ComputeDefaultCineLoop(bool alwaysUpdate)
        {
            if (_processManager.Record == null)
            {
                Logger.WriteLineError("ComputeDefaultCineLoop: Record is null");
                return;
            }

            bool computeDefaultLoop = true;
            if (!alwaysUpdate)
            {
                if (_reqCineCycle.Start != -1)
                {
                    SetCineCycle(true, _reqCineCycle);
                    _reqCineCycle = new TimeInterval(-1, 0);
                }

                if (Math.Abs(this.CineInfo.CineStartTime.New - InvalidTime) > Tolerance &&
                    Math.Abs(this.CineInfo.CineEndTime.New - InvalidTime) > Tolerance)
                    computeDefaultLoop = false;
            }
            TimeInterval interval = GetTimeInterval();
            var cineStartTime = interval.Start.Time;
            var cineEndTime = interval.End.Time;

            _allowAcqTimeChange = true;

            object time;
            bool res = ReadSavedVar(ParamCategoryEnum.OtherRealtime, RecordParams.BackupCurrentFrameTime, RecordParams.BackupCurrentFrameTimeTmp, out time);
            if (res && !_processManager.IsLiveRecord())
            {
                _currentTime = (double)time;
            }


            // The whole default computation is committed in one DoTransaction; if the caller had a
            // transaction open, a new one is started afterwards so the caller's batch mode
            // continues.
            var transaction = _transaction;
            if (!transaction)
                StartTranscation();

            if (computeDefaultLoop)
            {
                // The last recorded cine loop is preferred; without loops, the last
                // "Cinelooptimespane" seconds (default 1.0) are used, not before 0 and not before
                // the end of the last intermittent interval. Example: data 0 to 10 gives 9 to 10;
                // a last intermittent interval ending at 9.4 gives 9.4 to 10.
                var cycles = GetCineLoops();
                if (cycles >= 1)
                {
                    SetCineCycle(true, cycles - 1);
                }
                else
                {
                    double cinelooptimespane = Alsaren.Infrastructure.ResourceManager.GetRuntimeResource<double>("Cinelooptimespane", 1.0d);
                    cineStartTime = Math.Max(cineStartTime, cineEndTime - cinelooptimespane);
                    if (cineStartTime < 0) cineStartTime = 0;

                    var record = _processManager.Record;
                    var intervals = record.GetParameter<TimeInterval[]>(ParamCategoryEnum.Intermittently, RecordParams.IntermittentIntervalList, new TimeInterval[0]);
                    var intervalParam = intervals.LastOrDefault();
                    if (intervalParam != TimeInterval.EmptyTimeInterval && cineStartTime < intervalParam.End)
                    {
                        cineStartTime = intervalParam.End;
                    }

                    this.CineInfo.CineStartTime.New = cineStartTime;
                    this.CineInfo.CineEndTime.New = cineEndTime;
                    this.CineInfo.CineStartTime.Update();
                    this.CineInfo.CineEndTime.Update();
                    _cineCycleCache = -1;
                    _cineChanged = true;
                }

                // A restored current time inside the loop is kept; otherwise playback starts at
                // the loop end.
                if (!res || _currentTime < this.CineInfo.CineStartTime.New || _currentTime > this.CineInfo.CineEndTime.New)
                    SetCurrentTime(this.CineInfo.CineEndTime.New);

                SaveState(_displayInterval);
            }
            DoTransaction();

            if (transaction)
                StartTranscation();

            OnCineLoopComputed();
        }

        /// <summary>
        /// Copies the sweep into the field used for all window arithmetic, inside the process
        /// manager's stopper scope.
        /// </summary>
        public void UpdateHorizontalSweep()
        {
            using (_processManager.CreateStopper())
            {
                _horizontalSweep = (double)this.CineInfo.SweepSpeed;
            }
        }

        /// <summary>
        /// Commits staged cine values: sweep first, then, under SyncRoot, the current time and loop
        /// bounds are clamped to the data, and CineChanged lists each property whose Dirty flag was
        /// set before CineInfo.Update.
        /// </summary>
        private void UpdateCine()
        {
            List<CineProperty> changedCineProperties = new List<CineProperty>();
            if (this.CineInfo.SweepSpeed.Dirty)
            {
                this.CineInfo.SweepSpeed.Update();
                UpdateHorizontalSweep();
                changedCineProperties.Add(CineProperty.SweepSpeed);
            }

            if (_runMode == RunModeEnum.Live)
            {
                this.CineInfo.Update();
            }

            lock (SyncRoot)
            {
                TimeInterval interval = GetTimeInterval();

                if (_currentTime < interval.Start)
                    SetCurrentTime(interval.Start);
                if (_currentTime > interval.End)
                    SetCurrentTime(interval.End);

                double cineStartTime = this.CineInfo.CineStartTime.New;
                double cineEndTime = this.CineInfo.CineEndTime.New;

                // Bounds outside the data are replaced as a pair by the whole interval. Example:
                // data 0 to 10, requested 2 to 10.5 becomes 0 to 10; 10.0005 is still accepted
                // because of the 0.001 margin.
                if (cineStartTime < interval.Start || cineEndTime > (interval.End + 0.001)) //+0.001s for display
                {
                    cineStartTime = interval.Start;
                    cineEndTime = interval.End;
                }
                // A loop of 0.001 or less is given an end 0.0009 after its start, e.g. 3 to 3
                // becomes 3 to 3.0009.
                if (cineEndTime <= (cineStartTime + 0.001))
                {
                    cineEndTime = cineStartTime + 0.0009;
                }
                this.CineInfo.CineStartTime.New = cineStartTime;
                this.CineInfo.CineEndTime.New = cineEndTime;

                if ((this.CineInfo.CineStartTime.Dirty))
                {
                    changedCineProperties.Add(CineProperty.CineStartTime);
                    _cineChanged = true;
                }

                if ((this.CineInfo.CineEndTime.Dirty))
                {
                    changedCineProperties.Add(CineProperty.CineEndTime);
                    _cineChanged = true;
                }
                if (this.CineInfo.CineSpeed.Dirty)
                {
                    changedCineProperties.Add(CineProperty.Speed);
                }

                this.CineInfo.Update();
                OnCineChanged(changedCineProperties);
            }
        }

        public void ReadCineLoopsOnDemand(bool readOnDemand)
        {
            _readCineLoopsOnDemand = readOnDemand;
        }

        /// <summary>
        /// Requires a record. The record's full interval is clipped to the display interval; a
        /// reversed interval collapses to a zero-length one at the display start, not below zero.
        /// Example: record 2 to 30 and display 5 to 20 give 5 to 20.
        /// </summary>
        private TimeInterval GetTimeInterval()
        {
            var result = _processManager.Record.GetTimeInterval("");

            //cut off the time intervals according to _displayInterval
            if (result.End < result.Start)
            {
                result.Start = _displayInterval.Start;
                if (result.Start < TimeStamp.Zero)
                    result.Start = TimeStamp.Zero;
                result.End = result.Start;
            }
            if (result.Start < _displayInterval.Start)
                result.Start = _displayInterval.Start;
            if (result.End > _displayInterval.End)
                result.End = _displayInterval.End;

            return result;
        }

        /// <summary>
        /// Writes the committed loop bounds, speed, sweep and the given display interval to the
        /// record; the current time backup is stored only outside Live and removed in Live, so a
        /// restore does not reuse a live position.
        /// </summary>
        public void SaveState(TimeInterval displayInterval)
        {
            _processManager.Record.SetParameter(RecordParams.CineStartTime, this.CineInfo.CineStartTime.Current,
                TimeStamp.ErrorTime);
            _processManager.Record.SetParameter(RecordParams.CineEndTime, this.CineInfo.CineEndTime.Current,
                TimeStamp.ErrorTime);
            _processManager.Record.SetParameter(RecordParams.CineSpeed, this.CineInfo.CineSpeed.Current,
                TimeStamp.ErrorTime);
            _processManager.Record.SetParameter(RecordParams.HorizontalSweep, HorizontalSweep,
                TimeStamp.ErrorTime);

            if (_runMode == RunModeEnum.Live)
            {
                _processManager.Record.RemoveParameter(ParamCategoryEnum.OtherRealtime, RecordParams.BackupCurrentFrameTimeTmp);
            }
            else
            {
                _processManager.Record.SetParameter(ParamCategoryEnum.OtherRealtime, RecordParams.BackupCurrentFrameTimeTmp,
                    _currentTime, TimeStamp.ErrorTime);
            }
            _processManager.Record.SetParameter(RecordParams.DisplayIntervalSaved, displayInterval, TimeStamp.ErrorTime);
        }

        /// <summary>
        /// Order matters: process units restore first, then alignment and sweep, then the saved
        /// display interval for time-motion replays, and only for records not already marked
        /// restored the saved loop bounds, before UpdateCine commits.
        /// </summary>
        public void RestoreState()
        {
            _processManager.ProcessUnitController.RestoreState();

            object o;

            if (_processManager.Record.TryGetParameter(RecordParams.AlignTimeMotionLeft, out o))
                _alignTimeMotionLeft = (bool)o;

            if (!_transaction)
                this.CineInfo.Reset();

            var isRestored = _processManager.Record.GetParameter<bool>(RecordParams.IsRestored);
            if (_processManager.Record.TryGetParameter(RecordParams.HorizontalSweep, out o))
            {
                _horizontalSweep = (double)o;

                this.CineInfo.SweepSpeed.New = _horizontalSweep;
                if (isRestored && !_transaction)
                    this.CineInfo.SweepSpeed.Update();
            }
            if (!_processManager.IsLiveRecord())
            {
                if (_processManager.ProcessUnitController.GetParamTimeMotionDisplay(out o) && (bool)o)
                {
                    if (ReadSavedVar(ParamCategoryEnum.OtherRealtime, RecordParams.BackupScrollTimes, RecordParams.DisplayIntervalSaved, out o))
                    {
                        _displayInterval = (TimeInterval)o;
                    }
                }
            }

            if (isRestored)
                return;

            double cineStartTime = InvalidTime;
            double cineEndTime = InvalidTime;
            if (_processManager.Record.TryGetParameter(RecordParams.CineStartTime, out o))
                cineStartTime = (double)o;
            if (_processManager.Record.TryGetParameter(RecordParams.CineEndTime, out o))
                cineEndTime = (double)o;

            var interval = GetTimeInterval();
            // Saved bounds are accepted only if ordered and inside the data. Example: data 0 to
            // 10: saved 4 to 8 is used, saved 4 to 12 is ignored so the bounds stay as they were.
            if (cineEndTime > cineStartTime && cineStartTime >= interval.Start && cineEndTime <= interval.End)
            {
                this.CineInfo.CineStartTime.New = cineStartTime;
                this.CineInfo.CineEndTime.New = cineEndTime;
                SetCurrentTime(cineEndTime);
            }
            SetCurrentTime(interval.End);

            // On-demand loop reading is turned off around the commit and the previous setting is
            // put back afterwards.
            var readCineLoopOnDemand = _readCineLoopsOnDemand;
            _readCineLoopsOnDemand = false;
            if (!_transaction)
                UpdateCine();
            _readCineLoopsOnDemand = readCineLoopOnDemand;
        }


        /// <summary>
        /// Clears staged cine changes and opens a batch; setters then only stage values until
        /// DoTransaction.
        /// </summary>
        public void StartTranscation()
        {
            this.CineInfo.Reset();

            _transaction = true;
        }

        /// <summary>
        /// Closes the batch and commits the staged values, provided there is a record to clip them
        /// against.
        /// </summary>
        public void DoTransaction()
        {
            _transaction = false;
            if (_processManager.Record != null)
            {
                UpdateCine();
            }
        }

        private void SetFrame(int frameNo)
        {
            SetFrameNo(_processManager.Record, frameNo);
        }

        /// <summary>
        /// Ignored in Live. For multi-frame scan patterns, and high-volume scans whose project or
        /// scan type is N.V3D, N.STIC, N.RT3D or N.MCut, the frame number is also passed to every
        /// render cache's process unit as AcStart.
        /// </summary>
        private void SetFrameNo(DataModelBase dmObject, int frameNo)
        {
            if (_runMode == RunModeEnum.Live)
            {
                return;
            }

            if (_processManager.Record.Modes.Count > 0)
            {
                //MultiFrame Cine
                if (_processManager.Record.TryGetParameter(RecordParams.ScanPatternEncoding, out object patternObj))
                {
                    var rr = _processManager.Record.Modes[0].RenderRecord;
                    var isReplay = false;
                    var pattern = (ScanPatternEnum)patternObj;
                    if (pattern == ScanPatternEnum.MultiFrameRect || pattern == ScanPatternEnum.MultiFrameSector)
                    {
                        isReplay = true;
                    }
                    else if (pattern == ScanPatternEnum.HighVolume)
                    {
                        // HpvProjectType is checked first; ChoiceScanType is read only when it is
                        // absent.
                        if (rr.TryGetParameter(RecordParams.HpvProjectType, out var pType) ||
                            rr.TryGetParameter(RecordParams.ChoiceScanType, out pType))
                            isReplay = (
                            (string)pType == N.V3D ||
                            (string)pType == N.STIC ||
                            (string)pType == N.RT3D ||
                            (string)pType == N.MCut);
                    }

                    if (isReplay && rr.TotalRenderCaches() > 0)
                    {
                        for (int i = 0; i < rr.TotalRenderCaches(); ++i)
                        {
                            var renderCache = rr.GetRenderCache(i);
                            if (renderCache.ProcessUnit != null)
                            {
                                renderCache.ProcessUnit.SetParam(_processManager.Record, RecordParams.AcStart, frameNo);
                            }
                        }
                    }
                }
            }

            // For the record itself the lookup goes through the frame controller, and nothing
            // changes if none is available. A negative frame becomes 0, and when FrameNoList has
            // no entry the current time stays as it was.
            DataModelBase dmObj = dmObject;
            if (dmObj == _processManager.Record)
            {
                UpdateFrameController();
                if (_frameController == null)
                    return;
                dmObj = _frameController;
            }
            if (frameNo < 0)
            {
                frameNo = 0;
            }

            object timeO = frameNo;
            if (dmObj.TryGetParameter(RecordParams.FrameNoList, frameNo, out timeO))
            {
                double time = (double)timeO;
                SetCineCurrentTime(time);
            }
        }

        /// <summary>
        /// Sets or jumps to a run of numCycles recorded loops starting at cycleNo. A run past the
        /// last loop is shifted back: 5 loops, cycleNo 4, numCycles 2 gives cycleNo 3. The range
        /// runs from the first loop's start to the last loop's end.
        /// </summary>
        private void SetCineCycle(bool computeDefaultCineLoop, int cycleNo, int numCycles)
        {
            if (numCycles < 1)
            {
                return;
            }

            if (cycleNo < 0)
            {
                cycleNo = 0;
            }

            int cycles = GetCineLoops();
            if (cycles < numCycles)
            {
                //cineCycle =  -1 ? no cine loops available : error
                //but this message should't come
                return;
            }
            if (cycleNo + numCycles > cycles)
                cycleNo = cycles - numCycles;

            object o;
            if (!_processManager.Record.TryGetParameter(RecordParams.CineLoops, cycleNo, out o))
            {
                //no cine cycles
                return;
            }

            TimeInterval interval = (TimeInterval)o;

            TimeInterval newLimit = interval;

            if (numCycles > 1)
            {
                object obj = cycleNo + numCycles - 1;
                if (_processManager.Record.TryGetParameter(RecordParams.CineLoops, obj, out obj))
                {
                    interval = (TimeInterval)obj;
                    newLimit.End = interval.End;
                }
            }

            // Without computeDefaultCineLoop only the current time moves to the range end; with it
            // the range becomes the loop bounds, the cycle is cached and playback starts at the
            // range start.
            if (!computeDefaultCineLoop)
            {
                SetCineCurrentTime(newLimit.End);
            }
            else
            {
                if (!_transaction)
                    this.CineInfo.Reset();

                _cineCycleCache = cycleNo;
                this.CineInfo.CineStartTime.New = newLimit.Start;
                this.CineInfo.CineEndTime.New = newLimit.End;
                SetCineCurrentTime(newLimit.Start);

                if (!_transaction)
                    UpdateCine();
            }
        }

        private void SetCineCycle(bool computeDefaultCineLoop, int cycle)
        {
            if (_runMode == RunModeEnum.Live)
            {
                return;
            }

            var cycleNo = cycle;
            var numCycles = 1;
            SetCineCycle(computeDefaultCineLoop, cycleNo, numCycles);
        }

        /// <summary>
        /// The interval carries cycle numbers, not times: Start 2 and End 4 select three loops
        /// beginning at cycle 2.
        /// </summary>
        private void SetCineCycle(bool computeDefaultCineLoop, TimeInterval cycle)
        {
            if (_runMode == RunModeEnum.Live)
            {
                return;
            }

            var cycleNo = (int)(double)cycle.Start;
            var numCycles = (int)(double)cycle.End - (int)(double)cycle.Start + 1;
            SetCineCycle(computeDefaultCineLoop, cycleNo, numCycles);
        }

        /// <summary>
        /// The flag selects MaxNumberOfFrames instead of NumberOfFrames; 0 when no frame controller
        /// can be found.
        /// </summary>
        private int GetFrameCount(bool maxNoOfFrames)
        {
            var numberOfFrames = 0;
            UpdateFrameController();

            var mr = _frameController;
            if (mr != null)
            {
                numberOfFrames = mr.GetParameter<int>(maxNoOfFrames ? RecordParams.MaxNumberOfFrames : RecordParams.NumberOfFrames);
            }
            return numberOfFrames;
        }

        /// <summary>
        /// Asks the getter only when no controller is cached; ReleaseFrameController forces the
        /// next call to ask again.
        /// </summary>
        private void UpdateFrameController()
        {
            if (_frameController != null)
                return;

            this._frameControllerGetter.Update();
            _frameController = this._frameControllerGetter.FrameController;
        }

        /// <summary>
        /// In Live the newest frame index is reported; in replay the frame is looked up at the
        /// current time, read under SyncRoot. Without a controller the result is 0.
        /// </summary>
        private int GetFrame()
        {
            var result = 0;
            if (_runMode == RunModeEnum.Live)
            {
                int count = GetFrameCount(false);
                if (count > 0)
                {
                    result = count - 1;
                }
                return result;
            }

            UpdateFrameController();
            var mr = _frameController;
            if (mr != null)
            {
                double time;
                lock (SyncRoot)
                {
                    time = _currentTime;
                }
                mr.TryGetParameter(RecordParams.CurrentFrameNo, out result, new TimeStamp(time));
            }
            return result;
        }

        /// <summary>
        /// Number of recorded cine loops, 0 when the record has no such parameter.
        /// </summary>
        private int GetCineLoops()
        {
            object o = null;
            if (!_processManager.Record.TryGetParameter(RecordParams.NoOfCineLoops, null, out o))
            {
                o = 0;
            }
            return (int)o;
        }

        private int GetCineCycle()
        {
            //CineCycle remains 0 while the cached cycle is valid,this is only
            // optimaze for ReadCinesOnDemand
            if (_runMode != RunModeEnum.Live && _cineCycleCache >= 0)
            {
                return 0;
            }

            // The stored result is what makes later calls return 0 outside Live, until a
            // CineStartTime change or a record change sets the cache back to -1.
            _cineCycleCache = _processManager.Record.GetParameter<int>(RecordParams.CineCycleTimes,
                new TimeStamp(this.CineInfo.CineStartTime.New));
            return _cineCycleCache;
        }

        /// <summary>
        /// Reads a value under two keys. If the first key exists, it is returned and the result is
        /// true only when the second key also exists. Otherwise a value under the second key is
        /// copied into the first key, ReservedForBackup2 is written, and true is returned.
        /// </summary>
        private bool ReadSavedVar(ParamCategoryEnum category, RecordParams inputParam, RecordParams param, out object outputVal)
        {
            var record = _processManager.Record;
            if (record.TryGetStaticParameter(category, inputParam, out outputVal))
            {

                record.TryGetStaticParameter(category, param, out object param2);

                if (param2 != null)
                    return true;
                else
                    return false;
            }
            else if (record.TryGetStaticParameter(category, param, out outputVal))
            {
                record.SetParameter(category, inputParam, outputVal);
                record.SetParameter(category, RecordParams.ReservedForBackup2, inputParam); 
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            ReleaseFrameController();
        }

        private void OnCineChanged(IEnumerable<CineProperty> changedProperties)
        {
            CineChanged?.Invoke(this, new CineChangedEventArgs(changedProperties));
        }

        private void OnCineLoopComputed()
        {
            CineLoopComputed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// End time of cineloop.
        /// </summary>
        double ICineController.EndTime => GetTimeInterval().End;

        /// <summary>
        /// Maximum available time from the record's realtime parameters, defaulting to
        /// TimeStamp.LastTime.
        /// </summary>
        double ICineController.MaxTime => _processManager.Record.GetParameter<double>(RecordParams.MaxAvailableTime, TimeStamp.LastTime, ParamCategoryEnum.OtherRealtime);

        /// <summary>
        /// Time at which the cineloop starts.
        /// </summary>
        double ICineController.CineStartTime
        {
            get
            {
                return this.CineInfo.CineStartTime.New;
            }
            // Ignored without a record or in Live. No clamping here: UpdateCine clips the bound to
            // the data, and in a transaction that waits for DoTransaction. The cycle cache and any
            // pending cycle request are dropped because the loop no longer matches them.
            set
            {
                using (_processManager.CreateStopper())
                {
                    if (_processManager.Record == null)
                        return;

                    if (_runMode == RunModeEnum.Live)
                    {
                        return;
                    }

                    if (!_transaction)
                        this.CineInfo.Reset();

                    this.CineInfo.CineStartTime.New = value;

                    _cineCycleCache = -1;
                    _reqCineCycle = TimeInterval.EmptyTimeInterval;

                    if (!_transaction)
                        UpdateCine();
                }
            }
        }

        /// <summary>
        /// Time at which the cineloop ends.
        /// </summary>
        double ICineController.CineEndTime
        {
            get
            {
                return this.CineInfo.CineEndTime.New;
            }
            // Same rules as CineStartTime, except the cached cycle index is kept because the loop
            // still begins at the same place.
            set
            {
                using (_processManager.CreateStopper())
                {
                    if (_processManager.Record == null || _runMode == RunModeEnum.Live)
                        return;

                    if (!_transaction)
                        this.CineInfo.Reset();

                    this.CineInfo.CineEndTime.New = value;

                    _reqCineCycle = TimeInterval.EmptyTimeInterval;

                    if (!_transaction)
                    {
                        UpdateCine();
                    }
                }
            }
        }

        /// <summary>
        /// Frame at which the replay is stopped.
        /// </summary>
        int ICineController.CurrentFrame
        {
            get
            {
                return GetFrame();
            }
            // CurrentFrameChanging fires before the time moves; a redraw is requested unless the
            // manager is in Freeze and the time did not change.
            set
            {
                OnCurrentFrameChanging(value);

                bool currentTimeNearlyEqual;
                lock (SyncRoot)
                {
                    double oldAcqTime = _currentTime;
                    SetFrame(value);
                    // if oldAcqTime and new AcqTime in nearlyequal, currentTime may be the same in Freeze.
                    // processunit may do CurrentFrameChanged() still, because currentFrame and the new AcqTime may in nearly equal
                    // force repaint
                    currentTimeNearlyEqual = _runMode == RunModeEnum.Freeze && _currentTime.NearlyEqual(oldAcqTime);
                }

                if (!currentTimeNearlyEqual)
                {
                    _processManager.RequestRedraw(RenderTypeEnum.Both);
                }
            }
        }

        /// <summary>
        /// Frame no at which the cineloop starts.
        /// </summary>
        int ICineController.StartFrame
        {
            // Frame numbering starts at 0.
            get { return 0; }
        }

        /// <summary>
        /// Frame at which the cineloop ends.
        /// </summary>
        int ICineController.EndFrame
        {
            // In Live the maximum frame count is used; the result is the last frame index, never
            // below 0.
            get
            {
                var total = GetFrameCount(RunMode == RunModeEnum.Live);
                return Math.Max(0, total - 1);
            }
        }

        /// <summary>
        /// Position of a time within the data as a fraction, with intermittent pause lengths
        /// removed from both time and end; pauses ending before the start are ignored. Example:
        /// data 0 to 10, one pause 4 to 6, time 8: (8 - 2 - 0) / (10 - 2 - 0) = 0.75.
        /// </summary>
        private double GetPercent(ICineController cineController, double time)
        {
            var cineStartTime = cineController.StartTime;
            var cineEndTime = cineController.EndTime;

            var record = _processManager.Record;
            TimeInterval[] intervals = record.GetParameter<TimeInterval[]>(ParamCategoryEnum.Intermittently, RecordParams.IntermittentIntervalList, new TimeInterval[0]);
            double pausedBeforeTime = 0;
            double pausedBeforeEnd = 0;
            foreach (var interval in intervals)
            {
                var endTime = interval.End.Time;
                if (endTime < cineStartTime)
                {
                    continue;
                }

                var startTime = interval.Start.Time;
                var length = endTime - startTime;
                if (time > endTime)
                    pausedBeforeTime += length;
                if (cineEndTime > endTime)
                    pausedBeforeEnd += length;
            }

            return (time - pausedBeforeTime - cineStartTime) / (cineEndTime - pausedBeforeEnd - cineStartTime);
        }

        /// <summary>
        /// Frame at which the cineloop starts.
        /// </summary>
        int ICineController.CineStartFrame
        {
            // The loop start is placed on the frame scale by its fraction. Example: 101 frames and
            // fraction 0.75 give frame 75; the result is at least 0.
            get
            {
                var frames = GetFrameCount(false);
                var controller = (ICineController)this;
                var percent = GetPercent(controller, controller.CineStartTime);
                var value = percent * (frames - 1);
                return Math.Max(0, (int)Math.Round(value, MidpointRounding.AwayFromZero));
            }
            // The frame is turned into a time via the controller's FrameNoList and applied through
            // CineStartTime, so that setter's Live and transaction rules apply; an unknown frame
            // changes nothing.
            set
            {
                using (_processManager.CreateStopper())
                {
                    UpdateFrameController();
                    if (_frameController != null)
                    {
                        object o = value;
                        if (_frameController.TryGetParameter(RecordParams.FrameNoList, o, out o))
                        {
                            var controller = (ICineController)this;
                            controller.CineStartTime = (double)o;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Frame at which the cineloop ends.
        /// </summary>
        int ICineController.CineEndFrame
        {
            // Same mapping as CineStartFrame, capped at EndFrame so rounding cannot point past the
            // last frame.
            get
            {
                var frames = GetFrameCount(false);
                var controller = (ICineController)this;
                var percent = GetPercent(controller, controller.CineEndTime);
                var value = percent * (frames - 1);
                if (value < 0) value = 0;
                return Math.Min(controller.EndFrame, (int)Math.Round(value, MidpointRounding.AwayFromZero));
            }
            set
            {
                using (_processManager.CreateStopper())
                {
                    UpdateFrameController();
                    if (_frameController != null)
                    {
                        object o = value;
                        if (_frameController.TryGetParameter(RecordParams.FrameNoList, o, out o))
                        {
                            var controller = (ICineController)this;
                            controller.CineEndTime = (double)o;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Speed at which the cineloop will be replayed.
        /// </summary>
        double ICineController.CineSpeed
        {
            get { return this.CineInfo.CineSpeed.New; }
            // Ignored without a record or in Live. Out-of-range speeds are clamped: with bounds
            // 0.1 and 10, 25 becomes 10 and 0.01 becomes 0.1.
            set
            {
                using (_processManager.CreateStopper())
                {
                    var record = _processManager.Record;
                    if ((record == null) || (_runMode == RunModeEnum.Live))
                        return;

                    var speed = value;
                    if (speed < _minCineSpeed || speed > _maxCineSpeed) // speed in the bounds
                    {
                        if (speed < _minCineSpeed)
                            speed = _minCineSpeed;
                        if (speed > _maxCineSpeed)
                            speed = _maxCineSpeed;
                    }

                    if (!_transaction)
                        this.CineInfo.Reset();

                    this.CineInfo.CineSpeed.New = speed;
                    if (!_transaction)
                        UpdateCine();
                }
            }
        }

        /// <summary>
        /// Number of cineloops.
        /// </summary>
        int ICineController.CineLoops
        {
            get { return GetCineLoops(); }
        }

        /// <summary>
        /// Number of the current cineloop.
        /// </summary>
        int ICineController.CineCycle
        {
            get { return GetCineCycle(); }
            // SetCineCycle(false) only moves the current time to the end of that loop; the loop
            // bounds stay as they are.
            set
            {
                using (_processManager.CreateStopper())
                {
                    SetCineCycle(false, value);
                }
            }
        }

        /// <summary>
        /// Number of frames
        /// </summary>
        int ICineController.FrameCount
        {
            get { return GetFrameCount(false); }

        }

        TimeInterval ICineController.TimeMotionInterval
        {
            // The visible time-motion range, from the left edge to the left edge plus the sweep.
            get { return new TimeInterval(TimeAtLeftEdge, TimeAtRightEdge); }
        }

        void ICineController.Play()
        {
            if (_processManager.Record is LiveRecord)
            {
                //在重放信号中进行轨迹采集时,点击播放,直接进入Live
                RunMode = RunModeEnum.Live;
            }
            else
            {
                // Starting Cineloop from Freeze rebases the playback clock on the current time in
                // SetRunMode.
                RunMode = RunModeEnum.Cineloop;
            }
        }

        void ICineController.Replay()
        {
            RunMode = RunModeEnum.Cineloop;
        }

        void ICineController.Pause()
        {
            RunMode = RunModeEnum.Freeze;
        }

        /// <summary>
        /// Adds the delta and clamps to the clipped data interval. With isHorSweep the lower bound
        /// is raised by the window width, not past the end. Example: data 0 to 30, sweep 5, current
        /// 3, delta -2: result 5.
        /// </summary>
        void ICineController.AdjustCurrentTime(double deltaTime, bool isHorSweep)
        {
            var timeInterval = GetTimeInterval();
            double end = timeInterval.End.Time;
            double start = timeInterval.Start.Time;

            double currentTime = _currentTime;

            if (isHorSweep)
            {
                TimeInterval tInterval = ((ICineController)this).TimeMotionInterval;
                var interval = tInterval.Length();
                start = Math.Min(start + interval, end);
            }

            double result = currentTime + deltaTime;

            result = Math.Max(Math.Min(result, end), start);

            ((ICineController)this).CurrentTime = result;
        }

        #region cine controller interfaces

        /// <summary>
        /// Event trigger for the CurrentFrameChanging event.
        /// </summary>
        public event EventHandler<NotifyEventArgs<int>> CurrentFrameChanging;
        protected virtual void OnCurrentFrameChanging(int newCurrent)
        {
            this.CurrentFrameChanging?.Invoke(this, new NotifyEventArgs<int>(newCurrent));
        }

        /// <summary>
        /// The setter clamps through SetCineCurrentTime and redraws unless Freeze leaves the time
        /// unchanged.
        /// </summary>
        double ICineController.CurrentTime
        {
            get { return CurrentTime; }
            set
            {
                bool currentTimeNearlyEqual;
                lock (SyncRoot)
                {
                    double oldAcqTime = _currentTime;
                    SetCineCurrentTime(value);
                    // if oldAcqTime and new AcqTime in nearlyequal, currentTime may be the same in Freeze.
                    // processunit may do CurrentFrameChanged() still, because currentFrame and the new AcqTime may in nearly equal
                    // force repaint
                    currentTimeNearlyEqual = _runMode == RunModeEnum.Freeze && _currentTime.NearlyEqual(oldAcqTime);
                }

                if (!currentTimeNearlyEqual)
                {
                    _processManager.RequestRedraw(RenderTypeEnum.Both);
                }
            }
        }

        double ICineController.StartTime
        {
            get { return GetTimeInterval().Start; }
        }

        /// <summary>
        /// Periodic tick run entirely under SyncRoot. Live follows the newest data via LatestTime;
        /// Cineloop advances along the loop; Cineloop and Freeze then recompute the scroll window
        /// and, when it moved, send the left edge and an absolute flag to the process units.
        /// </summary>
        public void Roll(double cineIntervals)
        {
            lock (SyncRoot)
            {
                var record = _processManager.Record;
                if (record == null)
                    return;


                if (_runMode == RunModeEnum.Live)
                {
                    SetCurrentTime(LatestTime);
                }
                else if (_runMode == RunModeEnum.Cineloop && (double)this.CineInfo.CineEndTime > (double)this.CineInfo.CineStartTime)
                {
                    // The argument plus the gap jump offset is mapped into the loop.
                    var time = GetCineTime(cineIntervals + _cineJumpDelta);
                    
                    //reach edge,raise end of loop
                    if (time < _currentTime)
                    {
                        // A loop time earlier than the current time means the loop wrapped;
                        // ReachCineEnd handlers run while SyncRoot is held.
                        OnReachCineEnd();
                    }
                    SetCurrentTime(time);
                }

                var scrollType = TmScrollType.TmScrollNo;

                if (_runMode == RunModeEnum.Cineloop || _runMode == RunModeEnum.Freeze)
                {
                    // The CurrentTime property is used, so flow special replay scrolls by the flow
                    // frame time.
                    var xTime = CurrentTime;
                    var xInterval = TimeInterval.Error;
                    if (_processManager.TimeMotionDisplay)
                    {
                        // With the Ecg resource on and trace records present, Ecg data widens the
                        // time-motion interval used for scrolling.
                        if (EcgWorksOnTissueUpdating && record.TraceRecords.Count != 0)
                        {
                            xInterval = record.GetTimeInterval(new[]{ "TimeMotion", "Ecg"});
                        }
                        else
                        {
                            xInterval = record.GetTimeInterval("TimeMotion");
                        }
                    }

                    //The time interval of the data where the trace height isn't zero, is empty.
                    if (xInterval.IsEmpty())
                        xInterval = record.GetTimeInterval("");

                    var acqStart = xInterval.Start;
                    var acqEnd = xInterval.End;
                    scrollType = ComputeReplayDisplayRange(xTime, acqStart, acqEnd);
                }

                if (scrollType != TmScrollType.TmScrollNo)
                {
                    var list = new object[2] { TimeAtLeftEdge, scrollType == TmScrollType.TmScrollAbsolute };
                    var puList = _processManager.ProcessUnitController.GetProcessUnitList();
                    // The left edge is sent with a flag telling the units whether the window was
                    // recomputed absolutely or only shifted.
                    puList.SetConnectionParameter(ProcessorCmdEnum.SetTime, list, true, false);
                }
            }
        }

        /// <summary>
        /// 请求运行时间
        /// </summary>
        /// <returns></returns>
        public double GetRunningTime()
        {
            // Reads the same clock the constructor and UpdateBaseTime use to set CineBaseTime.
            return _clock.GetTime();
        }

        protected virtual void OnReachCineEnd()
        {
            ReachCineEnd?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        /// <summary>
        /// Flow visibility is not required here, only the flow refresh mode, a replay mode and
        /// stored flow frames.
        /// </summary>
        public bool IsFlowSpecialReplay()
        {
            return this._specialCine != null && this._specialCine.IsFlowReplay(true);
        }
        /// <summary>
        /// Flow-specific time and frame lookups, built only in FlowRefreshMode 1; it reads the
        /// outer manager's private run mode, record and current time.
        /// </summary>
        private sealed class SpecialCineController
        {
            private readonly CineManager _cineManager;
            private readonly int _flowRefreshMode;
            private readonly string[] _dopplerNames;

            public SpecialCineController(CineManager cineManager)
            {
                this._cineManager = cineManager;
                _flowRefreshMode = Alsaren.Infrastructure.ResourceManager.GetValue<int>("FactoryDebug", "FlowRefreshMode", 0);
                _dopplerNames = new[] { N.PWD, N.TVD, N.CWD };

            }

            /// <summary>
            /// True only in FlowRefreshMode 1, outside Live, with a Flow2D mode that has raw input,
            /// is not N.SWEI, has at least one frame and, unless ignored, is visible.
            /// </summary>
            public bool IsFlowReplay(bool ignoreFlowVisible = false)
            {
                if (this._flowRefreshMode != 1)
                {
                    return false;
                }

                if (_cineManager._runMode == RunModeEnum.Live)
                    return false;

                if (_cineManager._processManager.Record == null)
                {
                    return false;
                }

                var flowMode = _cineManager._processManager.Record.Modes.FirstOrDefault(x => x.Kind() == ModeType.Flow2D);
                if (flowMode?.RawInput == null || flowMode.Kind().Description == N.SWEI)
                {
                    return false;
                }

                var visible = false;
                _cineManager._processManager.ProcessUnitController.GetParamVisible(flowMode, ref visible);

                if (!visible &&  !ignoreFlowVisible)
                {
                    return false;
                }

                var count = flowMode.RawInput.GetTotalFramesCount();
                return count > 0;
            }

            /// <summary>
            /// Snaps the current time to the frame time of the flow frame RawInput returns for it;
            /// fewer than two frames, a time outside the flow range or no frame all fall back to
            /// the raw current time. With no flow input the result is TimeStamp.Zero.
            /// </summary>
            public double GetFlowFrameTime()
            {
                var flowMode = _cineManager._processManager.Record?.Modes.FirstOrDefault(x => x.Kind() == ModeType.Flow2D);
                if (flowMode?.RawInput == null)
                {
                    return TimeStamp.Zero.Time;
                }

                var time = this._cineManager._currentTime;
                var count = flowMode.RawInput.GetTotalFramesCount();
                if (count < 2)
                {
                    return time;
                }

                var flowFirstTime = flowMode.FirstTime;
                var flowLastTime = flowMode.LastTime;
                if (time < flowFirstTime || time > flowLastTime)
                {
                    return time;
                }

                var flowFrame = flowMode.RawInput.GetFrame(new TimeStamp(time), true);
                if (flowFrame != null)
                {
                    WriteLog(flowFrame.FrameTime,time);
                    return flowFrame.FrameTime;
                }

                return time;
            }

            /// <summary>
            /// Index of the flow frame found for the time within the frame buffer; -1 when there is
            /// no flow input, no frames, the time is outside the flow range or no frame is found.
            /// </summary>
            public int GetFlowFrame(double time)
            {
                var flowMode = _cineManager._processManager.Record.Modes.FirstOrDefault(x => x.Kind() == ModeType.Flow2D);
                if (flowMode?.RawInput == null)
                {
                    return -1;
                }

                var count = flowMode.RawInput.GetTotalFramesCount();
                if (count ==0)
                {
                    return -1;
                }

                var flowFirstTime = flowMode.FirstTime;
                var flowLastTime = flowMode.LastTime;
                if (time < flowFirstTime || time > flowLastTime)
                {
                    return -1;
                }

                var frameBuffer = flowMode.RawInput.GetFrameBuffer();
                var flowFrame = frameBuffer.GetFrame(new TimeStamp(time), true);
                if (flowFrame == null)
                {
                    return -1;
                }

                return frameBuffer.Frames.IndexOf(flowFrame);
            }

            /// <summary>
            /// Returns the first Doppler mode matching the names in order N.PWD, N.TVD, N.CWD, or
            /// null.
            /// </summary>
            private ModeRecord GetDoppler()
            {
                foreach (var dopperName in this._dopplerNames)
                {
                    var doppler = this._cineManager._processManager.Record?.Modes.FirstOrDefault(x => x.Kind() == ModeType.Doppler && x.Kind().Description == dopperName);
                    if (doppler != null)
                    {
                        return doppler;
                    }
                }

                return null;
            }

            /// <summary>
            /// Logs a warning when the flow frame time differs from the current time by more than
            /// 1.
            /// </summary>
            private void WriteLog(double flowTime, double currentTime)
            {
                var delta = flowTime - currentTime;
                if (Math.Abs(delta) > 1)
                {
                    Logger.WriteLineWarning(
                        $"[SpecialCineController] the delta time between flow and current is not expected,flowtime:<{flowTime:f5}>,currentTime:<{currentTime:f5}>");
                }
            }
        }

        /// <summary>
        /// Uses the base class's controller selection unchanged.
        /// </summary>
        private sealed class TissueFrameControllerGetter : FrameControllerGetterBase
        {
            public TissueFrameControllerGetter(CineManager cineManager, MasterProcessManager masterProcessManager) : base(cineManager, masterProcessManager)
            {
            }
        }

        /// <summary>
        /// Prefers the Flow2D mode as frame controller during flow special replay and keeps the
        /// current time consistent when the controller switches between flow and none.
        /// </summary>
        private sealed class FlowFrameControllerGetter : FrameControllerGetterBase
        {
            private readonly int _flowRefreshMode;
            private readonly SpecialCineController _specialCine;

            public FlowFrameControllerGetter(CineManager cineManager, MasterProcessManager masterProcessManager, SpecialCineController specialCine)
                : base(cineManager, masterProcessManager)
            {
                this._flowRefreshMode = Alsaren.Infrastructure.ResourceManager.GetValue<int>("FactoryDebug", "FlowRefreshMode", 0);
                this._specialCine = specialCine;
            }

            /// <summary>
            /// The Flow2D mode is chosen only if the base class's availability check accepts it;
            /// otherwise the base selection applies.
            /// </summary>
            protected override ModeRecord GetFrameController()
            {
                if (this.IsFlowSpecialReplay())
                {
                    var flowMode = this.ProcessManager.Record?.Modes.FirstOrDefault(x => x.Kind() == ModeType.Flow2D);
                    if (flowMode != null && CheckAvailable(flowMode, true))
                    {
                        return flowMode;
                    }
                }

                return base.GetFrameController();
            }

            /// <summary>
            /// Lighter than the outer IsFlowSpecialReplay: only the refresh mode and run mode are
            /// checked, not the record or flow data.
            /// </summary>
            private bool IsFlowSpecialReplay()
            {
                if (this._flowRefreshMode != 1)
                {
                    return false;
                }

                if (this.CineManager.RunMode == RunModeEnum.Live)
                    return false;

                return true;
            }

            /// <summary>
            /// When flow stops being the controller, the current time snaps to the flow frame time;
            /// when flow becomes the controller, the current frame is set to the matching flow
            /// frame. In Cineloop, Pause and Replay surround the move so SetRunMode rebases the
            /// playback clock on the new time.
            /// </summary>
            protected override void OnFrameControllerChanged(ModeRecord oldController, ModeRecord newController)
            {
                if (!this.IsFlowSpecialReplay())
                {
                    return;
                }

                var replay = this.CineManager.RunMode == RunModeEnum.Cineloop;
                if (oldController?.Kind() == ModeType.Flow2D && newController == null)
                {
                    if (replay)
                    {
                        ((ICineController)this.CineManager).Pause();
                    }

                    this.CineManager._currentTime = this._specialCine.GetFlowFrameTime();

                    if (replay)
                    {
                        ((ICineController)this.CineManager).Replay();
                    }
                }

                if (oldController == null && newController?.Kind() == ModeType.Flow2D)
                {
                    var flowFrame = this._specialCine.GetFlowFrame(this.CineManager._currentTime);
                    // No matching flow frame leaves the time and run mode as they are.
                    if (flowFrame == -1)
                        return;

                    if (replay)
                    {
                        ((ICineController)this.CineManager).Pause();
                    }
                    ((ICineController)this.CineManager).CurrentFrame = flowFrame;
                    if (replay)
                    {
                        ((ICineController)this.CineManager).Replay();
                    }
                }
            }
        }
    }
}
