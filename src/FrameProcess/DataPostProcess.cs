/*
 * Manages live frames for one acquisition mode record. It sizes and allocates frames in a shared
 * live queue, appends them in time order to the mode's frame buffer, and records gaps in arrival
 * time as discontinuities. The class holds the grid size, sample type, alignment and packet level
 * fed in through UpdateFrameSpec; CalculateVectorIncrement and the AllocateFrame overloads read
 * these values to size frames. LiveSetup resets per-session state and may call FlushMemory, which
 * empties the buffer. Each filled frame is passed to FrameEvent, which stores it and notifies the
 * live record. An optional RealTimeProcess is created, replaced and disposed through
 * HasRealTimeProcessing and Dispose.
 */
using System;

using Alsaren.Acq;
using Alsaren.Enums;
using Alsaren.Infrastructure;

using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Records;

using Alsaren.DataManager.Data;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Render;

namespace Alsaren.DataManager.FrameProcess
{
    public class DataPostProcess : IPostProcess, IDisposable
    {
        /// <summary>
        /// Static counters shared by every instance, used only to throttle and annotate the
        /// out-of-order warning in FrameEvent; starting at -1 makes the first increment yield 0.
        /// </summary>
        private static int _frameEventErrors = -1;
        private static int _frameEventSuccesses = -1;
        private bool _disposed;
        /// <summary>
        /// Expected time between frames: 1/FrameRate, or 1/PRF when LiveSetup finds a positive PRF.
        /// CheckDiscontinuity scales it by the threshold to detect gaps.
        /// </summary>
        private TimeStamp _frameIncrement = TimeStamp.ErrorTime;
        private readonly IFrameManager _frameManager;
        /// <summary>
        /// Time of the last frame seen by CheckDiscontinuity. FlushMemory resets it to ErrorTime.
        /// </summary>
        private TimeStamp _lastFrameEventTime = TimeStamp.ErrorTime;
        private static bool DebugMe = false;

        private readonly LiveModeRecord _modeRecord;
        private TraceRecord _trigPointEcgRecord;
        private readonly LiveQueueProcess _liveQueueProcess;

        public event EventHandler Disposing;

        internal IVector3D GridSize { get; private set; }
        internal IVector3D[] SubGridSize { get; private set; }
        internal SampleTypeEnum SampleType { get; private set; }
        internal VectorAlignmentEnum VectorAlignment { get; private set; }
        internal int ScanPacketLevel { get; private set; }
        public LiveModeRecord ModeRecord
        {
            get { return _modeRecord; }
        }
        internal int ExpectedFrameNumber { get; set; }
        internal TimeStamp FirstDataTime { get; set; }
        internal TimeStamp LastDataTime { get; set; }
        internal LiveQueueProcess LiveQueueProcess
        {
            get { return _liveQueueProcess; }
        }
        public RealTimeProcess RealTimeProcess { get; private set; }

        public AcqStreamId DataSetNumber
        {
            get { return _modeRecord.StreamId; }
        }

        public bool HasRealTimeProcessing
        {
            get { return RealTimeProcess != null; }
            // Setting the current value again does nothing. Turning it off disposes the existing
            // processor. Turning it on always builds a new processor bound to this instance.
            set
            {
                if (HasRealTimeProcessing == value)
                    return;

                if (RealTimeProcess != null)
                {
                    RealTimeProcess.Dispose();
                    RealTimeProcess = null;
                }

                if (value)
                {
                    RealTimeProcess = new RealTimeProcess(this);
                }
            }
        }

        #region Constructor and Disposing

        internal DataPostProcess(LiveModeRecord modeRecord)
        {
            if (modeRecord == null)
                throw new ArgumentNullException(nameof(modeRecord));

            _modeRecord = modeRecord;
            FirstDataTime = LastDataTime = TimeStamp.ErrorTime;
            VectorAlignment = VectorAlignmentEnum.NoAlignment;
            // One shared live queue process serves both as the frame manager for allocation and
            // release and as the queue whose data times AllocateFrame updates.
            _frameManager = _liveQueueProcess = TransferManager.Instance.LiveQueueProcesss;
            ScanPacketLevel = 1;
        }

