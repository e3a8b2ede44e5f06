/*
 * Loads every frame up front on a background task. OnInitilize clears old frames and starts
 * GetProcessedFrames on a named TaskManager. That task replays the frame times through the master
 * process manager while the base handler collects each rendered frame.
 * OnGetProcessedFramesFinished runs after the task: it discards the frames on cancellation or
 * failure and signals _framesReady. OnGetFrames blocks on that event, so GetFrames waits until a
 * load started by Initilize has finished.
 */
using System;
using System.Linq;
using System.Threading;
using UtilityService;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.ImageBuffer
{
    public class LoadedFrameLoader : FrameLoaderBase
    {
        private static string ReplayTaskManager = "FrameReplay";
        private readonly IReadableList<double> _frameTimes;
        private TaskManager _taskManager;
        /// <summary>
        /// Starts unsignaled. Only the finish callback sets it, so GetFrames blocks until a load
        /// ends.
        /// </summary>
        private readonly ManualResetEvent _framesReady;
        private bool _motionCompensation;

        public LoadedFrameLoader(IProcessManager processManager, ProcessingCache processingCache,
            IReadableList<double> frameTimes,
            bool motionCompensation,
            IVector3D gridSize) : base(processManager, processingCache, gridSize)
        {
            _frameTimes = frameTimes;
            _framesReady = new ManualResetEvent(false);
            FrameError = false;
            IsFrameProcessed = false;
            _motionCompensation = motionCompensation;
        }

        public override void Cancel()
        {
            if (_taskManager != null)
            {
                _taskManager.CancelAllTasks(true);
            }
        }

        protected override void OnDispose()
        {
            if (_taskManager != null)
            {
                _taskManager.CancelAllTasks(true);
                _taskManager.Close();
                _taskManager = null;
            }
        }

        protected override void OnInitilize()
        {
            // Reset before the load starts, so callers wait for this load and not a previous one.
            _framesReady.Reset();
            FrameError = false;
            IsFrameProcessed = false;
            ClearFrames();

            // The task manager is created once and reused by later loads. OnDispose closes it.
            if (_taskManager == null)
            {
                _taskManager = new TaskManager(ReplayTaskManager, ThreadPriority.Normal);
            }

            _taskManager.StartNewTaskProxy("LoadFrames", GetProcessedFrames, OnGetProcessedFramesFinished);
        }

        protected override IReadableList<Tuple<NativeArray, TimeStamp>> OnGetFrames(TaskProxy proxy)
        {
            // Waits without a timeout. Once signaled, Frames holds the full set, or is empty after
            // a cancel or failure.
            _framesReady.WaitOne();
            return Frames;
        }

        protected override void OnClear()
        {
        }

        protected void OnGetProcessedFramesFinished(TaskProxy proxy)
        {
            try
            {
                bool cleanFailedFrames = false;
                FrameError = false;
                // Cancellation discards the frames but is not reported as a frame error.
                if (proxy.IsCanceled)
                {
                    cleanFailedFrames = true;
                    Logger.WriteLineInfo("Task:{0} is canceled.", proxy.Name);
                }
                else if (proxy.Task.Exception != null)
                {
                    FrameError = true;
                    cleanFailedFrames = true;
                    Logger.WriteLineError("Task:{0} failed, exception: {1}.", proxy.Name, proxy.Task.Exception);
                }

                if (cleanFailedFrames)
                {
                    // Same locking and disposal as ClearFrames, so no render callback adds frames
                    // during the cleanup.
                    lock (Locker)
                    {
                        foreach (var tuple in Frames)
                        {
                            tuple.Item1.Dispose();
                        }

                        Frames.Clear();
                    }
                }
            }
            finally
            {
                // Runs even if the cleanup throws, so waiters in OnGetFrames are always released.
                IsFrameProcessed = true;
                _framesReady.Set();
            }
        }

        protected void GetProcessedFrames(TaskProxy proxy)
        {
            _framesReady.Reset();
            IsFrameProcessed = false;
            // Replay needs the master manager. A different manager type fails the cast, which
            // surfaces as a task exception.
            var manager = (IMasterProcessManager) ProcessManager;

            ProcessingCache.ExecuteFlushFrames();
            var cbi = manager.Record.Modes.FirstOrDefault(x => x.Kind().Description == N.CBI);
            if (cbi != null)
            {
                // Applies the loader's motion-compensation setting to the CBI mode, if present,
                // before replaying.
                manager.SetParameter(cbi, RecordParams.CbiMotionCompState, _motionCompensation);
            }

            // Frames are captured only while subscribed. The finally block detaches the handler
            // even when the replay throws.
            manager.TissueRenderUpdated += ManagerOnTissueRenderUpdated;
            try
            {
                manager.ReplayByShedule(_frameTimes, proxy.CancellTokenSource
                );
            }
            finally
            {
                manager.TissueRenderUpdated -= ManagerOnTissueRenderUpdated;
            }
        }
    }
}
