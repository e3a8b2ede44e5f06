/*
 * Loads frames synchronously on the caller's thread every time GetFrames is called. PreGetFrams
 * clears the previous frames, applies the CBI motion-compensation setting and replays the frame
 * times while the base handler collects the rendered frames. Failures are logged and reported
 * through FrameError instead of being thrown. Cancellation happens only through the proxy's token,
 * since Cancel does nothing.
 */
using System;
using System.Linq;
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
    public class OnDemandFrameLoader : FrameLoaderBase
    {
        private readonly IReadableList<double> _frameTimes;
        private bool _motionCompensation;

        public OnDemandFrameLoader(IProcessManager processManager, ProcessingCache processingCache,
            IReadableList<double> frameTimes,
            bool motionCompensation,
            IVector3D gridSize) : base(processManager, processingCache, gridSize)
        {
            _frameTimes = frameTimes;
            _motionCompensation = motionCompensation;
        }

        public override void Cancel()
        {
        }

        protected override void OnDispose()
        {
        }

        protected override void OnInitilize()
        {
        }

        protected override void OnClear()
        {
            IsFrameProcessed = false;
            FrameError = false;
            ClearFrames();
        }

        protected override IReadableList<Tuple<NativeArray, TimeStamp>> OnGetFrames(TaskProxy proxy)
        {
            // Each call runs a new replay. Frames from the previous call are disposed first.
            PreGetFrams(proxy);
            return Frames;
        }

        private void PreGetFrams(TaskProxy proxy)
        {
            IsFrameProcessed = false;
            FrameError = false;
            // The cast is outside the try, so a non-master manager throws to the caller without
            // setting FrameError.
            var manager = (IMasterProcessManager) ProcessManager;
            try
            {
                ClearFrames();
                ProcessingCache.ExecuteFlushFrames();
                var cbi = manager.Record.Modes.FirstOrDefault(x => x.Kind().Description == N.CBI);
                if (cbi != null)
                {
                    manager.SetParameter(cbi, RecordParams.CbiMotionCompState, _motionCompensation);
                }

                manager.TissueRenderUpdated += ManagerOnTissueRenderUpdated;
                manager.ReplayByShedule(_frameTimes, proxy.CancellTokenSource);
            }
            catch (Exception e)
            {
                // Frames collected before the failure remain in Frames.
                FrameError = true;
                Logger.WriteLineError("Exception when load frame, detail {0}", e);
            }
            finally
            {
                // Detaches the handler on every path and marks processing done, even after an
                // error.
                manager.TissueRenderUpdated -= ManagerOnTissueRenderUpdated;
                IsFrameProcessed = true;
            }
        }
    }
}