        /// <summary>
        /// Stores one frame-spec parameter, cast from the boxed value, so a value of the wrong type
        /// throws. Returns true when a SampleType change arrives while real-time processing exists,
        /// and for every VectorAlignment update. All other parameters only store their value and
        /// return false. Unrecognised names are ignored.
        /// </summary>
        internal bool UpdateFrameSpec(RecordParams name, object value)
        {
            var needRecreate = false;
            switch (name)
            {
                case RecordParams.TransGridSize:
                    {
                        IVector3D gridSize = (IVector3D)value;
                        // The log line is forced only when the grid size actually differs from the
                        // stored one.
                        Logger.ForceWriteLineIf(GridSize != gridSize, $"{_modeRecord.Kind()} Update TransGridSize from ({GridSize}) to ({value})");
                        GridSize = gridSize;
                    }
                    break;
                case RecordParams.SubVolumeGridSize:
                    {
                        SubGridSize = (IVector3D[])value;
                    }
                    break;
                case RecordParams.SampleType:
                    SampleType = (SampleTypeEnum)value;
                    if (HasRealTimeProcessing)
                    {
                        needRecreate = true;
                    }
                        
                    break;
                case RecordParams.VectorAlignment:
                    VectorAlignment = (VectorAlignmentEnum)value;
                    needRecreate = true;
                    break;
                case RecordParams.ScanPacketsPerFrame:
                    ScanPacketLevel = (int)value;
                    break;
                case RecordParams.OTVF:
                    OtvfAngles = (int)value;
                    break;
            }

            return needRecreate;
        }

        internal void FlushMemory()
        {
            // Runs under the frame buffer lock so no FrameEvent can push while frames are popped
            // and handed back to the frame manager.
            using (new Performance("{0} flush memory", this.GetType().Name))
            {
                FrameBuffer frameBuffer = ModeRecord.RawInput.GetFrameBuffer();
                lock (frameBuffer.SyncRoot)
                {
                    Logger.WriteLineInfo("{0} frames will be released", frameBuffer.TotalFrames());
                    _lastFrameEventTime = TimeStamp.ErrorTime;
                    // First and last data times are set to opposite extremes, so no valid range
                    // remains until AllocateFrame records new times.
                    FirstDataTime = TimeStamp.LastTime;
                    LastDataTime = TimeStamp.FirstTime;
                    while (frameBuffer.TotalFrames() > 0)
                    {
                        Frame frame = frameBuffer.PopFrame();
                        _frameManager.ReleaseFrame(frame);
                    }
                    // Clears any cached ECG trigger point, so trigger data does not refer to
                    // released frames.
                    if (_trigPointEcgRecord != null)
                        _trigPointEcgRecord.CacheTrigPoint(null, TimeStamp.LastTime);
                }
            }
        }

        protected virtual void OnDisposing()
        {
            Disposing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises Disposing before the real-time processor is torn down, and does so only on the
        /// first call; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                OnDisposing();

                if (RealTimeProcess != null)
                {
                    RealTimeProcess.Dispose();
                    RealTimeProcess = null;
                }

                _disposed = true;
            }
        }

        #endregion Constructor and Disposing

        #region IPostProcess impl

