/*
 * Takes frames from the acquisition side, numbers and time-stamps them, and forwards each as a
 * FrameInfoMsg to TransferManager; it also applies acquisition parameter changes to the live
 * records. Frames come either by direct OnFrameData calls or as DMFrameContext records written
 * into a native ring of slots. InterruptSimu writes such records, and a receiver thread started by
 * Live scans the ring for slots carrying both marker values, drains consecutive ones through
 * OnFrameData, and zeroes each after use. _dmaMutex guards the frame counters, the stopped flag
 * and the ring position, while _inputSync serializes claims on simulation slots and buffer space.
 * Parameters arrive through OnSetParam and are applied at once, or buffered in a transaction
 * opened by TAG_BEGIN and applied at TAG_END. Live must run before frames are drained, and Stop or
 * Terminate sets _stopped and blocks until the receiver thread has left its loop.
 */
using Alsaren.Acq;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;
using Alsaren.ScanHq.ToHardware;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Alsaren.DataManager.Acq
{
    /// <summary>
    /// Wrap of capi/sapi for Acquisition.
    /// </summary>
    public class AcqAdapter : IAcqReceiver
    {
        /// <summary>
        /// save the lastframeadr and laskframeno
        /// </summary>
        public struct FrameInfoMsg
        {
            internal int DataNo;
            /// <summary>
            /// Counted per master stream, not per DataNo, so data ids that share a master get one
            /// common sequence starting at 0 after Live.
            /// </summary>
            internal int FrameNo;
            internal IntPtr FrameAddress;
            /// <summary>
            /// Time relative to the adapter's start time, plus the CPU clock reading taken when the
            /// tag was built.
            /// </summary>
            internal AcqAdapter.FrameTimeTag Timetag;
            internal int VolumeLocation;
            internal int FrameSize;
            internal int GridSizeX;
            internal int GridSizeY;
            internal int Focus;
            /// <summary>
            /// CPU clock reading taken when the frame was handled in OnFrameData, in the same clock
            /// as FrameTimeTag.Start.
            /// </summary>
            internal double StartTimeOnDM;
            internal AffiliateFrame[] AffiliateFrames;
        }

        /// <summary>
        /// Pairs a frame timestamp with the CPU clock value read when the tag is made; the static
        /// ErrorTime and Zero tags carry -1 as Start instead of a clock reading.
        /// </summary>
        public struct FrameTimeTag
        {
            // Use struct instead of class is for memory allocation optimization.
            internal TimeStamp Time;
            internal double Start;

            /// <summary>
            /// Create a new instance of frame timetag.
            /// Parameter timeTag is a timestamp offset from scan start time from master dsn.
            /// frame start measured by cpu, it is not from sdk system time.
            /// </summary>
            /// <param name="timeTag"></param>
            public FrameTimeTag(double timeTag)
            {
                // Start comes from the CPU clock at construction, so it records when the tag was
                // made, independent of timeTag.
                Start = CpuClock.Current;
                Time = new TimeStamp(timeTag);
            }

            public static FrameTimeTag ErrorTime = new FrameTimeTag
            {
                Time = TimeStamp.ErrorTime,
                Start = -1,
            };

            public static FrameTimeTag Zero = new FrameTimeTag
            {
                Time = TimeStamp.Zero,
                Start = -1,
            };
        }

        /// <summary>
        /// Lock with timeout and printing waiting information.
        /// </summary>
        private class Locker : IDisposable
        {
            /// <summary>
            /// Waits at most this long for the lock; on timeout construction still succeeds but no
            /// lock is held and Dispose does nothing.
            /// </summary>
            private const int TimeoutMilliseconds = 1000;
            private object _lock;
            //record start lock time
            private double _startTime;

            /// <summary>
            /// Create the time-information locker.
            /// </summary>
            /// <param name="syncLock"></param>
            public Locker(object syncLock)
            {
                _lock = syncLock;
                _startTime = CpuClock.Current;
                bool lockTaken = false;
                Monitor.TryEnter(_lock, TimeoutMilliseconds, ref lockTaken); //it is not care about if still fail, cause it is usually test only
                // Clearing _lock on timeout keeps Dispose from calling Monitor.Exit on a lock this
                // thread does not own.
                if (!lockTaken)
                {
                    Logger.WriteLineError(string.Format("[jsmith] LockOnUpdateTimetag TryEnter Lock failed {0} ms", TimeoutMilliseconds));
                    _lock = null;
                }
            }

            public void Dispose()
            {
                if (_lock != null)
                {
                    Monitor.Exit(_lock);
                    // CpuClock is in seconds, so this is milliseconds since construction, waiting
                    // time included; for example 0.15 s gives 150 ms, which is over 100 and gets
                    // logged.
                    double locktime = (CpuClock.Current - _startTime) * 1000;
                    if (locktime > 100) // unit is ms
                    {
                        Logger.WriteLineError(string.Format("[jsmith] LockOnUpdateTimetag spent : {0} ms", locktime));
                    }
                    // Nulling the field makes a second Dispose a no-op instead of a second
                    // Monitor.Exit.
                    _lock = null;
                }
            }
        }

        /// <summary>
        /// Raised with the data id for every frame that gets past the start-time check, before
        /// validation, so it also fires for frames that are then dropped for an invalid id.
        /// </summary>
        public event EventHandler<int> FrameArrived;

        /// <summary>
        /// protect lastframeadr, laskframeno buffer.
        /// </summary>
        private object _dmaMutex = new object();

        /// <summary>
        /// Addresses are indexed by data id and frame numbers by master stream id; both hold
        /// MaxDataNum entries, and OnFrameData drops frames whose ids fall outside that range.
        /// </summary>
        private readonly IntPtr[] _lastFrameAdr = new IntPtr[MaxDataNum];
        private readonly int[] _lastFrameNo = new int[MaxDataNum];

        // Prevent multiple threads trying to setup (e.g. change Doppler frequency) at the same time and to avoid setups happening
        // in the middle of a transaction (setup/update consistency).
        private object _inputSync = new object();

        /// <summary>
        /// Created on first access to Instance; RemoveInstance clears it so the next access builds
        /// a fresh adapter.
        /// </summary>
        private static AcqAdapter _instance;
        private readonly bool _allowDebugStop;
        private static bool _debugECGHardware = false;
        private double _dumpFirstScanFrameIntervalAsSeconds;

        private bool _hardwareChecked;
        private bool _hardwareReady;

        /// <summary>
        /// Environment.TickCount at the last invalid-id log; 0 means nothing has been logged yet.
        /// </summary>
        private int _lastTick;
        /// <summary>
        /// While true, the next frame other than data id 15 sets _startTime, and frame times are
        /// measured from it.
        /// </summary>
        private bool _setStartTime;
        /// <summary>
        /// Byte offset in the simulation buffer where the next simulated frame is copied.
        /// </summary>
        private int _simDataNextPos;
        private double _startTime;

        private bool _stopped;

        private readonly object _timeTagUpdatelocker = new object();

        public static AcqAdapter Instance => _instance ?? (_instance = new AcqAdapter());

        public bool Pause { get; set; }

        public double FrameTime { get; private set; }

        public double StartTime => _startTime;
        /// <summary>
        /// Upper bound, exclusive, for data ids and master stream ids, giving ids 0 to 31.
        /// </summary>
        private const int MaxDataNum = 32;
        private const double TicksPerSecond = 10000000;

        private double _lastLiveTime;

        /// <summary>
        /// Index of the last drained ring slot, used to detect skipped slots; -1 means no frame
        /// since Live.
        /// </summary>
        private int _lastFrameIndex;

        private const bool DebugApi = false;
        private bool DebugAcqCallback = false;

        /// <summary>
        /// SetSimpleParameterImpl returns SOk (-1) on success and ErrorCode (0) otherwise.
        /// </summary>
        private const int ErrorCode = 0;

        private const int SOk = -1;
        private const int SFalse = 0;

        /// <summary>
        /// Managed thread id of the caller that opened the current transaction; parameters from any
        /// other thread while it is open raise a DMException.
        /// </summary>
        private int _transactionCreatorThread;

        /////////////////////////////////////////////
        #region Transaction

        private Transaction _currentTransaction = null;
        /// <summary>
        /// Data id that opened the current transaction; 0 together with a null _currentTransaction
        /// means none is open.
        /// </summary>
        private int _id = 0;

        #endregion Transaction

        /////////////////////////////////////////////
        #region Multi-thread receiving

        private Thread _receiveThread;

        private bool _requestExit;
        /// <summary>
        /// Next ring slot a simulated frame is written to; wraps to 0 at _totalFrameContexts and is
        /// not reset by Live.
        /// </summary>
        private int _simuIndex;
        /// <summary>
        /// Ring slot where the receiver thread begins its next scan.
        /// </summary>
        private int _nextIndex = 0;

        /// <summary>
        /// Number of slots in the frame-context ring, from configuration with a default of 10000.
        /// </summary>
        private int _totalFrameContexts;

        /// <summary>
        /// Holds the ring of DMFrameContext records; it is allocated with 100 slots beyond
        /// _totalFrameContexts, but scanning and wrapping use only the first _totalFrameContexts.
        /// </summary>
        private NativeArray _frameContextBuffer;

        /// <summary>
        /// Slot offsets are computed from FrameContextSizeInBytes, while allocation and zeroing use
        /// _dataSize; both are the size of one DMFrameContext.
        /// </summary>
        private static int FrameContextSizeInBytes = Marshal.SizeOf(typeof(DMFrameContext));
        private static int _dataSize = Marshal.SizeOf(typeof(DMFrameContext));
        private NativeArray _simFrameBuffer;
        private bool _debugAcqAdapter;
        private int _framesAfterScanning = 0;
        private bool _logTopFramesAfterScanning = false;
        /// <summary>
        /// CPU time of the last frame received per stream, 0 meaning none yet; the receiver thread
        /// replaces the array each time it starts.
        /// </summary>
        private double[] _streamReceivedTimes = new double[MaxDataNum];

        #endregion Multi-thread receiving

        /// <summary>
        /// Reads the debug flags from configuration, clears the last-address table, and allocates
        /// and zeroes the ring so no slot starts with the marker values; with the default 10000
        /// contexts that is 10100 slots.
        /// </summary>
        private AcqAdapter()
        {
            _allowDebugStop = ResourceManager.GetValue("DataManagement", "AllowDebugStop", false);
            _debugECGHardware = ResourceManager.GetValue("ECG", "DebugEcgHardware", false);

            _dumpFirstScanFrameIntervalAsSeconds = ResourceManager.GetValue("DebugLog", "DumpFirstScanFrameIntervalAsSeconds", 0.0);

            for (int i = 0; i < MaxDataNum; i++)
            {
                _lastFrameAdr[i] = IntPtr.Zero;
            }

            DebugAcqCallback = ResourceManager.GetValue("DebugLog", "DebugAcqCallback", false);

            _totalFrameContexts = ResourceManager.GetValue("MiddleProcessing", "TotalFrameContexts", 10000);
            _frameContextBuffer = new NativeArray(((_totalFrameContexts + 100) * _dataSize));
            NativeMemory.MemZero(_frameContextBuffer.Start, _frameContextBuffer.Length);

            _debugAcqAdapter = ResourceManager.GetValue("DebugLog", "DebugAcqAdapter", false);
            _logTopFramesAfterScanning = ResourceManager.GetValue("DebugLog", "LogTopFramesAfterScanning", false);
        }

        /// <summary>
        /// get the master dsn for current dsn
        /// </summary>
        /// <param name="dsn"></param>
        /// <returns></returns>
        private AcqStreamId FindMasterDsn(int dsn)
        {
            // Maps a data id to the stream id of the live queue process's mode record; if there is
            // no process or mode record it returns Invalid, which the caller rejects along with
            // any id outside 0 to 31.
            var process = TransferManager.Instance.LiveQueueProcesss.FindProcess(dsn);
            if (process == null || process.ModeRecord == null) return AcqStreamId.Invalid;
            return process.ModeRecord.StreamId;
        }

        /// <summary>
        /// set the start time flag. set by stopreadframe()
        /// </summary>
        /// <param name="flush"></param>
        internal void Flush(bool flush)
        {
            // Only true arms the start-time capture; false leaves any pending capture as it is.
            if (flush)
            {
                _setStartTime = true;
            }
        }

        /// <summary>
        /// fake data while logsim.
        /// </summary>
        /// <param name="dsn"></param>
        /// <param name="address"></param>
        /// <param name="frameSize"></param>
        /// <param name="samples"></param>
        /// <param name="beams"></param>
        /// <param name="time"></param>
        /// <param name="volumePos"></param>
        /// <param name="affiliateFrames"></param>
        /// <param name="focus"></param>
        internal unsafe void InterruptSimu(int dsn, IntPtr address, int frameSize, int samples, int beams,
                    double time, int volumePos, AffiliateFrame[] affiliateFrames = null, int focus = 0)
        {
            // call from simulation.
            bool ecgHardwareData = _debugECGHardware && dsn == 15;
            // With ECG hardware debugging on, data id 15 only updates FrameTime and puts nothing
            // in the ring.
            if (ecgHardwareData)
            {
                FrameTime = time;
            }
            else
            {
                int simuIndex = 0;
                int bufPos = 0;
                IntPtr simBufferAddress = IntPtr.Zero;

                // Serializes concurrent simulator callers so each one claims its own ring slot and
                // its own region of the simulation buffer.
                lock (_inputSync)
                {
                    // The buffer is made on first use, 67108864 bytes (64 MiB) unless configured,
                    // and zeroed once.
                    if (_simFrameBuffer == null)
                    {
                        var frameBufferSize = ResourceManager.GetValue("MiddleProcessing", "FrameBufferSize", 67108864);
                        _simFrameBuffer = new NativeArray(frameBufferSize);
                        NativeMemory.MemZero(_simFrameBuffer.Start, _simFrameBuffer.Length);
                    }

                    // Claims the current slot and advances with wraparound; with 10000 slots, slot
                    // 9999 is followed by slot 0.
                    simuIndex = _simuIndex++; //Note: get the simuindex
                    if (!(_simuIndex < _totalFrameContexts))
                    {
                        _simuIndex = 0;
                    }

                    // Restarts at offset 0 unless the frame fits with room to spare; for a buffer
                    // of 100 bytes at position 60, a 40-byte frame gives 100, not below 100, so it
                    // is copied to offset 0 over older data.
                    if (!(_simDataNextPos + frameSize < _simFrameBuffer.Length))
                    {
                        _simDataNextPos = 0;
                    }

                    bufPos = _simDataNextPos;
                    _simDataNextPos += frameSize;
                    // ok to pass null as frame data
                    simBufferAddress = _simFrameBuffer.Start.Add(bufPos);
                    NativeMemory.Copy(simBufferAddress, address, frameSize);
                }

                // Both Mask and Mask2 set to the marker value tell the receiver thread the slot is
                // filled; Index carries the slot number for the receiver's gap check.
                var frameContext = new DMFrameContext
                {
                    Mask = 0x7F007F7E,
                    Mask2 = 0x7F007F7E,
                    Index = simuIndex,
                    stream = dsn,
                    timetag = time,
                    frameAddress = simBufferAddress,
                    frameSize = frameSize,
                    volumePos = volumePos,
                    GridSizeY = beams,
                    GridSizeX = samples,
                    Focus = focus
                };
                // The record is copied into the slot at simuIndex times the record size; the ring
                // itself is not zeroed here, since the receiver clears each slot after draining
                // it.
                var bytePtr = (byte*)_frameContextBuffer.Start;
                IntPtr valuePtr = new IntPtr(&frameContext);
                IntPtr contextPtr = new IntPtr(bytePtr + (simuIndex * FrameContextSizeInBytes));

                NativeMemory.Copy(contextPtr, valuePtr, FrameContextSizeInBytes);
            }
        }

        /// <summary>
        /// The hardware query runs once and its result is cached; ReCheckHardwareReady clears the
        /// flag so the next call queries again.
        /// </summary>
        internal bool IsHardwareAvailable()
        {
            if (!_hardwareChecked)
            {
                _hardwareChecked = true;
                Logger.WriteLineInfo("Check whether hardware is ready");
                _hardwareReady = ((ToHardwareIF)ToHardwareImpl.Instance).IsTargetPresent();
                Logger.WriteLineInfo("hardware ready is {0}", _hardwareReady);
            }

            return _hardwareReady;
        }

        /// <summary>
        ///  transit into Live state.
        /// </summary>
        public void Live()
        {
            // Resets the frame counters and ring position under _dmaMutex and zeroes the ring so
            // records left from earlier are not drained, then starts the receiver thread.
            lock (_dmaMutex)
            {
                _stopped = false;

                _lastLiveTime = CpuClock.Current;

                _nextIndex = 0;
                _lastFrameIndex = -1; // This is used to expect next valid frame index, should be reset when Live is called
                Array.Fill(_lastFrameNo, -1); // so the first frame is number 0, as DataPostProcess expects
                NativeMemory.MemZero(_frameContextBuffer.Start, _frameContextBuffer.Length);
                // Perf improvement : create thread only on Live mode.
                _receiveThread = ThreadManager.Create("MidProcessReceiver", OnReceiveData, null, ThreadPriority.Highest);

                Logger.ForceWriteLineIf(_debugAcqAdapter, "AcqAdapter.Live");
            }
        }

        /// <summary>
        /// callback of the dma driver as soon as new fram data available.
        /// </summary>
        /// <param name="dataId"></param>
        /// <param name="time"></param>
        /// <param name="frameAddress"></param>
        /// <param name="frameSize"></param>
        /// <param name="samples"></param>
        /// <param name="beams"></param>
        /// <param name="volumePos"></param>
        /// <param name="affiliateFrames"></param>
        public void OnFrameData(int dataId, double time, System.IntPtr frameAddress, int frameSize, int samples, 
                int beams, int volumePos, AffiliateFrame[] affiliateFrames = null)
        {
            // Direct callers supply no slot index or focus, so both are passed as 0.
            OnFrameData(dataId, time, frameAddress, frameSize, samples, beams, volumePos, 0, affiliateFrames);
        }

        private void OnFrameData(int dataId, double time, System.IntPtr frameAddress, int frameSize,
                    int samples, int beams, int volumePos, int index, AffiliateFrame[] affiliateFrames = null, int focus = 0)
        {
            try
            {
                // The first frame after the flag is set defines time zero; data id 15 frames
                // arriving while it is set return here and are not forwarded at all.
                if (_setStartTime)
                {
                    if (dataId == 15) return; //ECG frame may come before regular frames

                    _startTime = time;
                    _setStartTime = false;
                    Logger.ForceWriteLineIf(DebugAcqCallback, "OnFrameData.SetStartTime, DataId:{0}, time:{1}.", dataId, time);
                }

                //Fire event before locking so client, e.g RemoteSideAdaptor can update statistics w/o being disturbed by copier/processor etc..
                FrameArrived?.Invoke(this, dataId);

                // Held across the counter updates and the Transfer call; the receiver thread
                // already holds this monitor when it calls in, which works because Monitor locks
                // are re-entrant.
                lock (_dmaMutex)
                {
                    //somehow, master DSN is -1 which means the process is not created!?
                    int masterDsn = (int)FindMasterDsn(dataId);
                    // No live process for this id, or an id past the frame counters, so no counter
                    // exists for it. The frame is dropped, and the error is logged at most once a
                    // second.
                    if (masterDsn < 0 || masterDsn >= MaxDataNum || dataId >= MaxDataNum) // Can be -1, 55, or other unexpected numbers from some acq bugs
                    {
                        int currentTick = Environment.TickCount;
                        if (_lastTick == 0 || currentTick - _lastTick > 1000) // reduce the print frequency, only once on 1 second interval
                        {
                            // Is an error in some cases
                            Logger.WriteLineError("AcqAdapter.OnFrameData, invalid dataId {0}", dataId);
                            _lastTick = currentTick;
                        }
                        return;
                    }

                    if (!_stopped)
                    {
                        if (
                            _dumpFirstScanFrameIntervalAsSeconds > 0  &&
                            (CpuClock.Current - _lastLiveTime) < _dumpFirstScanFrameIntervalAsSeconds )
                        {
                            Logger.ForceWriteLine("OnFrameData[{3}]-ID:{0}, cpu:{1:F3}, dataTime:{2:F3}", dataId, CpuClock.Current, time, index);
                        }

                        // Counters advance only while not stopped; for example, two data ids
                        // sharing master 3 receive numbers 0, 1, 2 in their combined arrival
                        // order.
                        _lastFrameNo[masterDsn]++;
                        _lastFrameAdr[dataId] = frameAddress;
                    }

                    bool ecgHardwareData = _debugECGHardware && dataId == 15;
                    if (!_stopped)
                    {
                        // Time relative to the captured start; for example a start of 12.0 and a
                        // frame at 12.5 give 0.5, while a negative result is logged and the tag's
                        // Time is set to zero.
                        var thisFrame = time - _startTime;
                        FrameInfoMsg frameInfo = new FrameInfoMsg
                        {
                            DataNo = dataId,
                            FrameNo = _lastFrameNo[masterDsn],
                            FrameAddress = _lastFrameAdr[dataId],
                            Timetag = new FrameTimeTag(thisFrame), //frame time!
                            VolumeLocation = volumePos,
                            FrameSize = frameSize,
                            GridSizeY = beams,
                            GridSizeX = samples,
                            AffiliateFrames = affiliateFrames, //cbi
                            StartTimeOnDM = CpuClock.Current,   //need cpuclock instead of systemclock
                            Focus = focus
                        };
                        if (thisFrame < 0)
                        {
                            Logger.WriteLineError("OnFrameData, Error FrameTime:{0}, DataId:{1}", thisFrame, dataId);
                            frameInfo.Timetag.Time = TimeStamp.Zero;
                        }

                        // When enabled, the first 100 frames after the receiver thread starts are
                        // logged at error level; the counter is reset only in OnReceiveData.
                        if (_logTopFramesAfterScanning)
                        {
                            if (_framesAfterScanning < 100)
                            {
                                Logger.WriteLineError("OnFrameData Top 100 frame-{0}: frameTime {1} dataId {2} beams {3} samples {4} VolumeLocation {5}",
                                _framesAfterScanning, thisFrame, dataId, beams, samples, volumePos);
                                _framesAfterScanning++;
                            }
                        }
                        
                        // Frame data is handed on while _dmaMutex is still held, so frames are
                        // numbered and transferred in one order.
                        TransferManager.Instance.Transfer(frameInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported but not rethrown, so the calling driver
                // thread or receiver loop keeps running.
                Logger.WriteLineError("AcqAdapter 1(id:{0}, time:{1}). ex:{2}", dataId, time, ex);
                IExceptionReporter service = ServiceManager.Instance.GetService<IExceptionReporter>();
                service?.ReportCriticalException(ex);
            }
        }

        /// <summary>
        /// called by test only.
        /// </summary>
        internal static void RemoveInstance()
        {
            _instance = null;
        }

        public void ResetSystemCounter()
        {
            _setStartTime = true;
        }

        public void Stop()
        {
            // Set before taking the lock so the receiver thread's unlocked loop checks see it
            // quickly; it is set again under the lock for callers that synchronize on _dmaMutex.
            _stopped = true;
            lock (_dmaMutex)
            {
                _stopped = true;
                Logger.ForceWriteLineIf(_debugAcqAdapter, "AcqAdapter.Stop");
            }
            // The wait has no timeout and the receiver thread takes _dmaMutex to leave its loop,
            // so Stop must not be called while holding _dmaMutex.
            if (_receiveThread != null)
            {
                // No timeout. It will terminate itself if _stopped == true
                ThreadManager.WaitFor(_receiveThread, Timeout.Infinite); // wait forever until the thread completes.
                _receiveThread = null;
            }
        }

        public void Erase()
        {
            Logger.ForceWriteLineIf(_debugAcqAdapter, "AcqAdapter.Erase");
            // Zeroes every slot, which drops any frames not yet drained; this is done without
            // taking _dmaMutex.
            NativeMemory.MemZero(_frameContextBuffer.Start, _frameContextBuffer.Length);
        }

        public void UpdateLiveTime()
        {
            // Restarts the window in which OnFrameData dumps early frames when
            // DumpFirstScanFrameIntervalAsSeconds is positive.
            _lastLiveTime = CpuClock.Current;
        }

        /// <summary>
        /// called when lives-time update
        /// </summary>
        /// <returns></returns>
        IDisposable IAcqReceiver.LockOnUpdateTimetag()
        {
            // The lock is released when the returned object is disposed; if it cannot be taken
            // within a second, the object holds nothing and disposing it does nothing.
            return new Locker(_timeTagUpdatelocker);
        }

        /// <summary>
        /// check if the hardware is ready
        /// </summary>
        public bool IsHardwareReady => IsHardwareAvailable();

        /// <summary>
        /// re-check if the hardware is ready
        /// </summary>
        public void ReCheckHardwareReady()
        {
            _hardwareChecked = false;
        }

        /// <summary>
        /// Formats int, float, double and string arrays for the parameter log; any other value,
        /// including null, is returned unchanged.
        /// </summary>
        private object DumpValue(object value)
        {
            if (value == null) return value;

            var v1 = value as int[];
            if (v1 != null)
            {
                return DumpArray(v1);
            }

            var v2 = value as float[];
            if (v2 != null)
            {
                return DumpArray(v2);
            }

            var v3 = value as double[];
            if (v3 != null)
            {
                return DumpArray(v3);
            }

            var v4 = value as string[];
            if (v4 != null)
            {
                return DumpArray(v4);
            }
            return value;
        }

        /// <summary>
        /// Shows the count and at most the first 8 elements; for example {1, 2, 3} gives "count:3
        /// &lt;1 2 3 &gt;".
        /// </summary>
        private string DumpArray<T>(T[] values)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("count:{0} <", values.Length);
            for (int i = 0; i < Math.Min(8, values.Length); i++)
            {
                sb.AppendFormat("{0} ", values[i]);
            }
            sb.Append(">");
            return sb.ToString();
        }

        /// <summary>
        /// Returns true only when a model is given and InnerSetParameter reports success; a null
        /// model simply yields false.
        /// </summary>
        private bool PassParameter(DataModelBase dataModelBase, ParamCategoryEnum category, RecordParams name, object value, TimeStamp time)
        {
            bool dataset = false;
            if (dataModelBase != null)
            {
                ParameterAccessStatus status = dataModelBase.InnerSetParameter(category, name, value, time, false);

                if (DataModelBase.Succeeded(status)) dataset = true;
            }
            return dataset;
        }

        /// <summary>
        /// The live record's own id maps to the live record itself; any other id maps to the first
        /// mode whose data ids contain it, and null is logged, with an optional debugger break.
        /// </summary>
        private DataModelBase GetObjectFromId(int id)
        {
            DataModelBase dataModel;
            if (id == LiveRecord.Id)
            {
                dataModel = Factory.LiveRecord;
            }
            else
            {
                //note: it is questionable, why get first matched mode? such mode can keep only 1 mode instance?
                dataModel = Factory.LiveRecord.Modes.FirstOrDefault(x => ((LiveModeRecord)x).ContainsDataId(id));
            }

            // !!! DM Debug break 9 !!!
            if (dataModel == null)
            {
                Logger.WriteLineError("DM Debug break 9");
                // set Resource/Tools/DebugBreaks/DMCriticalError to true in debug.ini
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {
                    Debugger.Break();
                }
            }
            return dataModel;
        }

        /// <summary>
        /// Routes one parameter by name: TAG_BEGIN opens a transaction, TAG_END applies it,
        /// ECG_TRACE goes to the ECG trace, and anything else is applied at once or buffered in the
        /// open transaction. Only an applied parameter or transaction can return SOk; a begin or a
        /// buffered value returns ErrorCode because succeed stays false.
        /// </summary>
        private int SetSimpleParameterImpl(int id, ParamCategoryEnum category, RecordParams name, object value)
        {
            bool succeed = false;
            if (name == RecordParams.TAG_BEGIN) // Begin transaction.
            {
                // A begin while another transaction is open is refused, so transactions do not
                // nest.
                if (_currentTransaction != null || _id != 0)
                {
                    Logger.WriteLineErrorIf(false, "SetSimpleParameterImpl 1({0}, {1})", _currentTransaction, _id);
                    return ErrorCode;
                }

                _currentTransaction = new Transaction(true, 60);
                _currentTransaction.SetIsAcqTransaction();
                _transactionCreatorThread = Thread.CurrentThread.ManagedThreadId;
                _id = id;
            }
            else if (name == RecordParams.TAG_END) // End transaction.
            {
                // A mismatched id does not stop the end; the transaction is applied to the model
                // for the id passed here.
                if (_id != id)
                {
                    Logger.WriteLineErrorIf(false, "SetSimpleParameterImpl. wrong id.{0} {1}", _id, id);
                }

                if (_currentTransaction == null)
                {
                    Logger.WriteLineErrorIf(false, "SetSimpleParameterImpl. Shall not do transaction");
                    return ErrorCode;
                }

                DataModelBase dataModelBase = GetObjectFromId(id);
                LiveModeRecord modeRecord = dataModelBase as LiveModeRecord;

                // The record's lock is held while the transaction is applied, so other record
                // updates do not interleave with it.
                using (WaitFor.Create(dataModelBase?.GetRecord().GetLock(), WaitKindEnum.WaitForObject))
                {
                    try
                    {
                        // No record or mode holds the id: the finally below drops the transaction.
                        if (dataModelBase == null) return ErrorCode;
                        Logger.WriteLineInfo("AcqAdapter.DoTransaction");

                        if (modeRecord != null)
                        {
                            // The mode's own stream applies at LastTime; any other data id in the
                            // mode applies at the mode's current time.
                            TimeStamp time = TimeStamp.LastTime;
                            if ((int) modeRecord.StreamId != id)
                            {
                                time = modeRecord.CurrentTime;
                            }

                            succeed = modeRecord.UpdateAcqParam(id, category, RecordParams.AcqTransaction, _currentTransaction, time);

                            // The callback receives a shallow copy that is disposed right after,
                            // while the original is disposed in the finally block.
                            Transaction transaction = _currentTransaction.ShallowCopy();
                            modeRecord.OnAcqParameterCallBack(category, name, transaction,
                                modeRecord.LastTransactionTime, id);
                            transaction.Dispose();
                        }
                        else
                        {
                            // A model that is not a live mode, such as the live record itself,
                            // takes the whole transaction through SetTransaction.
                            ParameterAccessStatus txnStatus =
                                dataModelBase.SetTransaction(_currentTransaction,
                                    TimeStamp.LastTime);
                            succeed = DataModelBase.Succeeded(txnStatus);
                        }
                    }
                    finally
                    {
                        // State is cleared however TAG_END ends, so a failed transaction doesn't
                        // keep the next begin out.
                        _currentTransaction.Dispose();
                        _currentTransaction = null;
                        _id = 0;
                    }
                }
            }
            else if (name == RecordParams.ECG_TRACE)
            {
                // Requires a live mode holding the id and goes straight to that record's ECG
                // trace, outside any open transaction.
                ModeRecord modeRecord = Factory.LiveRecord.Modes.FirstOrDefault(x => x is LiveModeRecord liveModeRecord && liveModeRecord.ContainsDataId(id));
                if (modeRecord == null) return ErrorCode;

                DataModelBase dataModelBase = GetObjectFromId(id);
                LiveModeRecord liveMode = dataModelBase as LiveModeRecord;

                using (WaitFor.Create(dataModelBase.GetRecord().GetLock(), WaitKindEnum.WaitForObject))
                {
                    if (liveMode != null)
                    {
                        TraceRecord trace = liveMode.Record.GetTrace("ECG");
                        trace.SetParameter(name, value, TimeStamp.LastTime);
                    }
                }
            }
            else
            {
                // With no transaction open the value applies at once; the mode's post-process gets
                // first claim, and a value it takes never reaches the model or the callback.
                if (_currentTransaction == null)
                {
                    DataModelBase dataModelBase = GetObjectFromId(id);
                    using (WaitFor.Create(dataModelBase.GetRecord().GetLock(), WaitKindEnum.WaitForObject))
                    {
                        bool processed = false;
                        LiveModeRecord liveMode = dataModelBase as LiveModeRecord;
                        if (liveMode != null)
                        {
                            processed = liveMode.PostProcess.UpdateFrameSpec(name, value);
                        }

                        if (!processed)
                        {
                            succeed = PassParameter(dataModelBase, category, name, value, TimeStamp.LastTime);

                            if (liveMode != null)
                            {
                                liveMode.OnAcqParameterCallBack(category, name, value, liveMode.CurrentTime, id);
                            }
                        }
                    }
                }
                else
                {
                    // Buffered values may only come from the thread that opened the transaction; a
                    // DMException from another thread is caught and reported by OnSetParam.
                    if (_transactionCreatorThread != Thread.CurrentThread.ManagedThreadId)
                    {
                        throw new DMException(ApiError.TheClientCanOnlyBeConnectToOneServer, _transactionCreatorThread, Thread.CurrentThread.ManagedThreadId);
                    }

                    // Held in the transaction until TAG_END applies it.
                    _currentTransaction.SetParameter(category, name, value);

                }
            }
            return succeed ? SOk : ErrorCode;
        }

        public void OnSetParam(int id, RecordParams name, object value)
        {
            // Every parameter arriving here uses the Ultraset category; SetSimpleParameterImpl's
            // return code is not used, and exceptions are logged and reported instead of
            // propagating.
            ParamCategoryEnum category = ParamCategoryEnum.ParamCategoryUltraset;

            try
            {
                var setParamName = name;
                if (DebugAcqCallback)
                {
                    Logger.ForceWriteLine("AcqCall:OnAcqSetSimpleParameter({0}, {1}, {2}, {3})", id, category, setParamName.ToDebug(), DumpValue(value));
                }
                SetSimpleParameterImpl(id, category, setParamName, value);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("OnAcqSetSimpleParameter({0},{1},{2},{3}) failed. ex:\r\n{4}\r\n", id, category, name, value, ex);
                IExceptionReporter service = ServiceManager.Instance.GetService<IExceptionReporter>();
                service?.ReportCriticalException(ex);
            }
        }

        /// <summary>
        /// Start of the slot ring; any DMFrameContext record written there with both markers set is
        /// drained by the receiver thread.
        /// </summary>
        public IntPtr DMFrameContextAddress => _frameContextBuffer.Start;

        /// <summary>
        /// Receiver thread body: under _dmaMutex it scans for a marked slot, drains consecutive
        /// marked slots, then releases the lock and polls up to 500 ms for the next slot. It
        /// returns once _stopped is seen.
        /// </summary>
        private unsafe uint OnReceiveData(object arg)
        {
            _streamReceivedTimes = new double[MaxDataNum];

            IRuntimePerformance perf = ServiceManager.Instance.GetService<IRuntimePerformance>();
            DMFrameContext* frameContext = (DMFrameContext*)_frameContextBuffer.Start;
            _framesAfterScanning = 0;
            while (!_stopped)
            {
                int currentTicks = Environment.TickCount;
                int probedSlots = 0;
                int drainedFrames = 0;
                // Defaults to the expected slot, which is what the wait at the end of the loop
                // checks when the scan finds nothing.
                DMFrameContext* context = frameContext + _nextIndex;
                lock (_dmaMutex)
                {
                    if (_stopped)
                    {
                        break;
                    }

                    int i = 0;
                    for (i = 0; (!_stopped) && (i < _totalFrameContexts); i++)
                    {
                        // The scan starts at _nextIndex and wraps, so a writer whose slot counter
                        // differs from _nextIndex, as after Live, is still found; with 10000
                        // slots, _nextIndex 9998 and i 3 probe slot 1.
                        DMFrameContext* tmp = frameContext + ((_nextIndex + i) % _totalFrameContexts);
                        if (tmp->Mask == 0x7F007F7E && tmp->Mask2 == 0x7F007F7E)
                        {
                            context = tmp;
                            _nextIndex = ((_nextIndex + i) % _totalFrameContexts);
                            break;
                        }

                        probedSlots++;
                    }

                    // No marked slot anywhere in the ring: sleep 1 ms; continue leaves the lock
                    // block, releasing the monitor, before the next pass.
                    if (i >= _totalFrameContexts)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    // Drains slots in ring order until one lacks the markers, so a run of frames
                    // is handled in one lock hold.
                    while (!_stopped && context->Mask == 0x7F007F7E && context->Mask2 == 0x7F007F7E)
                    {
                        Logger.ForceWriteLineIf(_debugAcqAdapter, "AcqAdapter.OnFrameData[{0}]({1},{2:F4})), localIndex:{3}, loops:{4},{5}",
                                        context->Index, context->stream, context->timetag, _nextIndex, probedSlots, drainedFrames);

                        // record stream callback time as performance tracing of dataflow start time.
                        if (perf != null)
                        {
                            double current = CpuClock.Current;
                            int dataId = context->stream;
                            // Reports the interval since the stream's previous frame in ms; the
                            // first frame of a stream reports a fixed 20.
                            if (dataId >= 0 && dataId < _streamReceivedTimes.Length)
                            {
                                if (_streamReceivedTimes[dataId] == 0)
                                {
                                    _streamReceivedTimes[dataId] = current;
                                    perf.Report($"ReceiveData[{dataId}]", 20, true);
                                }
                                else
                                {
                                    double last = _streamReceivedTimes[dataId];
                                    _streamReceivedTimes[dataId] = current;
                                    perf.Report($"ReceiveData[{dataId}]", (current - last) * 1000, true);
                                }
                            }
                        }

                        AffiliateFrame[] affiliateFrames = null;
                        // A non-zero CBI address becomes one affiliate frame carrying that address
                        // and the context's sample size.
                        if (context->frameAddressCBI != IntPtr.Zero)
                        {
                            affiliateFrames = new[]
                            {
                            new AffiliateFrame
                            {
                                FrameAddress = context->frameAddressCBI,
                                SampleSize = context->sampleSize,
                                DataId = -1,
                                TimeOffset = 0.000005,
                                SampleType = SampleTypeEnum.Bit16,
                            }
                        };
                        }

                        OnFrameData(context->stream, context->timetag, context->frameAddress, context->frameSize, context->GridSizeX,
                            context->GridSizeY, context->volumePos, context->Index, affiliateFrames, context->Focus);

                        var currentIndex = context->Index;
                        // Slot indices must rise by one, or go from the last slot to 0; with 10000
                        // slots, 9999 then 0 passes, while 5 then 7 is logged.
                        if (_lastFrameIndex != -1)
                        {
                            if (
                                ((currentIndex == 0) && (_lastFrameIndex != _totalFrameContexts - 1)) ||
                                ((currentIndex != 0) && ((currentIndex - _lastFrameIndex) != 1))
                                )
                            {
                                Logger.WriteLineErrorIf(!_stopped, "AcqAdapter.Frame[{0}].Inconsist. {1}-{2}, time:{3}",
                                    context->stream, _lastFrameIndex, currentIndex, context->timetag);
                            }
                        }
                        _lastFrameIndex = currentIndex;

                        // Clearing the slot removes both markers, so the slot is not drained twice
                        // and a writer can fill it again.
                        NativeMemory.MemZero(new IntPtr(context), _dataSize); // use context type to calc.

                        _nextIndex++;
                        if (!(_nextIndex < _totalFrameContexts))
                        {
                            _nextIndex = 0;
                        }

                        context = frameContext + _nextIndex;
                        drainedFrames++;
                    }
                }

                // Logs loop passes that held _dmaMutex for a second or more, with the probe and
                // drain counts.
                int spentTime = Environment.TickCount - currentTicks;
                if (spentTime >= 1000)
                {
                    Logger.WriteLineError("OnReceiveData slow, loop1:{0}, loop2:{1}, spent time: {2} ms",
                        probedSlots, drainedFrames, spentTime);
                }

                int start = Environment.TickCount;
                // Polls only Mask2 of the next expected slot, giving up after 500 ms so the next
                // pass can rescan the whole ring.
                while (!_stopped && (context->Mask2 != 0x7F007F7E) && (Environment.TickCount - start < 500))
                {
                    Thread.Sleep(1);
                }
            }

            return 0;
        }

        public void Terminate()
        {
            // Does nothing if no receiver thread is running; unlike Stop, it sets _stopped without
            // taking _dmaMutex before waiting.
            if (_receiveThread != null)
            {
                _stopped = true;
                ThreadManager.WaitFor(_receiveThread, Timeout.Infinite); // wait forever until the thread completes.
                _receiveThread = null;
                Logger.ForceWriteLineIf(_debugAcqAdapter, "AcqAdapter.Terminate");
            }
        }

        void IAcqReceiver.EndQuickUpdate(int id)
        {
            // Ids that resolve to something other than a live mode, including the live record
            // itself or nothing, are ignored here.
            DataModelBase data = GetObjectFromId(id);
            LiveModeRecord liveMode = data as LiveModeRecord;
            if (liveMode != null)
            {
                // prevent running into quickupdate enabled.
                liveMode.LiveSetup(false);

                // Prevent abnormal slide display.
                if (liveMode.IsFlow())
                {
                    var lRecord = liveMode.Record as LiveRecord;
                    LiveQueueProcess liveQueueProcess = lRecord?.GetLiveQueueProcess();
                    liveQueueProcess?.ResetFrameSlideBuffer();
                }
            }
        }
    }
}
