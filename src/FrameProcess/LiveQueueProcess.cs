/*
 * Receives acquired frame messages and copies each frame's data into one of two ring buffers,
 * tissue or Doppler, both taken from one heap. Each frame is then handed to the post-process of
 * the mode that owns its data id. LiveSetup prepares a record and flushes memory when needed, and
 * Live and Stop move the state between Ready, Live and Freeze. Pause requests made while not live
 * are held as pending until Live applies them. Transfer finds the post-process through a cached
 * data-id map, checks frame order, size and address, then copies the data. An allocation that
 * would reach the end of a ring wraps to its start and drops stored frames lying in the reused
 * area, recomputing the earliest data time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alsaren.Acq;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.ScanHq.EventMonitors;

namespace Alsaren.DataManager.FrameProcess
{
    /// <summary>
    /// Describes one ring buffer: its base address, its size, and CurrentPos, the next free address
    /// that AllocateBlockInQueue hands out and then advances.
    /// </summary>
    class MemoryContext
    {
        public MemoryContext()
        {
            RawAddress = IntPtr.Zero;
            CurrentPos = IntPtr.Zero;
        }

        public IntPtr RawAddress { get; set; }
        public long BufferSize { get; set; }
        public IntPtr CurrentPos { get; set; }

        /// <summary>
        /// Rewinds the write position to the ring base, so later allocations overwrite earlier
        /// frame data.
        /// </summary>
        public void Reset()
        {
            CurrentPos = RawAddress;
        }
    }

    public class LiveQueueProcess : IDisposable, IFrameManager
    {
        #region Fields

        /// <summary>
        /// Time tag of the newest frame seen. SetCurrentTime only moves it forward, and CurrentTime
        /// extrapolates from it with the CPU clock.
        /// </summary>
        private AcqAdapter.FrameTimeTag _currentTime = AcqAdapter.FrameTimeTag.ErrorTime;
        private TimeStamp _enterPauseTime = TimeStamp.ErrorTime;
        /// <summary>
        /// _firstDataTime starts at LastTime and _lastDataTime at FirstTime so that any real time
        /// compares as earlier or later respectively. While they hold these sentinels, GetTime
        /// reports Zero.
        /// </summary>
        private TimeStamp _firstDataTime = TimeStamp.LastTime;
        private TimeStamp _lastDataTime = TimeStamp.FirstTime;
        private readonly PerformanceTimer _performanceTimer = new PerformanceTimer();
        private FrameSlideBuffer _frameSlideBuffer = new FrameSlideBuffer();
        private readonly IRuntimePerformance _runtimePerf = ServiceManager.Instance.GetService<IRuntimePerformance>();
        private bool _wrappedAround;
        /// <summary>
        /// Frame-number mismatch counter shared by all instances. Starting at -1 makes the first
        /// mismatch count as 0.
        /// </summary>
        private static int _errors = -1;
        private LiveQueueProcessPauseState _pauseState;
        private Records.LiveRecord _currentRecord;
        private bool _beingDisposed;
        private static bool DebugLiveQueue;
        /// <summary>
        /// Total bytes set by SetMemory; AllocateMemory splits it between the tissue and Doppler
        /// rings.
        /// </summary>
        private long _bufferSize;
        
        /// <summary>
        /// When true, LiveSetup resets the slide buffer for flow modes even when no flush is
        /// needed.
        /// </summary>
        static readonly bool AlwaysResetSmfPackets = ResourceManager.GetValue("FactoryDebug", "AlwaysResetSmfPackets", true);
        /// <summary>
        /// Together with _firstErrorHappens, this throttles the frame-size mismatch error in
        /// Transfer: the first one is logged, later ones at most once every two seconds.
        /// </summary>
        private static DateTime _lastErrorTime = DateTime.Now;
        private static bool _firstErrorHappens = false;

        
        #endregion

        #region Constructions

        /// <summary>
        /// acqControl is only checked for null here. The hibernation subscription made below is
        /// removed again in OnDestroy.
        /// </summary>
        public LiveQueueProcess(IAcqControl acqControl, string name)
        {
            if (acqControl == null) throw new ArgumentNullException("acqControl");
            Name = name;
            _dataId2Process = new Dictionary<int, DataPostProcess>();
            _postProcessingCache = new NotificationList<DataPostProcess>(null, 4);
            _postProcessingCacheLock = new object();
            EventMonitor.Instance().HibernateHappens += OnHibernateHappens;
            _acqReceiver = ServiceManager.Instance.GetService<IAcqReceiver>();
        }

        /// <summary>
        /// Fills both rings with zeros when hibernation is signalled; any frame data they held is
        /// lost.
        /// </summary>
        private void OnHibernateHappens(object sender, EventArgs e)
        {
            Logger.ForceWriteLine("MemZero to opt Hibernate/Resume Speed");
            NativeMemory.MemZero(_tissueContext.RawAddress, _tissueContext.BufferSize);
            NativeMemory.MemZero(_dopplerContext.RawAddress, _dopplerContext.BufferSize);
        }

        #endregion

        #region IDispose
        /// <summary>
        /// Runs OnDestroy once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_beingDisposed)
            {
                OnDestroy();
                _beingDisposed = true;
            }
        }

        /// <summary>
        /// Unsubscribes from hibernation, returns both rings to the heap and then disposes the
        /// heap. After this, no frame address in either ring may be used.
        /// </summary>
        protected void OnDestroy()
        {
            EventMonitor.Instance().HibernateHappens -= OnHibernateHappens;
            _heap.Deallocate(_tissueContext.RawAddress, _tissueContext.BufferSize);
            _heap.Deallocate(_dopplerContext.RawAddress, _dopplerContext.BufferSize);
            ((IDisposable)_heap).Dispose();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the latest frame time plus the CPU time elapsed since that frame's Start stamp.
        /// A negative Start adds nothing. Example: Time 5.0, Start 100.0 and CpuClock.Current
        /// 100.25 give 5.25.
        /// </summary>
        internal TimeStamp CurrentTime()
        {
            var deltaTime = 0.0;
            if (_currentTime.Start >= 0)
                deltaTime = CpuClock.Current - _currentTime.Start;

            return _currentTime.Time + deltaTime;
        }

        /// <summary>
        /// Fills the cache lazily from the current record's modes, in mode order, on the first call
        /// after an invalidation. With no record the cache stays empty and is retried on the next
        /// call. The cache object itself is returned, so callers enumerate it outside the lock.
        /// </summary>
        public IReadableList<DataPostProcess> GetAllPostProcesses()
        {
            lock (_postProcessingCacheLock)
            {
                if (_postProcessingCache.Count == 0)
                {
                    if (_currentRecord != null)
                        foreach (LiveModeRecord mode in _currentRecord.Modes)
                            _postProcessingCache.Add(mode.PostProcess);
                }
                return _postProcessingCache;
            }
        }

        /// <summary>
        /// Empties the data-id map and, unless clearMapOnly is set, the post-process cache as well.
        /// The next FindProcess or GetAllPostProcesses then rebuilds them from the current record.
        /// </summary>
        internal void InvalidPostProcessingCache(bool clearMapOnly = false)
        {
            lock (((ICollection)_dataId2Process).SyncRoot) _dataId2Process.Clear();

            if (!clearMapOnly)
            {
                lock (_postProcessingCacheLock)
                {
                    _postProcessingCache.Clear();
                }
            }
        }

        /// <summary>
        /// Checks the map first; on a miss it scans the current record's modes and caches the first
        /// mode that claims the id. The map lock is not held during the scan, so another thread may
        /// have added the id in the meantime, which is why ContainsKey is checked before Add.
        /// Returns null when no mode owns the id.
        /// </summary>
        internal DataPostProcess FindProcess(int dataId)
        {
            DataPostProcess process;
            lock (((ICollection)_dataId2Process).SyncRoot)
            {
                if (_dataId2Process.TryGetValue(dataId, out process))
                {
                    return process;
                }
            }

            foreach (LiveModeRecord mode in _currentRecord.Modes)
            {
                if (mode.ContainsDataId(dataId))
                {
                    process = mode.PostProcess;
                    lock (((ICollection)_dataId2Process).SyncRoot)
                    {
                        if (!_dataId2Process.ContainsKey(dataId))
                        {
                            _dataId2Process.Add(dataId, process);
                        }
                    }
                    return process;
                }
            }

            return null;
        }

        /// <summary>
        /// Prepares the queue for a record before going live and returns whether memory was
        /// flushed. Switching to a different record disposes the old processes and forces a flush;
        /// otherwise each mode may request one through PreLiveSetup. Once the flag is true it stays
        /// true for the remaining modes, the acquisition adapter and every post-process.
        /// </summary>
        internal bool LiveSetup(Records.LiveRecord record, bool flush)
        {
            using (new Performance("Live queue process PreLive"))
            {
                var allocator = record.Allocator;

                // Setup is refused while live; Stop must move the state to Freeze first.
                if (State == LiveQueueProcessState.Live)
                {
                    throw new InvalidOperationException("State can not be live before doing PreLive");
                }

                if (_currentRecord != record)
                {
                    ClearProcesses();
                    _currentRecord = record;

                    // flush memory when switched to another record
                    flush = true;
                    _currentRecord.SetFlush();
                }

                foreach (LiveModeRecord mode in _currentRecord.Modes)
                {
                    // PreLiveSetup is called for every mode, and OR-ing its result keeps an
                    // earlier true from being lost.
                    flush = mode.PreLiveSetup(flush) || flush;

                    if ((flush || AlwaysResetSmfPackets) && mode.Kind().IsFlow() && _frameSlideBuffer != null)
                    {
                        _frameSlideBuffer.Reset();
                    }
                }
                AcqAdapter.Instance.Flush(flush);

                foreach (var postProcess in GetAllPostProcesses())
                {
                    postProcess.LiveSetup(flush);
                }
                State = LiveQueueProcessState.Ready;

                // FlushMemory allocates the rings on first use and rewinds them, after every
                // post-process has seen the flush flag.
                if (flush) FlushMemory();

                var memStatusEx = NativeMemory.GlobalMemoryStatus();
                // One megabyte is counted as 1024 * 1000 bytes here, the same factor
                // AllocateMemory uses.
                var toMega = 1024.0 * 1000.0;
                Logger.ForceWriteLine(
                    "PreLive. OS Memory: WorkingSet:{3:F1} MB, CommitMemory:{4:F1} MB, . Total physical:{0:F1} MB, Available Physical:{1:F1} MB, Available Virtual:{2:F1} MB.",
                    memStatusEx.ullTotalPhys/toMega,
                    memStatusEx.ullAvailPhys/toMega,
                    memStatusEx.ullAvailVirtual/toMega,
                    System.Diagnostics.Process.GetCurrentProcess().WorkingSet64/toMega,
                    System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64/toMega);   // Private Bytes
                allocator.Dump();

                return flush;
            }
        }

        /// <summary>
        /// Applies any pause request made while not live, even when the state then stays unchanged.
        /// Only Ready or Freeze can enter Live.
        /// </summary>
        internal void Live()
        {
            using (new Performance("Live queue process live"))
            {
                if (_pauseState == LiveQueueProcessPauseState.PendingNoPause)
                    OnPauseChange(false);
                else if (_pauseState == LiveQueueProcessPauseState.PendingPause)
                    OnPauseChange(true);

                if (State != LiveQueueProcessState.Ready && State != LiveQueueProcessState.Freeze) return;
                State = LiveQueueProcessState.Live;
            }
        }

        /// <summary>
        /// Acts only while Live. PreStop is called on every real-time process before any Stop, and
        /// the resulting Freeze state allows Live to resume later.
        /// </summary>
        internal void Stop()
        {
            using (new Performance("Queue process stop"))
            {
                var acq = AcqAdapter.Instance;
                if (State != LiveQueueProcessState.Live) return;

                var processes = GetAllPostProcesses();
                // 1. handle rtp preStop:
                foreach (var postProcess in processes)
                {
                    if (postProcess.RealTimeProcess != null)
                    {
                        postProcess.RealTimeProcess.PreStop();
                    }
                }

                // 2. handle rtp stop:
                foreach (var postProcess in processes)
                {
                    if (postProcess.RealTimeProcess != null)
                    {
                        postProcess.RealTimeProcess.Stop();
                    }
                }

                State = LiveQueueProcessState.Freeze;
            }
        }

        private void OnPauseChange(bool pauseOn)
        {
            _pauseState = pauseOn ? LiveQueueProcessPauseState.Pause : LiveQueueProcessPauseState.NoPause;

            Logger.WriteLineError("DM Debug break 11");
            // The debugger break happens only when the DebugBreaks/DMCriticalError resource value
            // is true.
            if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                Debugger.Break();
        }


        /// <summary>
        /// Turns one acquisition message into a frame delivered to its post-process, using the
        /// real-time process when there is one. On success it returns FrameEvent's result. Most
        /// drops return false with frame null or released. Drops cover unknown data ids, incomplete
        /// sliding packets, pause on non-trace modes, frames older than the transaction time,
        /// allocation failure, grid mismatch, out-of-range, size mismatch and zero addresses.
        /// </summary>
        internal bool Transfer(AcqAdapter.FrameInfoMsg msg, out Frame frame)
        {
            frame = null;
            var dataPostProcess = FindProcess(msg.DataNo);

            if (dataPostProcess == null)
            {
                Logger.WriteLineErrorIf(DebugLiveQueue, "DataPostProcess is null");
                return false;
            }

            IPostProcess postProcess = dataPostProcess;
            if (dataPostProcess.RealTimeProcess != null)
                postProcess = dataPostProcess.RealTimeProcess;

            var isMTA = dataPostProcess.ModeRecord.GetParameter<bool>(RecordParams.EnableMta);
            var isMTAV = dataPostProcess.ModeRecord.GetParameter<bool>(RecordParams.EnableMtaVelocity);

            // With MTA or MTA velocity in these flow modes, packets are combined in the slide
            // buffer first. Until a full frame is combined the message is dropped, but
            // ExpectedFrameNumber still advances, so the next message logs no mismatch.
            if ((isMTA || isMTAV) && (dataPostProcess.ModeRecord.Kind().Description==N.Mpdi 
                || dataPostProcess.ModeRecord.Kind().Description == N.Mpdi_CBI || dataPostProcess.ModeRecord.Kind().Description == N.Mcfi))
            {
                if (!_frameSlideBuffer.SlideCombinePacket(msg,dataPostProcess.ModeRecord, postProcess))
                {
                    dataPostProcess.ExpectedFrameNumber = msg.FrameNo + 1;
                    return false;
                }
            }

            // While acquisition is paused, only trace-mode frames pass.
            if (AcqAdapter.Instance.Pause)
            {
                if (dataPostProcess.ModeRecord.Kind() != ModeType.Trace)
                {
                    return false;
                }
            }
            // A gap only logs a warning: the frame is still processed and the expected number
            // resynchronises. Example: expected 7 and received 9, so the next expected number is
            // 10.
            if (dataPostProcess.ExpectedFrameNumber != msg.FrameNo)
            {
                // With _errors starting at -1, mismatches 0 to 9 are logged, then every tenth one
                // (10, 20, ...).
                if (++_errors < 10 || _errors % 10 == 0)
                {
                    Logger.WriteLineWarning("{0}: *** expect {2} but {1} ***", msg.DataNo, msg.FrameNo, dataPostProcess.ExpectedFrameNumber);
                }
            }
            dataPostProcess.ExpectedFrameNumber = msg.FrameNo + 1;

            var frameTime = msg.Timetag.Time;

            var transactionTime = dataPostProcess.ModeRecord.RenderRecord.TransactionTime;
            // A positive transaction time drops every frame stamped before it.
            if (transactionTime > 0 && frameTime < transactionTime)
            {
                return false;
            }

            // Updated under the receiver's timetag lock; SetCurrentTime keeps only a newer tag.
            using (_acqReceiver.LockOnUpdateTimetag())
            {
                SetCurrentTime(msg.Timetag);
            }

            // The frame is allocated in the post-process's storage at the message time; a null
            // frame or one without a buffer is released and dropped.
            frame = postProcess.AllocateFrame(frameTime, msg.DataNo, msg.Focus);

            if (frame == null || frame.FrameBuffer == null)
            {
                if (Stopped)
                    return true;

                Frame.Release(frame);
                frame = null;
                return false;
            }
            if ((postProcess is RealTimeProcess) && _runtimePerf != null)
            {
                ((IPerformanceFacility)frame).SetCheckPoint();
            }

            //otvf need only read vector times frame size every time.
            if (dataPostProcess.OtvfAngles > 1)
            {
                // The message Y size is scaled by the OTVF angle count so the grid check below
                // compares against the full multi-angle frame. Example: 3 angles and GridSizeY 128
                // give 384.
                msg.GridSizeY *= dataPostProcess.OtvfAngles;
            }

            var isTrace = dataPostProcess.ModeRecord.Kind() == ModeType.Trace;
            // Trace frames skip the check. One-dimensional frames compare X only and others
            // compare X and Y; any mismatch is logged and the frame is released.
            var cond1 = !isTrace && (frame.GridSize.Dim == 1) && (frame.GridSize.X != msg.GridSizeX);
            var cond2 = (frame.GridSize.Dim > 1) && ((frame.GridSize.X != msg.GridSizeX) || (frame.GridSize.Y != msg.GridSizeY));
            if (!isTrace && (cond1 || cond2))
            {
                Logger.WriteLineError(
                    $"[marlow] the {dataPostProcess.ModeRecord.Kind()} allocated gridsize not matched with Transfer:" +
                    $" AllocateFrame: X:({frame.GridSize.X}),Y:({frame.GridSize.Y})***FrameSize:{frame.AllocatedSize()}*** t:({frame.FrameTime})" +
                    $" FrameInfoMsg:  X:({msg.GridSizeX}),Y:({msg.GridSizeY})****FrameSize:{msg.FrameSize}**** t:（{CurrentTime()}）");

                Frame.Release(frame);
                frame = null;
                return false;
            }

            frame.Time1 = msg.StartTimeOnDM;

            double sAngle;
            // The lookup's return value is ignored; whatever TryGetParameter writes to sAngle is
            // used.
            if (dataPostProcess.ModeRecord.TryGetParameter(msg.DataNo, RecordParams.SAngle, out sAngle, frameTime))
            {
            }
            frame.SetSAngle(sAngle, msg.DataNo);
            frame.SetVolumeLocation(msg.VolumeLocation);
            frame.Focus = msg.Focus;

            // fill address
            IntPtr dmaTargetAdr = frame.FrameAddress();
            int dmaFrameSize = frame.AllocatedSize();

            // Only frames going straight to a DataPostProcess are range-checked, against the
            // Doppler ring for Doppler modes and the tissue ring otherwise.
            if (postProcess is DataPostProcess)
            {
                var context = dataPostProcess.ModeRecord.IsDoppler() ? _dopplerContext : _tissueContext;
                var isOutOfRange = IsAddressOutOfRange(context, dmaTargetAdr, dmaFrameSize);
                if (isOutOfRange)
                {
                    Logger.WriteLineErrorIf(DebugLiveQueue, "DoDataTransfer: address=0x{0:X} is out of range [{1:X}, {2:X}]",
                        (long) dmaTargetAdr, (long)context.RawAddress,
                        (long)context.RawAddress + _bufferSize);
                    postProcess.ReleaseFrame(frame);
                    return false;
                }
            }

            // A target that is not 8-byte aligned throws instead of dropping the frame, which
            // stops the transfer.
            if ((dmaTargetAdr.ToInt64() & 7) != 0)
            {
                //Check the pointer of data copying to is aligned with 8-byte boundary
                throw new InvalidOperationException(string.Format("Data is not correctly. pipeline={0}", msg.DataNo));
            }

            if (dmaTargetAdr != IntPtr.Zero && msg.FrameAddress != IntPtr.Zero)
            {
                var srcFrameSize = dmaFrameSize;
                var srcFrameAddress = msg.FrameAddress;

                
                // Combined MTA frames are read from the slide buffer instead of the message
                // address.
                if (( dataPostProcess.ModeRecord.Kind().Description == N.Mpdi||
                    dataPostProcess.ModeRecord.Kind().Description == N.Mpdi_CBI || dataPostProcess.ModeRecord.Kind().Description == N.Mcfi)
                    && (isMTA || isMTAV))
                {
                    srcFrameAddress = _frameSlideBuffer.Buffer;

                }
                else  if (msg.FrameSize > 0 && msg.FrameSize < srcFrameSize)
                {
                    var now = DateTime.Now;
                    if (now - _lastErrorTime > TimeSpan.FromSeconds(2) || !_firstErrorHappens)
                    {
                        Logger.WriteLineError("DoDataTransfer critical error, mismatch frame size. (src:{0}, dest:{1})", msg.FrameSize, srcFrameSize);
                        _lastErrorTime = now;
                        _firstErrorHappens = true;
                    }
                    postProcess.ReleaseFrame(frame);
                    return false;
                }

                // Copies frame.GridSize.Beams vectors into the frame. One side steps by the
                // frame's own vector increment, the other by the increment VectorIncrementFromSize
                // derives from the post-process vector alignment.
                var srcVectorIncrement = frame.VectorIncrement;
                var destVectorIncrement = DataPostProcess.VectorIncrementFromSize(srcVectorIncrement, dataPostProcess.VectorAlignment);
                Frame.CopyData(dmaTargetAdr, srcVectorIncrement, srcFrameAddress, destVectorIncrement, frame.GridSize.Beams);
                // End of copy data

                // OTVF only show first angle.
                if (dataPostProcess.OtvfAngles > 1)
                {
                     // All angles were copied, but the beam count is divided by the angle count so
                     // only the first angle's beams are shown. Example: 384 beams and 3 angles
                     // leave 128.
                     var frameGridSize = frame.GridSize;
                     frameGridSize.Beams = frameGridSize.Beams/dataPostProcess.OtvfAngles;
                    frame.SetGridSize(frameGridSize);
                }
            }
            else
            {
                Logger.WriteLineErrorIf(DebugLiveQueue, "Frame lost for DataTransfer, srcAdr=0x{0:X}, targetAdr=0x{1:X}", msg.FrameAddress, dmaTargetAdr);
                postProcess.ReleaseFrame(frame);
                return false;
            }
            // end of add address

            if (msg.AffiliateFrames != null && msg.AffiliateFrames.Length > 0)
            {
                // Each affiliate is allocated at the chosen frame's time plus its offset. A child
                // later than the currently chosen frame disables that frame and replaces it, so
                // the latest one reaches FrameEvent.
                foreach (var affiliateFrame in msg.AffiliateFrames)
                {
                    var childFrame = postProcess.AllocateAffiliateFrame(frame.FrameTime + affiliateFrame.TimeOffset, affiliateFrame);
                    if (childFrame.FrameTime > frame.FrameTime)
                    {
                        frame.EnableFrame(false);
                        frame = childFrame;
                    }
                }
            }
            return postProcess.FrameEvent(frame);
        }
        #endregion

        #region Public properties/methods

        internal LiveQueueProcessState State { get; private set; }

        /// <summary>
        /// Tissue ring size divided by the summed transfer rate of all processes, Doppler ones
        /// included since tissueOnly is false; 0 when no rate is known. Example: 100,000,000 over
        /// 50,000,000 gives 2.
        /// </summary>
        internal TimeStamp MaxTime()
        {
            var totalRate = TotalTransferRate(false);
            return new TimeStamp(totalRate == 0 ? 0 : _tissueContext.BufferSize / totalRate);
        }

        /// <summary>
        /// Doppler ring size divided by the summed rate of the Doppler processes only; 0 when there
        /// are none.
        /// </summary>
        internal double MaxDopplerTime()
        {
            var totalRate = 0.0;
            foreach (var postProcess in GetAllPostProcesses())
            {
                if (postProcess.ModeRecord.IsDoppler())
                    totalRate += postProcess.GetTransferRate();
            }
            return totalRate == 0 ? 0 : _dopplerContext.BufferSize / totalRate;
        }

        internal bool Pause
        {
            get
            {
                // True when paused or when an unpause request is still pending. A pending pause
                // reads false until Live applies it.
                return _pauseState == LiveQueueProcessPauseState.Pause || _pauseState == LiveQueueProcessPauseState.PendingNoPause;
            }

            set
            {
                // Compares against the reported Pause value. While a request is pending, the value
                // is taken as a new request, so a request taken back is not applied.
                if (Pause == value && _pauseState != LiveQueueProcessPauseState.PendingPause && _pauseState != LiveQueueProcessPauseState.PendingNoPause) return;
                // Delay update until the queue goes live.
                if (State != LiveQueueProcessState.Live)
                {
                    _pauseState = value ? LiveQueueProcessPauseState.PendingPause : LiveQueueProcessPauseState.PendingNoPause;
                    return;
                }

                OnPauseChange(value);
            }
        }

        internal LiveRecord LiveRecord => _currentRecord;

        internal string Name { get; private set; }

        internal TimeStamp LastDataTime
        {
            get { return _lastDataTime; }
            set
            {
                // Only moves forward; ForceSetLastDataTime can set it back.
                if (value > _lastDataTime)
                    _lastDataTime = value;
            }
        }

        internal TimeStamp PauseTime
        {
            // Gives the pause entry time only while a pause is applied, otherwise LastTime.
            get { return _pauseState == LiveQueueProcessPauseState.Pause ? _enterPauseTime : TimeStamp.LastTime; }
            set { _enterPauseTime = value; }
        }

        /// <summary>
        /// Fills only the outputs whose flag bits are set; first and last still holding their
        /// sentinels are reported as Zero.
        /// </summary>
        internal void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag)
        {
            if ((flag & GetTimeFlag.Current) != 0)
            {
                current = CurrentTime();
            }

            if ((flag & GetTimeFlag.First) != 0)
            {
                if (State == LiveQueueProcessState.Live)
                    first = TimeStamp.Zero;

                first = _firstDataTime.IsLast() ? TimeStamp.Zero : _firstDataTime;
            }

            if ((flag & GetTimeFlag.Last) != 0)
            {
                last = (_lastDataTime.IsFirst()) ? TimeStamp.Zero : _lastDataTime;
            }
        }

        internal bool Stopped
        {
            get { return false; }
        }

        internal void SetCurrentTime(AcqAdapter.FrameTimeTag timeTag)
        {
            // Keeps the tag with the largest Time, so messages arriving out of order never move
            // the clock back.
            if (timeTag.Time > _currentTime.Time)
            {
                _currentTime = timeTag;
            }
        }

        internal void ForceSetLastDataTime(TimeStamp t)
        {
            _lastDataTime = t;
        }

        internal void ForceSetFirstDataTime(TimeStamp t)
        {
            _firstDataTime = t;
        }

        /// <summary>
        /// The record is nulled first, but GetAllPostProcesses still returns the cached processes
        /// of the old record, which are disposed. If the cache was empty, nothing is disposed,
        /// because a null record yields no entries.
        /// </summary>
        internal void ClearProcesses()
        {
            _currentRecord = null;
            foreach (var process in GetAllPostProcesses())
            {
                process.Dispose();
            }
            InvalidPostProcessingCache(); // the disposed processes must not be found again
        }

        public void ResetFrameSlideBuffer()
        {
            // Uses RequestReset, while LiveSetup calls Reset directly.
            if (_frameSlideBuffer != null)
            {
                _frameSlideBuffer.RequestReset();
            }
        }
        #endregion

        #region IFrameManager
        bool IFrameManager.ReleaseFrame(Frame frame)
        {
            Frame.Release(frame);
            return true;
        }

        Frame IFrameManager.AllocateFrame()
        {
            return Frame.Create();
        }

        /// <summary>
        /// One mutex serialises allocations from both rings; the flag selects the ring.
        /// </summary>
        IntPtr IFrameManager.AllocateBlockInQueue(long size, bool doppler)
        {
            using (WaitFor.Create(_memoryLock))
            {
                return AllocateBlockInQueue(doppler ? _dopplerContext : _tissueContext, size,doppler);
            }
        }

        /// <summary>
        /// Hands out blocks in order from the write position and moves it to the aligned end of
        /// each block. If a block would reach or pass the ring end, the tail from CurrentPos to the
        /// end is cut and the block starts at the base. The new block's area is cut too. Example:
        /// base 0x1000, size 0x1000, CurrentPos 0x1C00, block 0x600: 0x2200 reaches 0x2000, so
        /// 0x1C00-0x2000 is cut, the result is 0x1000 and CurrentPos becomes 0x1600.
        /// </summary>
        private IntPtr AllocateBlockInQueue(MemoryContext c, long size, bool doppler)
        {
            IntPtr result = c.CurrentPos;

            if (c.CurrentPos.Add(size).GreaterOrEqualThan(c.RawAddress.Add(c.BufferSize)))
            {
                // Wrap around
                _wrappedAround = true;
                RearrangeFrameLists(c.CurrentPos, c.RawAddress.ToInt64() + c.BufferSize - c.CurrentPos.ToInt64(), doppler);
                result = c.RawAddress;
                IntPtr next = c.RawAddress.Add(size);
                c.CurrentPos = NativeMemory.Align(next);
            }
            else
            {
                IntPtr next = c.CurrentPos.Add(size);
                c.CurrentPos = NativeMemory.Align(next);
            }

            // Frames still stored where the new block lies are released before the block is
            // written.
            RearrangeFrameLists(result, size, doppler);

            Logger.WriteLineInfoIf(DebugQueueAlloc, "FrameManager:AllocateBlockInQueue(0x:{0:X}, {1})", result.ToInt64(), size);

            return result;
        }

        /// <summary>
        /// Cuts the range from every process of the same kind and recomputes the overall earliest
        /// data time. Cut processes report their new head time; the others report their stored
        /// FirstDataTime unless it is an error value.
        /// </summary>
        private void RearrangeFrameLists(IntPtr address, long size, bool isDoppler)
        {
            var firstDataTime = TimeStamp.LastTime;
            foreach (var p in GetAllPostProcesses())
            {
                if (p.ModeRecord.Kind().IsDoppler() == isDoppler)
                {
                    RearrangeFrameList(p, address, size, ref firstDataTime);
                }
                else
                {
                    if (!p.FirstDataTime.IsError() && firstDataTime > p.FirstDataTime)
                    {
                        firstDataTime = p.FirstDataTime;
                    }
                }
            }

            _firstDataTime = firstDataTime;
        }

        /// <summary>
        /// Only head frames are examined. Frames are popped from the front while their address lies
        /// in [address, address + size), and the first frame outside that range ends the loop.
        /// Nothing is popped when the cut starts above the head frame's address.
        /// </summary>
        private void RearrangeFrameList(DataPostProcess postProcess, IntPtr address, long size, ref TimeStamp firstDataTime)
        {
            var fb = postProcess.ModeRecord.RawInput.GetFrameBuffer();
            var startCutAddress = address.ToInt64();

            lock (fb.SyncRoot)
            {
                if (fb.TotalFrames() > 0)
                {
                    var first = fb.FirstFrame();
                    if (startCutAddress <= first.FrameAddress().ToInt64())
                    {
                        long frameAddress;
                        while (true)
                        {
                            frameAddress = first.FrameAddress().ToInt64();
                            if (startCutAddress > frameAddress || (startCutAddress + size) <= frameAddress)
                            {
                                // No intersect with cut area, don't drop this frame
                                break;
                            }

                            Logger.WriteLineInfoIf(DebugQueueAlloc, "RearrangeFrameList of NotRealTimeProcess. address:0x{0:X}", frameAddress);
                            var frame = fb.PopFrame();
                            if (DebugFrameRelease && !_queueFullOccured && frame != null)
                            {
                                Logger.WriteLineInfo("NotRealTimeProcess frame queue is full, release frame: {0}, {1}.", frame, frame.GetHashCode());
                            }
                            postProcess.ReleaseFrame(frame);

                            if (fb.TotalFrames() == 0)
                                break;

                            first = fb.FirstFrame();
                        }
                        // Set whenever the head address is at or past the cut start, even if
                        // nothing was popped. The release log above therefore appears only until
                        // the first such cut after a flush.
                        _queueFullOccured = true;
                    }

                    // re assign first
                    var itemFirstDataTime = fb.TotalFrames() == 0 ? TimeStamp.LastTime : first.GetTime();
                    if (itemFirstDataTime < firstDataTime)
                    {
                        firstDataTime = itemFirstDataTime;
                    }
                    postProcess.FirstDataTime = itemFirstDataTime;

                    fb.Discontinue.DeleteOldDiscontinuities();
                }
            }
        }

        /// <summary>
        /// Sums the post-process transfer rates; tissueOnly skips Doppler processes.
        /// </summary>
        private double TotalTransferRate(bool tissueOnly)
        {
            var totalRate = 0.0;

            foreach (var postProcess in GetAllPostProcesses())
            {
                if (postProcess == null || (tissueOnly && postProcess.ModeRecord.IsDoppler())) continue;

                totalRate += postProcess.GetTransferRate();
            }
            return totalRate;
        }

        /// <summary>
        /// Returns the stored frame count plus an estimate of how many more frames fit. Before any
        /// wrap, the free tissue tail is shared by rate: with several modes this one gets its rate
        /// over the total tissue rate, capped at 1, divided by its last frame's size. Example:
        /// 1,000,000 free bytes, ratio 0.5 and 10,000-byte frames give 50 more.
        /// </summary>
        internal int MaxNumberOfFrames(ModeRecord modeRecord)
        {
            var fb = modeRecord.RawInput.GetFrameBuffer();
            if (fb == null)
                return 0;

            var result = fb.TotalFrames();
            if (_wrappedAround)
                return result;

            // Calculate remaining storage and transfer rate
            var transferRatio = 1.0;
            if (_currentRecord.Modes.Count > 1)  // more than 1 process
            {
                var totalRate = TotalTransferRate(true);
                transferRatio = Math.Min(1.0, ((LiveModeRecord)modeRecord).PostProcess.GetTransferRate() / totalRate);
            }

            var remainingSpace = (long) ((_tissueContext.BufferSize - (long)_tissueContext.CurrentPos.Subst(_tissueContext.RawAddress)) * transferRatio);
            
            var currentMax = 0;
            var frame = fb.LastFrame();
            if (frame != null)
            {
                currentMax = (int) (remainingSpace/frame.AllocatedSize());
            }

            // Guards against a negative estimate, so the result is never below the stored count.
            if (currentMax < 0) currentMax = 0;

            return result + currentMax;
        }
        #endregion

        #region CAPI Implementation

        /// <summary>
        /// Takes effect only at the first allocation in FlushMemory; rings already allocated keep
        /// their sizes.
        /// </summary>
        internal void SetMemory(long memSize)
        {
            _bufferSize = memSize;
        }

        /// <summary>
        /// Limits the frame-release log in RearrangeFrameList; FlushMemory clears it.
        /// </summary>
        private bool _queueFullOccured = false;
        private readonly Dictionary<int, DataPostProcess> _dataId2Process;
        private readonly NotificationList<DataPostProcess> _postProcessingCache;
        private readonly object _postProcessingCacheLock;
        private readonly IAlsarenHeap _heap = SharedMemoryFactory.CreateHeap("LiveScan");
        /// <summary>
        /// Guards both rings' write positions during allocation.
        /// </summary>
        private readonly Mutex _memoryLock = new Mutex(false);
        private readonly MemoryContext _tissueContext = new MemoryContext();
        private readonly MemoryContext _dopplerContext = new MemoryContext();

        internal static bool DebugQueueAlloc = false;
        private static readonly bool DebugFrameRelease = true;
        private readonly IAcqReceiver _acqReceiver;

        /// <summary>
        /// True when the frame starts below the ring base or its end is not strictly below the ring
        /// end. Example: base 0x1000, size 0x1000, and a 0x100-byte frame at 0x1F00 ends at 0x2000,
        /// so it counts as out of range.
        /// </summary>
        private bool IsAddressOutOfRange(MemoryContext context, IntPtr dmaTargetAdr, int dmaFrameSize)
        {
            var queueStartAdr = context.RawAddress.ToInt64();
            var dmaStartAdr = dmaTargetAdr.ToInt64();

            return dmaStartAdr < queueStartAdr || !(dmaStartAdr + dmaFrameSize < queueStartAdr + context.BufferSize);
        }

        /// <summary>
        /// Allocates the rings on the first call, then rewinds both write positions and resets
        /// times, the wrap flag and every post-process, abandoning all stored frames. _currentTime
        /// becomes Zero rather than ErrorTime.
        /// </summary>
        public void FlushMemory()
        {
            using (new Performance("LiveQueueProcess flush memory"))
            {
                if (_tissueContext.RawAddress == IntPtr.Zero)
                {
                    AllocateMemory();
                }
                _tissueContext.Reset();
                _dopplerContext.Reset();

                _currentTime = AcqAdapter.FrameTimeTag.Zero;
                _firstDataTime = TimeStamp.LastTime;
                _lastDataTime = TimeStamp.FirstTime;
                _wrappedAround = false;
                _performanceTimer.Reset(false);
                _queueFullOccured = false;
                foreach (var postProcess in GetAllPostProcesses())
                {
                    postProcess.FlushMemory();
                }
            }
        }

        /// <summary>
        /// The Doppler ring gets the configured DopplerBufferSize megabytes (default 10, at 1024 *
        /// 1000 bytes each) and the tissue ring gets the rest. Because the Doppler size is taken as
        /// the remainder, the two always sum to _bufferSize. Example: 100,000,000 bytes with 10
        /// gives tissue 89,760,000 and Doppler 10,240,000.
        /// </summary>
        private void AllocateMemory()
        {
            var dopplerMegaBytes = ResourceManager.GetValue("ImageMemory", "DopplerBufferSize", 10.0);
            var tissueSize = (long)(_bufferSize - dopplerMegaBytes * 1000 * 1024);
            var dopplerSizeInByte = _bufferSize - tissueSize;
            // Heap for tissue
            _tissueContext.RawAddress = _heap.Allocate(tissueSize, null);
            _tissueContext.BufferSize = tissueSize;
            _tissueContext.Reset();
            // Heap for doppler
            _dopplerContext.RawAddress = _heap.Allocate(dopplerSizeInByte, null);
            _dopplerContext.BufferSize = dopplerSizeInByte;
            _dopplerContext.Reset();

            const float MegaSize = 1024 * 1000f;
            Logger.ForceWriteLine("LiveQueue.AllocateMemory, Tissue:{0:F2} MB, TM:{1:F2} MB", 
                tissueSize / MegaSize, dopplerSizeInByte / MegaSize);
        }
        #endregion
    }
}