        /// <summary>
        /// Discontinuities are flushed before the real-time processor is set up, and frame memory
        /// is flushed last. The frame increment is first derived from the frame rate and then
        /// replaced by 1/PRF when an acquisition adapter exists and PRF is positive.
        /// </summary>
        public void LiveSetup(bool flush)
        {
            if (flush)
            {
                ModeRecord.RawInput.GetFrameBuffer().Discontinue.FlushDiscontinuities();
            }

            if (RealTimeProcess != null)
            {
                RealTimeProcess.LiveSetup(flush);
            }

            ExpectedFrameNumber = 0;
            CalculateFrameIncrement();
            AcqAdapter acqAdapter = AcqAdapter.Instance;
            if (acqAdapter != null)
            {
                double freq;
                if(ModeRecord.TryGetParameter(RecordParams.PRF, out freq, TimeStamp.ErrorTime, ParamCategoryEnum.Acq))
                {
                    if (freq > 0.0) _frameIncrement = new TimeStamp(1.0 / freq);
                }
            }

            if (ModeRecord.Kind().IsEcg())
            {
                // The ECG trace is looked up only once and kept for the life of this instance;
                // FrameEvent and FlushMemory use it.
                if (_trigPointEcgRecord == null)
                    _trigPointEcgRecord = ModeRecord.Record.GetTrace("ECG");
            }
            if (flush)
            {
                FlushMemory();
            }
        }

        /// <summary>
        /// Vector Increment Calculate
        /// </summary>
        /// <returns></returns>
        public int CalculateVectorIncrement(int dataId)
        {
            int packetSize = ScanPacketLevel;
            bool isSmFocusingEnable = ModeRecord.GetParameter<bool>(RecordParams.SmFocusingEnable, false);
            bool isMpmMode = ModeRecord.GetParameter<bool>(RecordParams.MpmMode, false);
            // Because && binds tighter than ||, dataId 14 alone forces a packet size of 1.
            // Otherwise the packet size is 1 only for the three named modes when SM focusing or
            // MPM mode is on.
            if (dataId == 14 || (ModeRecord.Kind().Description == N.Mpdi || ModeRecord.Kind().Description == N.Mpdi_CBI || ModeRecord.Kind().Description == N.Mcfi)  && (isSmFocusingEnable || isMpmMode))
            {
                packetSize = 1;
            }
            int sampleSize = SampleSizeFromType(SampleType, packetSize);

            // Example: 500 samples of a 2-byte type give 1000 bytes. With 8-byte alignment that
            // stays 1000; with power-of-two alignment it becomes 1024.
            int vectorSize = GridSize.Samples * sampleSize;
            vectorSize = VectorIncrementFromSize(vectorSize, VectorAlignment);

            return vectorSize;
        }

        bool IsSmfMode(string modeName)
        {
            return modeName == N.Mpdi || modeName == N.Mcfi;
        }

        /// <summary>
        /// Allocate a empty <see cref="Frame"/> for gatherring data.
        /// </summary>
        /// <param name="time">Data time of frame, for one singal.</param>
        /// <param name="gridSize">The vector count of each dimension for one <see cref="Frame"/>, include signal as sample count.</param>
        /// <param name="sampleSize"> Sample size for per sample.</param>
        /// <param name="dataId"> The association data id.</param>
        /// <returns></returns>
        public Frame AllocateFrame(TimeStamp time, IVector3D gridSize, int sampleSize, int dataId)
        {
            // Returns null once the live queue has stopped, and also when block allocation fails.
            // Callers must therefore handle a null frame.
            if (LiveQueueProcess.Stopped)
            {
                return null;
            }
            else
            {
                int byteCount = FrameBuffer.FrameSize(gridSize, sampleSize);

                // The byte block is taken from the live queue first, and a Frame object is
                // requested only after the block succeeds.
                IntPtr ptr = _frameManager.AllocateBlockInQueue(byteCount, ModeRecord.Kind().IsDoppler());
                if (ptr == IntPtr.Zero)
                {
                    Logger.WriteLineError("PostProcess.AllocateFrame failed.");
                    return null;
                }

                Frame frame = _frameManager.AllocateFrame();
                FrameBuffer frameBuffer = ModeRecord.RawInput.GetFrameBuffer();
                frame.Initialize(ptr, byteCount, time, frameBuffer, gridSize, sampleSize, SampleType);
                frame.ProcessLevel = 0;

                LastDataTime = time;

                // For frames with a Z extent, if the queue's last data time is more than five
                // times this frame's time, the queue is taken to have restarted. Its first data
                // time is forced to zero, and for tissue modes its last data time is forced to
                // this time. Otherwise the last data time is simply advanced.
                if (gridSize.Z > 0 && LiveQueueProcess.LastDataTime > time * 5.0)
                {
                    LiveQueueProcess.ForceSetFirstDataTime(TimeStamp.Zero);
                    if (ModeRecord.Kind().IsTissue())
                    {
                        LiveQueueProcess.ForceSetLastDataTime(time);
                    }
                }
                else
                {
                    LiveQueueProcess.LastDataTime = time;
                }

                // FirstDataTime is recorded only for the first frame after start, and only while
                // the buffer is still empty.
                if (ModeRecord.CheckFirstFrameAfterStart(dataId))
                {
                    if (frameBuffer.TotalFrames() == 0)
                    {
                        FirstDataTime = time;
                    }
                }

                // Checking runs at allocation time, before FrameEvent pushes the frame, so
                // _lastFrameEventTime follows allocation order.
                CheckDiscontinuity(frame);

                return frame;
            }
        }

