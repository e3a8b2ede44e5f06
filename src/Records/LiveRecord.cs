/*
 * Drives a record's live scan from parameter transactions. DoTransaction reads start, stop, freeze
 * and time-motion entries from acquisition transactions and applies the base transaction at a
 * resolved time. On start it runs LiveSetup and then Live; on stop it runs Stop. LiveSetup
 * consumes the _needsFlush flag, makes this record's LiveQueueProcess the transfer manager's
 * current one and prepares every mode. Live starts the queue and modes and tells clients how many
 * frame setups to expect. RunState and the scan events mark each phase, and freeze changes are
 * queued in _liveStateMsg and broadcast to clients and broadcastors.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Acq;

using Alsaren.DataManager.Base;
using Alsaren.DataManager.FrameProcess;
using System.Diagnostics;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure.Times;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Processing;
using Alsaren.Enums;

namespace Alsaren.DataManager.Records
{
    /// <summary>
    /// This generic item simulates a live scanned record where data is
    /// received over a live connection (<code>CineProcess</code>).
    /// </summary>
    public class LiveRecord : Record
    {
        public event EventHandler PreScanStarting;
        /// <summary>
        /// Copies the delegate into a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null invocation. Every raiser in
        /// this class uses the same pattern.
        /// </summary>
        protected virtual void OnPreScanStarting()
        {
            var eh = PreScanStarting;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised from Live with the live queue's current time, read after the queue has gone live.
        /// </summary>
        public event EventHandler<TimelineEventArgs> ScanStarting;
        public event EventHandler ScanStarted;
        protected virtual void OnScanStarting(TimeStamp time)
        {
            var eh = ScanStarting;
            if (eh != null)
                eh(this, new TimelineEventArgs(time));
        }
        protected virtual void OnScanStarted()
        {
            var eh = ScanStarted;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }

        public event EventHandler ScanStopping;
        public event EventHandler ScanStopped;
        protected virtual void OnScanStopping()
        {
            var eh = ScanStopping;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }
        protected virtual void OnScanStopped()
        {
            var eh = ScanStopped;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }

        public event EventHandler Disposed;
        protected virtual void OnDisposed()
        {
            var eh = Disposed;
            if (eh != null)
                eh(this, EventArgs.Empty);
        }

        /// <summary>
        /// Static, so the acquisition counter can be reset without a record instance. It delegates
        /// to the AcqAdapter singleton.
        /// </summary>
        public static void ResetSystemCounter()
        {
            AcqAdapter.Instance.ResetSystemCounter();
        }

        public RecordRunState RunState
        {
            get
            {
                return _runState;
            }
            // Private, so only this class moves the record between phases. A change is logged with
            // both names and numeric values, and assigning the current value logs nothing.
            private set
            {
                if (_runState != value)
                {
                    Logger.WriteLineInfo(
                        "Record run state changed. {0}<{1}> to {2}<{3}>",
                        _runState, (int)_runState, value, (int)value);
                    _runState = value;
                }
            }
        }

        public static readonly int Id = 1000;

        private LiveQueueProcess _liveQueueProcess;
        private bool _needsFlush;
        private LiveState _liveState;
        private RecordRunState _runState;
        /// <summary>
        /// Pending freeze-transition update ids written by SetLiveState and terminated by None.
        /// SetLiveState writes at most two ids plus the terminator, so four slots are enough.
        /// </summary>
        private UpdateIdEnum[] _liveStateMsg = new UpdateIdEnum[4];
        private static bool DebugDoTransaction = false;
        /// <summary>
        /// Reread from the DataManagement resources each time a TM freeze is lifted in
        /// DoTransaction, so the initial value only lasts until the first such transaction.
        /// </summary>
        private static bool FlushWhenTimeMotionUpdating = true;
        private static bool DumpRecordInfo = false;
        /// <summary>
        /// Moment of the last RenderIsReady report. OnPreUpdate divides one by the time elapsed
        /// since then to get the render rate.
        /// </summary>
        private static CpuClock _startTime = CpuClock.Now;

        /// <summary>
        /// Creates a new <code>Record</code> using the default constructor.
        /// The object is added to <code>TransferManager</code> for Data Transaction.
        /// </summary>
        public LiveRecord()
        {
            // Registers with TransferManager before taking its LiveQueueProcess, so the record is
            // known to the manager from construction on.
            _sharedMemory = SharedMemoryFactory.Shared;
            TransferManager.Instance.InsertRecord(this);
            _liveQueueProcess = TransferManager.Instance.LiveQueueProcesss;

            // Starts with a pending flush, so the first LiveSetup always refreshes parameters and
            // render state.
            _needsFlush = true;
            _liveState = LiveState.Live;
            RunState = RecordRunState.Freeze;

            _liveStateMsg[0] = UpdateIdEnum.None;

            UseUpdateCache(true);

            int imagingModeType = 20030;
            SetDirectValue(RecordParams.CurrentModeType, imagingModeType);

            // Falls back to "NotDefined" when the BuildNumber setting is absent, so the parameter
            // always holds a string.
            var buildNumber = ServiceManager.AppSettings("BuildNumber", "NotDefined");
            SetDirectValue(RecordParams.BuildNumber, buildNumber);
        }

        /// <summary>
        /// Factory method to create a new LiveRecord used to ensure
        /// proper construction of the environment.
        /// </summary>
        /// <returns></returns>
        public static LiveRecord Create()
        {
            // The explicit cast throws if the factory returns an object that is not a LiveRecord.
            return (LiveRecord) Factory.CreateScannerObject(ModeType.Record, true);
        }

        /// <summary>
        /// Sets a flag that there is new data within the record such that it will
        /// be refreshed when visible.
        /// </summary>
        internal void SetFlush()
        {
            _needsFlush = true;
        }

        internal override bool IsLiveRecord()
        {
            return true;
        }

        public LiveQueueProcess GetLiveQueueProcess()
        {
            return _liveQueueProcess;
        }

        public LiveState LiveState
        {
            get { return _liveState; }
        }

        /// <summary>
        /// TwoDandTMFreeze counts as both kinds of freeze, so each helper matches its own state or
        /// the combined one.
        /// </summary>
        internal static bool IsInTwoDFreeze(LiveState liveState)
        {
            return liveState == LiveState.TwoDFreeze ||
                liveState == LiveState.TwoDandTMFreeze;
        }

        internal static bool IsInTmFreeze(LiveState liveState)
        {
            return liveState == LiveState.TMFreeze ||
                liveState == LiveState.TwoDandTMFreeze;
        }

        protected override void OnDestroy()
        {
            // Runs the base teardown first, then notifies Disposed listeners, then releases the
            // registration made in the constructor.
            base.OnDestroy();
            OnDisposed();
            TransferManager.Instance.Release(this);
        }

        protected internal override void AddRenderRecord(RenderRecord renderRecord)
        {
            base.AddRenderRecord(renderRecord);
            // A new render record needs fresh state, so the next LiveSetup is forced to flush.
            SetFlush();
        }

        public void OnChangingProbeApp()
        {
            RunState = RecordRunState.ChangingProbeApp;
        }

        private void Live()
        {
            using (new Performance("Record {0} live", this))
            {
                OnPreScanStarting();
                RunState = RecordRunState.EnterLive;

                // The queue is started before its time is read, so ScanStarting carries the time
                // of the running queue.
                _liveQueueProcess.Live();
                var t = GetLiveQueueProcess().CurrentTime();
                OnScanStarting(t);
                FlushUpdate(UpdateIdEnum.ModesLiveRequired, BroadCastTypeEnum.NoBroadCast, null);

                int frame2DSetups = 0;
                int frameTMSetups = 0;
                int soundSetups = 0;
                bool trackTraceOne;
                TryGetParameter(ParamCategoryEnum.CardiacInput, RecordParams.TrackTraceOne, out trackTraceOne);
                bool hasTherapy = false;
                bool hasSwei = false;
                bool hasMcf = false;
                // Counts the setups clients must prepare. A 2D setup needs raw input of at least
                // two dimensions, no 2D freeze, no pause and a kind other than FlowMAM. Tissue
                // modes on the TopTissue stream or with ATI description are left out of the count.
                foreach (LiveModeRecord mode in Modes)
                {
                    mode.Live();
                    ProcessingCache rawInput = mode.RawInput;
                    if (rawInput != null
                        && !IsInTwoDFreeze(LiveState)
                        && rawInput.Dimensions() >= 2
                        && !mode.ScanPaused&&mode.Kind() != ModeType.FlowMAM)
                    {
                        //有两个单元都是叫RawData ，深拷贝会特别耗时  top tissue 的 streamId=11， top tissue 也是显示彩色，当RF开启就会内存崩溃
                        if(!(mode.Kind().IsTissue()&&(mode.StreamId==AcqStreamId.TopTissue|| mode.Kind().Description == N.ATI)))
                        {
                            // The Customize strategy counts one setup for the mode. Otherwise each
                            // distinct input id counts, so ids {3, 3, 5} add 2.
                            if(mode.GetParameter<OTVFStrategy>(RecordParams.OTVFStrategy, OTVFStrategy.Auto)== OTVFStrategy.Customize)
                            {
                                ++frame2DSetups;
                            }
                            else
                            {
                                //过滤重复算法
                                frame2DSetups += mode.GetTotalInputIds().Distinct().Count();
                            }
                        }

                        // Records whether therapy, SWEI or MPDI/MCFI flow modes are present. These
                        // flags later override the 2D count.
                        ModeType type = mode.Kind();
                        if(type == ModeType.Flow2D)
                        {
                            if (type.Description == N.TherapyI)
                            {
                                hasTherapy = true;
                            }
                            else if (type.Description == N.SWEI)
                            {
                                hasSwei = true;
                            }
                            else if (type.Description == N.Mpdi || type.Description == N.Mcfi)
                            {
                                hasMcf = true;
                            }
                            
                        }
                    }
                    // When TrackTraceOne is off, each non-audio, non-trace mode with raw input of
                    // at most one dimension, no TM freeze and no pause adds one time-motion setup.
                    if (!trackTraceOne &&
                        mode.Kind() !=ModeType.DopplerAudio &&
                        mode.Kind() != ModeType.Trace&&
                        mode.Kind() != ModeType.CardicSoundTrace&&
                        mode.Kind() != ModeType.PulseTrace)
                    {
                        if (rawInput != null
                        && !IsInTmFreeze(LiveState)
                        && rawInput.Dimensions() <= 1
                        && !mode.ScanPaused) ++frameTMSetups;
                    }
                    // Trace, cardiac-sound and pulse trace modes set soundSetups to 1 rather than
                    // adding to it, so two qualifying trace modes still give 1.
                    if ((mode.Kind() == ModeType.Trace ||
                         mode.Kind() ==  ModeType.CardicSoundTrace)
                        || mode.Kind() == ModeType.PulseTrace)
                    {
                        if (rawInput != null
                        && !IsInTmFreeze(LiveState)
                        && rawInput.Dimensions() <= 1
                        && !mode.ScanPaused) soundSetups = 1;
                    }
                }

                using (new Performance("First frame setup"))
                {
                    ProcessState = FrameProcessState.FrameSetupReady;
                    // With a therapy, SWEI or MPDI/MCFI flow mode present, the 2D count is forced
                    // to 1. For example, a counted total of 3 becomes 1.
                    if(hasTherapy||hasSwei || hasMcf)
                    {
                        frame2DSetups = 1;
                    }
                    // Clients receive the counts in the fixed order 2D, time-motion, sound.
                    UpdateClients(
                        UpdateIdEnum.FrameSetupRequired,
                        new int[] {
                            frame2DSetups,
                            frameTMSetups,
                            soundSetups },
                            null);
                }

                // Live is only reported after the frame-setup request has gone out, and
                // ScanStarted follows it.
                RunState = RecordRunState.Live;
                OnScanStarted();
            }
        }

        private void Stop()
        {
            using (new Performance("Record {0} stop", this))
            {
                // EnterFreeze is set and listeners are told before the queue and modes are
                // stopped.
                RunState = RecordRunState.EnterFreeze;
                OnScanStopping();

                // 这个if判断是为了防止走了停止扫查的分支，但是实况扫查并没有停止（如果不加这个判断，则会
                // 清除掉实况队列里的数据，导致实况扫查停止后，CFM显示蓝色的问题）的问题，当修改了提示语（如开CFM不冻结扫描，提示用户先停扫),
                if(_liveQueueProcess.LiveRecord == this)
                    _liveQueueProcess.Stop();
                
                using(new Performance("FlushUpdate.Stop"))
                {
                    // ModesLiveRemoved is flushed after the queue has stopped and before each
                    // mode's own Stop.
                    FlushUpdate(
                        UpdateIdEnum.ModesLiveRemoved,
                        BroadCastTypeEnum.NoBroadCast,
                        null);
                }

                foreach (LiveModeRecord mode in Modes)
                {
                    mode.Stop();
                }

                SetStartTime(false);
                RunState = RecordRunState.Freeze;
            }

            // Raised outside the performance scope, after RunState has reached Freeze.
            OnScanStopped();
        }

        private void LiveSetup()
        {
            using (new Performance("Record {0} PreLive", this))
            {
                // Begins from the pending flag and may only be raised further before the queue's
                // own LiveSetup decides.
                bool forceFlush = _needsFlush;
                RunState = RecordRunState.EnterLiveSetup;

                LiveQueueProcess currentProcess = TransferManager.Instance.CrrentProcess;
                // Going live on a different record's queue always forces a flush, and this
                // record's queue becomes the current one.
                if (currentProcess != _liveQueueProcess)
                {
                    if (!forceFlush)
                    {
                        forceFlush = true;
                    }
                    TransferManager.Instance.CrrentProcess = _liveQueueProcess;
                }

                bool clientSetupRequired = false;
                foreach (LiveModeRecord mode in Modes)
                {
                    // OR across all modes: a single mode needing client setup makes
                    // StartFrameSetup carry true.
                    clientSetupRequired |= mode.ClientSetupRequired();
                }

                using (new Performance("Frame processing setup Start"))
                {
                    UpdateClients(UpdateIdEnum.StartFrameSetup, clientSetupRequired, null);
                }

                if (forceFlush)
                {
                    // Waits for any pending senseless pre-store to finish before components are
                    // flushed for rendering.
                    ISenselessPreStoreManager senselessPreStoreManage = ServiceManager.Instance.GetService<ISenselessPreStoreManager>();
                    senselessPreStoreManage.WaitToFinishSenselessPreStore();
                    FlushUpdate(
                        UpdateIdEnum.FlushComponentsForRenderingOfframe,
                        BroadCastTypeEnum.NoBroadCast,
                        null);
                }

                // The queue may change the flush decision. Its result drives the memory flush,
                // each mode's LiveSetup and SetStartTime.
                forceFlush = _liveQueueProcess.LiveSetup(this, forceFlush);
                FlushAndModesLiveSetup(forceFlush);

                using (new Performance("Frame processing setup End"))
                {
                    UpdateClients(UpdateIdEnum.EndFrameSetup, null, null);
                }

                if (forceFlush)
                    SetStartTime(true);

                // The pending flush is cleared only after setup completes. BeginUpdateRenders is
                // sent once the phase is FinishedLiveSetup.
                _needsFlush = false;
                RunState = RecordRunState.FinishedLiveSetup;
                UpdateClients(UpdateIdEnum.BeginUpdateRenders, null, null);
                Logger.WriteLineInfoIf(DebugDoTransaction, "LiveSetup finished.");
            }
        }

        private void FlushMemory(bool flushObjects)
        {
            using (new Performance("Record {0} flush memory. {1}", this, flushObjects))
            {
                bool doFlushRecord = true;

                if (doFlushRecord)
                {
                   
                    // Clears cached values on the record: parameters, the profile, the Doppler
                    // TAMax/TAMean/VMax/VMean values and the transaction time. Every render
                    // record's transaction time is also reset to zero.
                    FlushParameters();

                    BuiltInParams[RecordParams.Profile].Free();
                    RemoveParameter(ParamCategoryEnum.Doppler, RecordParams.TAMax);
                    RemoveParameter(ParamCategoryEnum.Doppler, RecordParams.TAMean);
                    RemoveParameter(ParamCategoryEnum.Doppler, RecordParams.VMax);
                    RemoveParameter(ParamCategoryEnum.Doppler, RecordParams.VMean);
                    TransactionTime = TimeStamp.Zero;

                    foreach (var r in GetAllRenderRecords())
                    {
                        r.TransactionTime = TimeStamp.Zero;
                    }
                }
                if (doFlushRecord)
                {
                    foreach (var trace in TraceRecords)
                    {
                        trace.FlushParameters();
                    }
                    // The ECG trace keeps its other parameters flushed above, but its heart rate
                    // is removed explicitly. A missing ECG trace is skipped.
                    var t = GetTrace("ECG");
                    if (t != null)
                        t.RemoveParameter(ParamCategoryEnum.CardiacInput, RecordParams.HeartRate);
                }
                foreach (var r in GetAllRenderRecords())
                {
                    if (doFlushRecord)
                    {
                        r.FlushParameters();
                        // Each render record's caches are flushed by index, from 0 to
                        // TotalRenderCaches minus one.
                        for (short i = 0; i < r.TotalRenderCaches(); i++)
                            r.GetRenderCache(i).FlushParameters();
                    }
                }

                // Only callers passing true notify listeners with LiveFlushMemory. LiveSetup and
                // the idle flush in DoTransaction pass false.
                if (flushObjects)
                {
                    Raise(UpdateIdEnum.LiveFlushMemory, TimeStamp.LastTime);
                }
            }
        }

        private void FlushAndModesLiveSetup(bool flush)
        {
            using (new Performance("Record flush and modes PreLive"))
            {
                // Memory is flushed only when asked, but every mode receives LiveSetup with the
                // same flag either way.
                if (flush)
                    FlushMemory(false);
                foreach (LiveModeRecord mode in Modes)
                {
                    mode.LiveSetup(flush);
                }
            }
        }

        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType iType)
        {
            // With a queue, all times come from it and iType is not passed on.
            if (_liveQueueProcess != null)
                _liveQueueProcess.GetTime(ref first, ref last, ref current, flag);
            else
            {
                // Without a queue, a requested current time becomes zero. Only first and last are
                // taken from the base, and its current value goes to TimeStamp.Dummy.
                if ((flag & GetTimeFlag.Current) != 0)
                    current = TimeStamp.Zero;
                base.GetTime(ref first, ref last, ref TimeStamp.Dummy, flag & GetTimeFlag.FirstLast, iType);
            }
        }

        protected override TimeStamp PauseTime()
        {
            // Returns TimeStamp.LastTime when there is no queue.
            return (_liveQueueProcess != null ? _liveQueueProcess.PauseTime : TimeStamp.LastTime);
        }

        private void SetLiveState(LiveState state)
        {
            // Builds the transition messages. Leaving TwoDFreeze for TMFreeze gives StoppingScan,
            // TMFreeze, then None at index 2. An unchanged state writes None at index 0, which
            // clears the list.
            int n = 0;
            if (_liveState != state)
            {
                if (_liveState == LiveState.TwoDFreeze)
                    _liveStateMsg[n++] = UpdateIdEnum.StoppingScan;
                else if (state == LiveState.TwoDFreeze)
                    _liveStateMsg[n++] = UpdateIdEnum.FreezingScan;
                if (_liveState == LiveState.TMFreeze)
                    _liveStateMsg[n++] = UpdateIdEnum.TMUnFreeze;
                else if (state == LiveState.TMFreeze)
                    _liveStateMsg[n++] = UpdateIdEnum.TMFreeze;
                _liveState = state;
            }
            _liveStateMsg[n] = UpdateIdEnum.None;
        }

        private void GetLiveStateMessages(UpdateIdEnum[] liveStateMsg)
        {
            // Copies up to the shorter array's length and clears each source slot. It stops right
            // after copying the first None, so one read consumes the queued messages.
            for (int i = 0; i < liveStateMsg.Length && i < _liveStateMsg.Length; i++)
            {
                liveStateMsg[i] = _liveStateMsg[i];
                _liveStateMsg[i] = UpdateIdEnum.None;
                if (liveStateMsg[i] == UpdateIdEnum.None)
                    return;
            }
        }

        protected override bool DoTransaction(Transaction transaction, TimeStamp time)
        {
            bool done = true;
            bool needParamChangedMessage = false;
            bool start = false;
            bool stop = false;
            bool isTmFreeze = false;
            bool isTwoDFreeze = false;
            bool hasFreezeState = false;
            // Snapshot taken before the base transaction. The later check compares it with the
            // field to detect a flush requested while this transaction ran.
            bool needsFlush = _needsFlush;
            bool timeMotionSwitchRequired = false;
            bool timeMotionOn=false;    //democodes,实况时去修改TimeMotion的值

            if (transaction != null)
            {
                // Control entries are only looked for in acquisition transactions. Each recognised
                // entry is marked done and causes the state-change handling below.
                if (transaction.IsAcqTransaction())
                {
                    foreach (var item in transaction.Entries)
                    {
                        if (item.IsSetParameter())
                        {
                            bool handled = true;
                            // ImagingModeType means start and RunOffLine means stop. The freeze
                            // entries cast their value to bool, which throws if the value is not a
                            // bool.
                            if (item.Name == RecordParams.ImagingModeType)
                                start = true;
                            else if (item.Name == RecordParams.RunOffLine)
                                stop = true;
                            else if (item.Name == RecordParams.IsTwoDFreeze)
                            {
                                isTwoDFreeze = (bool)(item.Value);
                                hasFreezeState = true;
                            }
                            else if (item.Name == RecordParams.IsTmFreeze)
                            {
                                // It later selects TMFreeze and decides the TM flush.
                                isTmFreeze = (bool)(item.Value);
                                hasFreezeState = true;
                            }
                            else if(item.Name == RecordParams.TransferredWithRecord)
                            {
                            }
                            else if(item.Name == RecordParams.TimeMotionMode)
                            {
                                timeMotionOn = (bool)(item.Value);
                                timeMotionSwitchRequired = true;
                            }
                            else
                                handled = false;
                            if (handled)
                                item.SetDone();
                            if (handled)
                                needParamChangedMessage = true;
                        }
                    }
                }
                bool isLiveNow = (_liveQueueProcess != null && _liveQueueProcess.State == LiveQueueProcessState.Live);
                // A LastTime stamp is replaced by CurrentTime while the queue is live, and by
                // TransactionTime otherwise.
                if (time.IsLast())
                    time = (isLiveNow ? CurrentTime : TransactionTime);
                done = base.DoTransaction(transaction, time);
                // Only switching time motion on notifies clients; switching it off sends nothing.
                if(timeMotionSwitchRequired&&timeMotionOn)
                {
                    UpdateClients(UpdateIdEnum.TimeMotionChanged, (double)time, null);
                }
                if (hasFreezeState)
                {
                    // Fires when the record was in TM or combined freeze and the transaction
                    // clears TM freeze. The resource setting then chooses between a full flush and
                    // a lighter TmSwitchChanged message.
                    if (IsInTmFreeze(LiveState) && !isTmFreeze)
                    {
                        //如果是FlushSwitch == true,目前设置TM选通深度时会造成TM频闪
                        //如果是FlushSwitch == false,目前设置TM选通深度时候不会频闪
                        FlushWhenTimeMotionUpdating = ResourceManager.GetValue<bool>("DataManagement", "FlushWhenTimeMotionUpdating", true);
                        if (FlushWhenTimeMotionUpdating)
                        {
                            SetFlush();
                        }
                        else
                        {
                            UpdateClients(UpdateIdEnum.TmSwitchChanged, (double)time, null);
                        }
                        
                    }
                }

                if (needParamChangedMessage)
                {
                    if (start)
                    {
                        // Freeze entries only change _liveState on a start. When both are set, 2D
                        // freeze takes priority over TM freeze.
                        if (isTwoDFreeze)
                            SetLiveState(LiveState.TwoDFreeze);
                        else if (isTmFreeze)
                            SetLiveState(LiveState.TMFreeze);
                        else
                            SetLiveState(LiveState.Live);
                    }

                    UpdateIdEnum[] liveStateMsg = new UpdateIdEnum[4];
                    GetLiveStateMessages(liveStateMsg);

                    if (start)
                    {
                        Logger.WriteLineInfoIf(DebugDoTransaction, "PreLive.");
                        UpdateClients(UpdateIdEnum.PreLive, null, null);
                    }

                    for (int i = 0; i < liveStateMsg.Length; i++)
                    {
                        UpdateIdEnum id = liveStateMsg[i];
                        if (id == UpdateIdEnum.None)
                        {
                            break;
                        }
                        // Each message goes first to this record's clients, then to every non-null
                        // broadcastor gathered by GetBroadCastor.
                        var stack = new DataModelBase.BroadCastor(32);
                        GetBroadCastor(stack);
                        UpdateClients(id, null, null);
                        for (int j = 0; j < stack.Count; j++)
                        {
                            if (stack.Get(j) != null)
                            {
                                stack.Get(j).UpdateClients(id, null, null);
                            }
                        }
                    }

                    if (start)
                    {
                        // LiveSetup must come before Live so modes and queue are prepared before
                        // scanning starts.
                        LiveSetup();

                        Live();
                    }
                    else if (stop)
                    {
                        Stop();
                        // After a stop, the transaction time is refreshed from the stopped state.
                        UpdateTransactionTime();
                    }
                }
                else if (!transaction.IsAcqTransaction() && !needsFlush && _needsFlush)
                {
                    // A non-acquisition transaction that newly set _needsFlush flushes the queue
                    // and record memory at once, but only when not live. While live, the flag
                    // waits for the next LiveSetup.
                    isLiveNow = (GetLiveQueueProcess() != null && GetLiveQueueProcess().State == LiveQueueProcessState.Live);
                    if (!isLiveNow)
                    {
                        GetLiveQueueProcess().FlushMemory();
                        FlushMemory(false);
                    }
                }
            }
            return done;
        }

        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            value = null;
            if (name == RecordParams.DocumentPlayEndTime)
            {
                if (_liveQueueProcess != null)
                {
                    // In 2D freeze the play end is the queue's maximum Doppler time; otherwise it
                    // is its maximum time. Without a queue it is 0.
                    value = ((_liveState == LiveState.TwoDFreeze) ?
                        _liveQueueProcess.MaxDopplerTime() : (double)_liveQueueProcess.MaxTime());
                }
                else
                {
                    value = 0;
                }
            }
            else if (name == RecordParams.IsTwoDFreeze)
            {
                // Matches the exact single state only, so TwoDandTMFreeze reports false for both
                // IsTwoDFreeze and IsTmFreeze.
                value = (_liveState == LiveState.TwoDFreeze);
            }
            else if (name == RecordParams.IsTmFreeze)
            {
                value = (_liveState == LiveState.TMFreeze);
            }
            else if (name == RecordParams.IsLive)
            {
                value = (_liveQueueProcess != null && _liveQueueProcess.State == LiveQueueProcessState.Live);
            }
            else
                return base.OnGetParameter(name, out value, time);
            return true;
        }

        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            value = null;
            // These four names are claimed with a null value when an input is supplied, so the
            // base never answers them.
            if (name == RecordParams.DocumentPlayEndTime)
            {}
            else if (name == RecordParams.IsTwoDFreeze)
            { }
            else if (name == RecordParams.IsTmFreeze)
            { }
            else if (name == RecordParams.IsLive)
            { }
            else
                return base.OnGetParameter(name, input, out value, time);
            return true;
        }

        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {
            if (name == RecordParams.TransferredWithRecord)
            {
                // A true value marks the record for flushing, and false is accepted with no
                // effect. Both return Ok without reaching the base.
                if ((bool)value)
                {
                    SetFlush();
                }
            }
            else
                return base.OnSetParameter(name, value, time);
            return ParameterAccessStatus.Ok;
        }

        protected override bool OnPreUpdate(UpdateIdEnum updateName, object updateValue)
        {
            if (updateName == UpdateIdEnum.RenderIsReady)
            {
                // Delay is the last transfer message time minus the render's time, in seconds,
                // reported in milliseconds. For example, 10.120 minus 10.100 gives 20 ms. The rate
                // uses the time since the previous report: 0.04 s gives 25 fps.
                var delta = TransferManager.Instance.LastMsgTime - (double)updateValue;
                var rp = ServiceManager.Instance.GetService<IRuntimePerformance>();
                if(rp != null){
                    rp.Report("Render:Delay", delta * 1000, true);
                    rp.Report("RenderRate(fps)", 1 / _startTime.TotalSeconds, true);
                    _startTime = CpuClock.Now;
                }
                // Returns false, so RenderIsReady is never passed to the base handler.
                return false;
            }
            return base.OnPreUpdate(updateName, updateValue);
        }
    }
}
