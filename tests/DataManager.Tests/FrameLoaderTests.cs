/*
 * Tests the frame loaders against a replayable job. The first test runs one job and checks which
 * loader kind is picked for a small and a large load, then compares each loader's frames with the
 * record's own frames, resized to the job's grid where a grid is given. The other two replay a
 * record: a render time listed twice must give its frame once, and a LoadedFrameLoader disposed
 * during its preload must end with no frames.
 */
using System.Linq;
using Alsaren.Collections;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Memory;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class FrameLoaderTests
    {
        /// <summary>
        /// Frame n of the live job at the job's grid by nearest neighbour: every second sample of
        /// every second beam.
        /// </summary>
        private static byte[] Resized(int n)
        {
            byte[] src = LiveJob.FrameBytes(n);
            var grid = FrameLoaderJob.Grid;
            var dst = new byte[grid.X * grid.Y];
            for (int b = 0; b < grid.Y; b++)
            {
                for (int s = 0; s < grid.X; s++)
                {
                    // Nearest neighbour at half resolution: destination row b, column s reads
                    // source row 2b, column 2s; for b = 1, s = 3 that is src[2 * Samples + 6].
                    dst[b * grid.X + s] = src[2 * b * LiveJob.Samples + 2 * s];
                }
            }
            return dst;
        }

        [Fact]
        public void OnePlayCollectsTheRecordsFramesResizedWhereAGridIsGiven()
        {
            var r = FrameLoaderJob.Run(false);
            ulong total = 5 * LiveJob.Samples * LiveJob.Beams;
            // The small load gets the loaded kind only when free physical memory exceeds five full
            // frames plus 3 GiB (3UL << 30 bytes); otherwise, and for the large load, the
            // on-demand kind is expected.
            bool roomy = NativeMemory.GlobalMemoryStatus().ullAvailPhys > total + (3UL << 30);
            Assert.Equal(roomy ? nameof(LoadedFrameLoader) : nameof(OnDemandFrameLoader), r.SmallChoice);
            Assert.Equal(nameof(OnDemandFrameLoader), r.LargeChoice);
            Assert.Equal(r.FrameTimes, r.Chosen.Times);
            Assert.Equal(r.RecordChecksum, r.Chosen.Checksum);
            Assert.Equal(Enumerable.Range(0, 5).Select(n => LiveJob.FrameBytes(n)), r.Chosen.Frames);
            Assert.Equal(Enumerable.Range(0, 5).Select(Resized), r.Loaded.Frames);
            Assert.Equal(Enumerable.Range(0, 5).Select(Resized), r.OnDemand.Frames);
            // Nothing may stay allocated once the loaders are disposed.
            Assert.Equal(0, r.AfterDispose);
        }

        [Fact]
        public void ARepeatedRenderOfOneFrameAddsItOnce()
        {
            var p = FrameLoaderJob.Replayable(3);
            // 0.0625 appears twice, so the loader must yield two distinct times, not three frames.
            var times = new VList<double> { 0.0625, 0.0625, 0.125 };
            using (var loader = new OnDemandFrameLoader((IProcessManager)p.Master, p.Mode.ProcessingOutput, times, false, IVector3D.Zero))
            {
                Assert.Equal(new[] { 0.0625, 0.125 }, FrameLoaderJob.Load(loader).Times);
            }
        }

        [Fact]
        public void DisposeDuringAPreloadCancelsTheReplayAndLeavesNoFrames()
        {
            var p = FrameLoaderJob.Replayable(5);
            var times = new VList<double> { 0, 0.0625, 0.125, 0.1875, 0.25 };
            int drawn = 0;
            p.Display.FrameDrawn += t => drawn++;
            var loader = new LoadedFrameLoader((IProcessManager)p.Master, p.Mode.ProcessingOutput, times, false, IVector3D.Zero);
            // Exactly two frames are drawn before the load returns empty, and the loader still
            // reports its frames as processed.
            Assert.Empty(FrameLoaderJob.Load(loader, p.Display, 2).Frames);
            Assert.Equal(2, drawn);
            Assert.True(loader.IsFrameProcessed);
        }
    }
}