        /// <summary>
        /// Allocate a empty <see cref="Frame"/> for gatherring data.
        /// </summary>
        /// <param name="time">Data time of frame, for one singal.</param>
        /// <param name="dataId"> The association data id.</param>
        /// <param name="focus"> Index of the sub grid size used when sub volumes are enabled.</param>
        /// <returns></returns>
        public Frame AllocateFrame(TimeStamp time, int dataId, int focus = 0)
        {
            int packetSize = ScanPacketLevel;
            if (dataId == 14)
            {
                packetSize = 1;
            }
            int sampleSize = SampleSizeFromType(SampleType, packetSize);
            IVector3D vector3D = GridSize;
            // Sub-volume sizing applies only when SfEnable exceeds 1 and sub grids are known. It
            // takes X and Y from the sub grid at the given focus index but keeps the main grid's Z
            // and Dim.
            if (ModeRecord.GetParameter<int>(RecordParams.SfEnable, 0) > 1 && SubGridSize?.Length > 0)
            {
                IVector3D subGridSize = SubGridSize[focus];
                vector3D = new IVector3D(subGridSize.X, subGridSize.Y, GridSize.Z, GridSize.Dim);
            }
            // With OTVF angles set, the beam count is multiplied by that number, e.g. 128 beams
            // with 3 angles gives 384.
            if (OtvfAngles > 0)
            {
                vector3D.Beams *= OtvfAngles;
            }
            return AllocateFrame(time, vector3D, sampleSize, dataId);
        }

        public int OtvfAngles { get; set; }

        public bool ReleaseFrame(Frame frame)
        {
            return _frameManager.ReleaseFrame(frame);
        }

        /// <summary>
        /// Returns true when a discontinuity interval was pushed. The warning only flags frames not
        /// newer than the last event, or a frame already at the buffer's end. It does not affect
        /// the result.
        /// </summary>
        private bool CheckDiscontinuity(Frame frame)
        {
            FrameBuffer frameBuffer = ModeRecord.RawInput.GetFrameBuffer();
            lock (frameBuffer.SyncRoot)
            {
                bool result = false;
                int frameCount = frameBuffer.TotalFrames();
                if (frameCount > 0 && (frame.GetTime() <= _lastFrameEventTime || frame == frameBuffer.LastFrame()))
                    Logger.WriteLineWarning("NotContinue: id:{0}", DataSetNumber);

                double discontinuityThreshold = ModeRecord.GetDiscontinuityThreshold();
                UpdateCache cache = ModeRecord.GetUpdateCache();
                lock (cache.SyncRoot)
                {
                    bool discontinuous = false;
                    // An empty buffer never yields a discontinuity; only _lastFrameEventTime is
                    // updated below.
                    if (frameBuffer.TotalFrames() == 0)
                    {

                    }
                    else
                    if (_lastFrameEventTime + discontinuityThreshold * _frameIncrement < frame.GetTime())
                    {
                        discontinuous = true;
                    }
                    else
                    {
                        int index = DataModelBase.FindLastUpdateEntry(cache, UpdateIdEnum.ImageUpdate);
                        // Even without a time gap, an image-update entry lying strictly between
                        // the last event and this frame marks a break. An index equal to Count
                        // means no such entry.
                        if (index != cache.Count && _lastFrameEventTime < cache[index].First  && frame.GetTime() > cache[index].First)
                        {
                            discontinuous = true;
                        }
                    }

                    if (discontinuous)
                    {
                        // The gap starts one increment after the last event, or earlier at the
                        // first image update after the last event if that falls inside that
                        // increment. In the example above the interval is 1.05 s to 1.20 s.
                        TimeStamp scanTime = _lastFrameEventTime + _frameIncrement;
                        int index = DataModelBase.FindUpdateEntryAfter(cache, _lastFrameEventTime, UpdateIdEnum.ImageUpdate);
                        if (index < cache.Count)
                        {
                            if (cache[index].First > _lastFrameEventTime &&
                                cache[index].First < scanTime)
                            {
                                scanTime = cache[index].First;
                            }
                        }

                        TimeInterval timeInterval = new TimeInterval(scanTime, frame.GetTime());
                        frameBuffer.Discontinue.PushDiscontinuity(timeInterval);
                        result = true;
                    }
                }

                // Updated under the lock for every frame, whether or not a discontinuity was
                // found.
                _lastFrameEventTime = frame.GetTime();
                return result;
            }
        }

