using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.Collections;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using UtilityService;

namespace HostExample
{
    /// <summary>
    /// Replay frame loaders on the frozen record. The chain's output (each drawn frame,
    /// copied into the mode's processing cache) is collected by the loader the strategy picks, and
    /// by each loader kind made directly with a smaller target grid; a dispose mid-load stops it.
    /// </summary>
    public static class FrameLoaderJob
    {
        public static readonly IVector3D Grid = new IVector3D(LiveJob.Samples / 2, LiveJob.Beams / 2);

        public class Collected
        {
            public string Kind;
            public List<double> Times = new List<double>();
            public List<byte[]> Frames = new List<byte[]>();
            public long Checksum;
        }

        public class FrameLoaderResult
        {
            public ProcessJob.ProcessResult Process;
            public double[] FrameTimes;
            public long RecordChecksum;
            public string SmallChoice;
            public string LargeChoice;
            public Collected Chosen;
            public Collected Loaded;
            public Collected OnDemand;
            public int AfterDispose;
        }

        public static FrameLoaderResult Run(bool print = true)
        {
            var r = new FrameLoaderResult { Process = Replayable(5) };
            var pm = (IProcessManager)r.Process.Master;
            ProcessingCache output = r.Process.Mode.ProcessingOutput;
            FrameBuffer fb = r.Process.Mode.RawInput.GetFrameBuffer();
            r.FrameTimes = LiveJob.FrameTimes(fb);
            var times = new VList<double>();
            foreach (double t in r.FrameTimes)
            {
                times.Add(t);
                r.RecordChecksum = r.RecordChecksum * 31 + LiveJob.Checksum(LiveJob.Bytes(fb.GetFrame(t)));
            }

            ulong total = (ulong)(times.Count * LiveJob.Samples * LiveJob.Beams);
            using (var loader = FrameLoaderBase.ParseFrameLoadStrategy(pm, output, total, times))
            {
                r.SmallChoice = loader.GetType().Name;
                r.Chosen = Load(loader);
            }
            using (var large = FrameLoaderBase.ParseFrameLoadStrategy(pm, output, 1UL << 30, times))
            {
                r.LargeChoice = large.GetType().Name;
            }
            using (var loaded = new LoadedFrameLoader(pm, output, times, false, Grid))
            {
                r.Loaded = Load(loaded);
            }
            using (var onDemand = new OnDemandFrameLoader(pm, output, times, false, Grid))
            {
                r.OnDemand = Load(onDemand);
            }
            // Disposed on the replay's own thread when the second frame is drawn.
            var disposed = new OnDemandFrameLoader(pm, output, times, false, IVector3D.Zero);
            r.AfterDispose = Load(disposed, r.Process.Display, 2).Frames.Count;

            if (print)
            {
                Console.WriteLine("frame loaders: strategy picks {0} for {1} bytes, {2} for 1 GiB; record checksum {3}",
                    r.SmallChoice, total, r.LargeChoice, r.RecordChecksum);
                string grid = " at grid " + Grid.X + "x" + Grid.Y;
                foreach (var (c, how) in new[] { (r.Chosen, " (picked)"), (r.Loaded, grid), (r.OnDemand, grid) })
                {
                    Console.WriteLine("frame loaders: {0}{1} collected {2} frames of {3} bytes at [{4}], checksum {5}",
                        c.Kind, how, c.Frames.Count, c.Frames.Count > 0 ? c.Frames[0].Length : 0, string.Join(", ", c.Times), c.Checksum);
                }
                Console.WriteLine("frame loaders: disposed after 2 of {0} frames, then holds {1}", times.Count, r.AfterDispose);
            }
            return r;
        }

        /// <summary>
        /// The process job's master on the frozen record, paused, without its slave; each frame the
        /// display unit draws during a loader's replay (on the loader's thread or the job's task
        /// thread, not on the render work's own redraws) is written to the mode's processing
        /// output, as a processing chain does.
        /// </summary>
        public static ProcessJob.ProcessResult Replayable(int frames)
        {
            var p = ProcessJob.Run(frames, false);
            ((IProcessManager)p.Master).CineController.Pause();
            p.Master.RemoveSlave(p.Slave);
            p.Display.FrameDrawn += t =>
            {
                string thread = Thread.CurrentThread.Name;
                if (thread == "FrameReplay" || thread == nameof(FrameLoaderJob))
                {
                    Output(p.Mode, t);
                }
            };
            return p;
        }

        /// <summary>Copies the record's frame at the drawn time into the processing output.</summary>
        private static void Output(ModeRecord mode, double time)
        {
            Frame frame = mode.RawInput.GetFrame(new TimeStamp(time));
            Frame copy = mode.ProcessingOutput.CreateFrame(frame.FrameTime, frame.GridSize, SampleTypeEnum.SampleType_BMode_U8);
            byte[] bytes = LiveJob.Bytes(frame);
            Marshal.Copy(bytes, 0, copy.FrameAddress(), bytes.Length);
            mode.ProcessingOutput.GetFrameBuffer().InsertFrame(copy, true);
        }

        /// <summary>
        /// Initialises the loader and reads its frames in a task, as a caller does; with a display,
        /// the loader is disposed when that display has drawn disposeAt frames.
        /// </summary>
        public static Collected Load(IFrameLoader loader, ExampleDisplayUnit display = null, int disposeAt = 0)
        {
            int drawn = 0;
            Action<double> dispose = t =>
            {
                if (++drawn == disposeAt)
                {
                    loader.Dispose();
                }
            };
            if (display != null)
            {
                display.FrameDrawn += dispose;
            }
            var c = new Collected { Kind = loader.GetType().Name };
            var tasks = new TaskManager(nameof(FrameLoaderJob), ThreadPriority.Normal);
            var done = new ManualResetEventSlim();
            loader.Initilize();
            tasks.StartNewTaskProxy("GetFrames", (Action<TaskProxy>)(p =>
            {
                foreach (var f in loader.GetFrames(p))
                {
                    var bytes = new byte[f.Item1.Length];
                    Marshal.Copy(f.Item1.Start, bytes, 0, bytes.Length);
                    c.Frames.Add(bytes);
                    c.Times.Add((double)f.Item2);
                    c.Checksum = c.Checksum * 31 + LiveJob.Checksum(bytes);
                }
            }), p => done.Set());
            done.Wait(5000);
            tasks.Close();
            if (display != null)
            {
                display.FrameDrawn -= dispose;
            }
            return c;
        }
    }
}
