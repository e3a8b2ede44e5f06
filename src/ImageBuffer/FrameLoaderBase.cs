/*
 * Base for loaders that capture rendered frames during a replay. Subclasses attach
 * ManagerOnTissueRenderUpdated to the process manager's render event. Each callback copies, or
 * resizes, the newest cached frame into its own native array and appends it to Frames with its
 * time, under Locker. The public Dispose, GetFrames, Initilize and Clear delegate to abstract
 * hooks. ParseFrameLoadStrategy chooses between the preloading and on-demand subclasses from the
 * total frame size and the free physical memory.
 */
using System;
using System.Runtime.InteropServices;
using UtilityService;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.ImageBuffer
{
    public abstract class FrameLoaderBase : IFrameLoader, IDisposable
    {
        protected readonly object Locker = new object();
        /// <summary>
        /// Volatile, so render callbacks on other threads see a disposal made here.
        /// </summary>
        private volatile bool _isDisposed;

        protected FrameLoaderBase(IProcessManager processManager, ProcessingCache processingCache,
            IVector3D gridSize)
        {
            if (processManager == null) throw new ArgumentNullException(nameof(processManager));
            if (processingCache == null) throw new ArgumentNullException(nameof(processingCache));
            ProcessManager = processManager;
            ProcessingCache = processingCache;
            GridSize = gridSize;

            // Each entry owns its NativeArray. ClearFrames disposes the arrays before emptying the
            // list.
            Frames = new NotificationList<Tuple<NativeArray, TimeStamp>>();
        }

        protected IVector3D GridSize { get; }

        public bool FrameError { get; protected set; }

        public bool IsFrameProcessed { get; protected set; }

        protected NotificationList<Tuple<NativeArray, TimeStamp>> Frames { get; private set; }

        protected IProcessManager ProcessManager { get; private set; }

        protected ProcessingCache ProcessingCache { get; private set; }

        public static IFrameLoader ParseFrameLoadStrategy(IProcessManager processManager,
            ProcessingCache processCache,
            ulong totalFrameSize, IReadableList<double> frameTimes)
        {
            var memoryStatusEx = NativeMemory.GlobalMemoryStatus();
            IFrameLoader frameLoader;
            // Preloading is chosen only when the frames total under 1 GiB and at least 3 GiB would
            // remain free afterwards. For example, 512 MiB of frames needs more than 3.5 GiB
            // available.
            if (totalFrameSize < 1 * 1024 * 1024 * 1024UL &&
                memoryStatusEx.ullAvailPhys > totalFrameSize + 3UL * 1024 * 1024 * 1024) // Smaller than 1G byte and more than 3G byte of available memory remains
            {
                // Both strategies are built without motion compensation and with a zero grid size,
                // so the handler keeps each frame's native size.
                frameLoader = new LoadedFrameLoader(processManager, processCache, frameTimes, false, IVector3D.Zero);
            }
            else
            {
                frameLoader = new OnDemandFrameLoader(processManager, processCache, frameTimes, false, IVector3D.Zero);
            }

            return frameLoader;
        }

        public void Dispose()
        {
            // A second Dispose is a no-op.
            if (_isDisposed)
            {
                return;
            }

            // The flag is set before the frames are released, so later render callbacks return
            // early instead of adding to the cleared list.
            _isDisposed = true;
            ClearFrames();
            OnDispose();
        }

        public IReadableList<Tuple<NativeArray, TimeStamp>> GetFrames(TaskProxy taskProxy)
        {
            return OnGetFrames(taskProxy);
        }

        public void Initilize()
        {
            OnInitilize();
        }

        public void Clear()
        {
            OnClear();
        }

        protected void ManagerOnTissueRenderUpdated(object sender, EventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            lock (Locker)
            {
                // Takes the most recent cached frame. The frame is skipped if its time equals the
                // last stored entry, which prevents duplicates when the event fires again for the
                // same frame.
                var frame = ProcessingCache.GetFrame(TimeStamp.LastTime, false);
                if (frame != null && (Frames.Count == 0 || frame.FrameTime != Frames[Frames.Count - 1].Item2))
                {
                    NativeArray dstArray;
                    // A zero GridSize means no resizing. Otherwise frames of a different grid are
                    // resampled into a buffer sized by the target grid's area.
                    if (GridSize != IVector3D.Zero && frame.GridSize != GridSize)
                    {
                        dstArray = new NativeArray(GridSize.Area());
                        var clock = new CpuClock();
                        InteropWrapper.FrameResize(frame.FrameAddress(),
                            frame.GridSize,
                            dstArray.Start, GridSize);

                        Logger.ForceWriteLine("Sam, frame resize: {0}ms.", clock.TotalMilliSeconds);
                    }
                    else
                    {
                        // Same grid, or no target grid: the whole allocated frame is copied byte
                        // for byte.
                        dstArray = new NativeArray(frame.AllocatedSize());
                        NativeMemory.Copy(dstArray.Start, frame.FrameAddress(), dstArray.Length);
                    }

                    Frames.Add(new Tuple<NativeArray, TimeStamp>(dstArray, frame.FrameTime));
                }
            }
        }

        protected void ClearFrames()
        {
            // Takes the same lock as the render handler, so no frame is added while the list is
            // being disposed and cleared.
            lock (Locker)
            {
                foreach (var tuple in Frames)
                {
                    tuple.Item1.Dispose();
                }

                Frames.Clear();
            }
        }

        public abstract void Cancel();

        protected abstract void OnDispose();

        protected abstract void OnInitilize();

        protected abstract IReadableList<Tuple<NativeArray, TimeStamp>> OnGetFrames(TaskProxy taskProxy);

        protected abstract void OnClear();

        /// <summary>
        /// Native resize routine from the imaging library, taking source and destination pointers
        /// with their grid sizes.
        /// </summary>
        public static class InteropWrapper
        {
            [DllImport("PerfusionParameterImagingLib.dll", EntryPoint = "FrameResize")]
            public static extern bool FrameResize(IntPtr src, IVector3D srcSize, IntPtr dst, IVector3D dstSize);
        }
    }
}