        /// <summary>
        /// Returns false when the frame is not newer than the buffer's last frame. A frame with
        /// exactly equal time is still appended; older frames are dropped without being released
        /// here.
        /// </summary>
        public bool FrameEvent(Frame frame)
        {
            bool frameOk = true;

            FrameBuffer frameBuffer = ModeRecord.RawInput.GetFrameBuffer();

            // Keek frames in chronological order pointed to by each ModeRecord.
            lock (frameBuffer.SyncRoot)
            {
                int totalFrames = frameBuffer.TotalFrames();
                if (totalFrames > 0 && frame.GetTime() <= frameBuffer.LastFrame().GetTime())
                {
                    frameOk = false;
                    // Logs the first ten errors (counts 0 to 9), then only every twentieth, e.g.
                    // 20, 40, 60.
                    if (++_frameEventErrors < 10 || _frameEventErrors % 20 == 0)
                    {
                        Logger.WriteLineWarning("stream {0}: ok={1}, err={2}, last:{3}  >=  new:{4}  frameAngle {5}",
                            DataSetNumber, _frameEventSuccesses, _frameEventErrors, _lastFrameEventTime, frame.GetTime(), frame.SAngle);
                    }
                    if (frame.GetTime() == frameBuffer.LastFrame().GetTime())
                    {
                        // Allow same time data to be appended.
                        frameBuffer.PushFrame(frame);
                        _frameEventSuccesses++;
                    }
                    // Do not add frames previous to current time.
                }
                else
                {
                    frameBuffer.PushFrame(frame);
                    _frameEventSuccesses++;
                }
            }
            // Runs outside the buffer lock and for every frame, including rejected ones.
            if (_trigPointEcgRecord != null) _trigPointEcgRecord.CacheTrigPoint(frame, FirstDataTime);
            LiveRecord liveRecord = ModeRecord.GetRecord() as LiveRecord;
            if (liveRecord != null)
            {
                try
                {
                    // Moves the record from either setup-ready state to ready-for-post-processing
                    // before firing the ImageReady callback. Any exception from the state change
                    // or callback is swallowed so it cannot break frame delivery.
                    if (liveRecord.ProcessState == FrameProcessState.FrameSetupReady ||
                        liveRecord.ProcessState == FrameProcessState.FirstFrameReady)
                    {
                        liveRecord.ProcessState = FrameProcessState.FrameForPostProcessReady;
                    }
                    liveRecord.DoTriggerCallback(UpdateIdEnum.ImageReady, ModeRecord, frame.FrameTime.Time);
                }
                catch { }
            }
            return frameOk;
        }

