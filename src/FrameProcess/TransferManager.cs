/*
 * Single shared entry point that passes acquisition frame messages to the current
 * LiveQueueProcess. The instance is built on first access to Instance. Its constructor sizes
 * live-queue memory from resource settings, chosen by physical memory size when configured, and
 * creates one LiveQueueProcess. Transfer drops messages unless the state is Running, a current
 * process is set and DataNo is not negative. It also reports latency, size and rate figures.
 * Destroy disposes the instance so the next access builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.FrameProcess
{
    internal class TransferManager : IAcqControl, IDisposable
    {

        /// <summary>
        /// Target of Transfer; while null every frame message is logged and dropped.
        /// </summary>
        internal LiveQueueProcess CrrentProcess { get; set; }
        public LiveQueueProcess LiveQueueProcesss { get; private set; }

        /// <summary>
        /// The setter logs only real changes.
        /// </summary>
        protected DataTransferState State
        {
            get { return _state; }
            private set
            {
                if (_state != value)
                {
                    Logger.WriteLineInfoIf(_debugTransferManager, "TransferManager.State changed by thread:{0} (from:{1} to {2})",
                        Thread.CurrentThread.Name, (int)_state, value);
                    _state = value;
                }
            }
        }

        private DataTransferState _state;
        //In future : Create New Record List, not only record.
        private List<LiveRecord> _liveRecords = new List<LiveRecord>();

        /// <summary>
        /// Memory sizes use 1024000 bytes per MB throughout. With an LiveQueueMemorySln setting of
        /// S and about 16 GB physical, m = 16 / 4 = 4, so sections ImageMemory_S_16, _12, _8 and _4
        /// are tried in that order. The first section that exists overrides both sizes. Below 4 GB
        /// only _4 is tried.
        /// </summary>
        private TransferManager()
        {
            Logger.WriteLineInfo(@"Initializing");
            if (_instance != null) { return; }
            State = DataTransferState.Running;
            long defaultMemory = (long)ResourceManager.GetValue("ImageMemory", "LiveQueueMemorySize", 68.0);
            long defaultTenderMemory = (long)ResourceManager.GetValue("ImageMemory", "LiveQueueMemorySizeTender", 0.0);

            ITendManager tm = ServiceManager.Instance.GetService<ITendManager>();
            bool isTender = tm != null && tm.IsTendMode;

            MEMORYSTATUSEX memsts = NativeMemory.GlobalMemoryStatus();
            ulong totalPhysicalSizeInMB = memsts.ullTotalPhys/1024000;

            Logger.WriteLineInfo("Prealloc. OS Memory: Total physical:{0} MB, Available Physical:{1} MB, Available Virtual:{2} MB",
                                 totalPhysicalSizeInMB,
                                 memsts.ullAvailPhys / 1024000,
                                 memsts.ullAvailVirtual / 1024000
                                 );

            string physMem = ResourceManager.GetValue("ImageMemory", "LiveQueueMemorySln", string.Empty);
            if (!string.IsNullOrEmpty(physMem))
            {
                int totalPhysicalSizeInGB = (int) (totalPhysicalSizeInMB / 1000);
                int sizeInGB = 4;

                int m = Math.Max(1, totalPhysicalSizeInGB/sizeInGB);
                string r = string.Empty;
                for (; m > 0; m--)
                {
                    r = string.Format(CultureInfo.InvariantCulture, "ImageMemory_{0}_{1}", physMem, m * sizeInGB);
                    IList<KeyValuePair<string, string>> setting = ResourceManager.AppSetting(r);
                    if (setting != null && setting.Count > 0)
                    {
                        defaultMemory = (long)ResourceManager.GetValue(r, "LiveQueueMemorySize", (double)defaultMemory);
                        defaultTenderMemory = (long)ResourceManager.GetValue(r, "LiveQueueMemorySizeTender", (double)defaultTenderMemory);
                        break;
                    }
                }

            }
            // Tend mode adds the extra tender memory to the base size.
            if (isTender)
            {
                defaultMemory += defaultTenderMemory;
            }
            // E.g. the default 68 MB becomes 69,632,000 bytes.
            long defaultMemoryInBytes = defaultMemory * 1024000;
            SetLiveQueueProcess("LiveProcess", defaultMemoryInBytes);

            Logger.ForceWriteLine("Prealloc. OS Memory: Total physical: {0} MB. LiveQueueMemorySize:{1} MB",
                                 totalPhysicalSizeInMB,
                                 defaultMemoryInBytes/1024000
                                 );
        }

        #region singleton

        /// <summary>
        /// Built on first access.
        /// </summary>
        internal static TransferManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TransferManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// After this, the next Instance access constructs a fresh manager.
        /// </summary>
        internal static void Destroy()
        {
            if (_instance != null)
            {
                _instance.Dispose();
                _instance = null;
            }
        }

        #endregion

        #region protected methods
        /// <summary>
        /// Disposes the live queue process and removes the AcqAdapter instance.
        /// </summary>
        public void Dispose()
        {
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "TransferManager disposing");
            if (LiveQueueProcesss != null)
            {
                LiveQueueProcesss.Dispose();
                LiveQueueProcesss = null;
            }
            AcqAdapter.RemoveInstance();
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "TransferManager disposed");
        }
		
        private void SetLiveQueueProcess(string name, long sizeInBytes)
        {
            LiveQueueProcesss = new LiveQueueProcess(this, name);
            LiveQueueProcesss.SetMemory(sizeInBytes);
        }

        #endregion

        #region Public Methods

        internal void Release(LiveRecord mg)
        {
            // Removing a record not in the list does nothing.
            _liveRecords.Remove(mg);
        }

        public void InsertRecord(LiveRecord m)
        {
            _liveRecords.Add(m);
        }

        /// <summary>
        /// LastMsgTime is updated before the current process handles the message, so it changes
        /// even when that transfer fails.
        /// </summary>
        internal void Transfer(AcqAdapter.FrameInfoMsg msg)
        {
            if (State != DataTransferState.Running)
            {
                return;
            }

            if (CrrentProcess == null)
            {
                Logger.WriteLineInfo("Got a frame event when current QueueProcess is null");
                return;
            }

            if (msg.DataNo < 0)
            {
                return;
            }
            Frame frame = null;
            LastMsgTime = (double)msg.Timetag.Time;
            IRuntimePerformance perf = ServiceManager.Instance.GetService<IRuntimePerformance>();
            // Start point for the latency reported below.
            CpuClock now = CpuClock.Now;
            if (!CrrentProcess.Transfer(msg, out frame))
            {
                return;
            }

            if (perf != null)
            {
                int tid = ThreadManager.GetCurrentThreadNativeId();
                double latency = now.TotalMilliSeconds;
                
                perf.Report(string.Format("DoDataTransferOnThread[{0}]:Time",tid), latency, true);
                perf.Report(string.Format("DoDataTransferMem(KB)OnThread[{0}]", tid), (frame.AllocatedSize() / 1024.0), true);
                if (_clock == null)
                {
                    _clock = new CpuClock();
                }
                // The static counter and clock give a rate over about 100 frames, e.g. 101 frames
                // in 2 s reports 50.5 FPS; both reset afterwards.
                if (_counter > 100)
                {
                    perf.Report(string.Format("DoDataTransferSpeed(FPS)OnThread[{0}]", tid), _counter / _clock.TotalSeconds, true);
                    _counter = 0;
                    _clock = new CpuClock();
                }
                _counter++;
            }
        }
		
		#endregion

        #region private static field

        private static TransferManager _instance;
        private static bool _debugTransferManager;
        /// <summary>
        /// Static, so the counts are shared by every instance and survive Destroy.
        /// </summary>
        private static int _counter;
        private static CpuClock _clock;

        #endregion

        internal double LastMsgTime { get; private set; }
    }
}