        /// <summary>
        /// Allocate a affiliate frame by main stream frame.
        /// </summary>
        /// <param name="time">Data time of frame, for one singal.</param>
        /// <param name="affiliateFrame"> The affiliate data to copy into the new frame.</param>
        /// <returns></returns>
        public Frame AllocateAffiliateFrame(TimeStamp time, AffiliateFrame affiliateFrame)
        {
            if (LiveQueueProcess.Stopped)
            {
                return null;
            }
            else
            {
                // Always sized from the main GridSize with the affiliate's own sample size and
                // type, whatever grid the affiliate came from.
                int byteCount = FrameBuffer.FrameSize(GridSize, affiliateFrame.SampleSize);
                IntPtr ptr = _frameManager.AllocateBlockInQueue(byteCount, ModeRecord.Kind().IsDoppler());
                if (ptr == IntPtr.Zero)
                {
                    Logger.WriteLineError("PostProcess.AllocateAffiliateFrame failed.");
                    return null;
                }

                Frame frame = _frameManager.AllocateFrame();
                FrameBuffer frameBuffer = ModeRecord.RawInput.GetFrameBuffer();
                frame.Initialize(ptr, byteCount, time, frameBuffer, GridSize, affiliateFrame.SampleSize, affiliateFrame.SampleType);

                double saValue = 0;
                // When DataId is not positive the lookup is skipped and the steering angle stays
                // 0.
                if(affiliateFrame.DataId > 0 && !ModeRecord.TryGetParameter(affiliateFrame.DataId, RecordParams.SA, out saValue, TimeStamp.LastTime))
                {
                }
                frame.SetSAngle(saValue, affiliateFrame.DataId);

                // The source stride is the aligned sample count times the sample size, while the
                // destination uses the new frame's own vector increment. One vector is copied per
                // beam.
                int vectorIncrementSize = VectorIncrementFromSize(GridSize.Samples, VectorAlignment) * affiliateFrame.SampleSize;
                Frame.CopyData(frame.FrameAddress(), frame.VectorIncrement, affiliateFrame.FrameAddress, vectorIncrementSize, GridSize.Beams);
                return frame;
            }
        }

        internal void CalculateFrameIncrement()
        {   
            // While the scan is paused the increment is set to the largest time value instead of
            // being derived from the frame rate.
            if(!ModeRecord.ScanPaused)
                _frameIncrement = new TimeStamp(1.0 / GetFrameRate());
            else
                _frameIncrement = TimeStamp.LastTime;
        }

        private double GetFrameRate()
        {
            return ModeRecord.GetParameter<double>(RecordParams.FrameRate, 0);
        }

        /// <summary>
        /// Estimates bytes per second for this stream. It returns 0 when the stream is triggered
        /// off, paused, has no known transfer direction, or has no frame rate.
        /// </summary>
        internal double GetTransferRate()
        {
            bool active;
            if (ModeRecord.TryGetParameter(RecordParams.TriggerOn, out active, TimeStamp.LastTime) && !active)
                return 0;  // ignore streams that are triggered to stop
            if (ModeRecord.ScanPaused)
                return 0;  // ignore streams that are ACQ paused

            var transferSampleType = ModeRecord.RawInput.GetParameter(DMParam.Direction, SampleTypeEnum.Unknown);
            if (transferSampleType == SampleTypeEnum.Unknown)
            {
                return 0;  // ignore streams that not sending data (unknown processing state)
            }

            double frameRate = GetFrameRate();
            if (frameRate == 0)
            {
                return 0;  // ignore streams that not sending data (frame rate not set)
            }

            int sampleSize = ModeRecord.RawInput.GetSampleSize();
            IVector3D gridSize;
            Frame lastFrame;
            // Flow modes with a buffered frame use that frame's grid; every other case reads the
            // grid size at the latest time.
            if (ModeRecord.Kind().IsFlow() &&
                ((lastFrame = ModeRecord.RawInput.GetFrameBuffer().LastFrame()) != null))
            {
                gridSize = lastFrame.GridSize;
            }
            else
            {
                gridSize = ModeRecord.RawInput.GetGridSize(TimeStamp.LastTime);
            }
                
            int frameSize = FrameBuffer.FrameSize(gridSize, sampleSize);
            double transferRate = frameSize * frameRate;
            // For 3D grids with more than one slice the rate is divided by Z. E.g. a 65536-byte
            // frame at 20 fps gives 1,310,720, and with Z = 4 it gives 327,680.
            if (gridSize.Dim == 3 && gridSize.Z > 1)
            {
                transferRate /= gridSize.Z;
            }
            // Rates below 0.00001 are logged and treated as 0.
            if (transferRate < 0.00001)
            {
                Logger.WriteLineWarning("TransferRate of Mode:{0} is too small.",ModeRecord.Kind());
                transferRate = 0;
            }

            return transferRate;
        }

        #endregion IPostProcess impl

        #region Calculate Size of Vector

        /// <summary>
        /// Returns bytes per sample. Only the two F32 Doppler types scale with the packet level, at
        /// 8 bytes per packet, so level 4 gives 32. Any type not listed throws
        /// NotSupportedException.
        /// </summary>
        internal static int SampleSizeFromType(SampleTypeEnum sampleType, int scanPacketLevel)
        {
            int sampleSize = 0;
            switch (sampleType)
            {
                case SampleTypeEnum.SampleType_BMode_U8:
                case SampleTypeEnum.SampleType_BMode_IQ8T8:
                    sampleSize = 1;
                    break;
                case SampleTypeEnum.SampleType_BMode_S16:
                case SampleTypeEnum.SampleType_BMode_IQ4T8:
                case SampleTypeEnum.SampleType_BMode_IQ8T2:
                case SampleTypeEnum.SampleType_BMode_IQ4T2:
                    sampleSize = 2;
                    break;
                case SampleTypeEnum.SampleType_BMode_IQ8T16:
                    sampleSize = 4;
                    break;
                case SampleTypeEnum.SampleType_ColorMode_U8:
                    sampleSize = 2;
                    break;
                case SampleTypeEnum.SampleType_ColorMode_S16:
                case SampleTypeEnum.SampleType_990_720:
                    sampleSize = 2;
                    break;
                case SampleTypeEnum.SampleType_PowerMode_F32:
                    sampleSize = 8*scanPacketLevel;
                    break;
                case SampleTypeEnum.SampleType_VelocityMode_F32:
                    sampleSize = 8*scanPacketLevel;
                    break;
                case SampleTypeEnum.SampleType_BMode_IQ16T8:
                    sampleSize = 8;
                    break;
                case SampleTypeEnum.SampleType_PowerMode_IQ8T2:
                    sampleSize = 4;
                    break;
                case SampleTypeEnum.SampleType_VelocityMode_IQ16T8:
                    sampleSize = 16;
                    break;
                default:
                    throw new NotSupportedException(string.Format("Invalid sample type {0}", sampleType));
            }

            return sampleSize;
        }

        internal static int VectorIncrementFromSize(int vectorSize, VectorAlignmentEnum vectorAlignment)
        {
            switch (vectorAlignment)
            {
                case VectorAlignmentEnum.AlignPower2:
                    // Rounds up to the next power of two, e.g. 100 becomes 128.
                    return (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)vectorSize);

                case VectorAlignmentEnum.Alignment4Bytes:
                    // Rounds up to a multiple of 4, e.g. 101 becomes 104 and 104 stays 104.
                    return (vectorSize + 3) & ~3;

                case VectorAlignmentEnum.Alignment8Bytes:
                    // Rounds up to a multiple of 8 and then applies a floor of 128 bytes, e.g. 101
                    // becomes 128 and 200 stays 200.
                    vectorSize = (vectorSize + 7) & ~7;
                    if (vectorSize < 128)
                        vectorSize = 128;
                    return vectorSize;

                // NoAlignment and any other value leave the size unchanged.
                default:
                    return vectorSize;
            }
        }

       #endregion
    }
}
