using System.Threading.Tasks;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Render;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class LiveJobTests
    {
        [Fact]
        public void FedFramesAreReadBackByteForByteAfterFreeze()
        {
            var r = LiveJob.Run(5);
            Assert.Equal(new[] { 0, 0.0625, 0.125, 0.1875, 0.25 }, r.Times);
            Assert.Equal(r.FedChecksum, r.ReadChecksum);
            Assert.Equal(5, r.ImageReadyCount);
            Assert.False(r.Record.GetParameter(RecordParams.IsLive, true));
        }

        [Fact]
        public void RealTimeHandlerOutputLandsInTheBuffer()
        {
            var r = LiveJob.Run(3, true);
            Assert.Equal(3, r.HandledFrames);
            Assert.Equal(3, r.Times.Length);
            Assert.Equal(r.FedChecksum, r.ReadChecksum);
        }

        [Fact]
        public void ProcessingCacheAndFrameCacheReadBackTheFedBytes()
        {
            var cache = LiveJob.Run(3).Mode.RawInput;
            Assert.Equal(new TimeStamp[] { 0, 0.0625, 0.125 }, cache.GetFrameTimes(0, 1));
            Frame[] frames = cache.GetFrames(new TimeInterval(0.0625, 0.125));
            Assert.Equal(LiveJob.FrameBytes(1), LiveJob.Bytes(cache.GetFrame(0.0625)));
            Assert.Contains(frames, f => f.FrameTime == 0.125);
            using (var fc = new FrameCache(cache.GetFrame(0.125), true))
            using (fc.ToBytes(out byte[] content))
            using (var back = FrameCache.LoadFrom(content))
            {
                var bytes = new byte[LiveJob.Samples * LiveJob.Beams];
                System.Runtime.InteropServices.Marshal.Copy(back.FrameData, bytes, 0, bytes.Length);
                Assert.Equal(LiveJob.FrameBytes(2), bytes);
                Assert.Equal(0.125, (double)back.FrameTime);
            }
        }

        [Fact]
        public void FrameWithStaleTimeIsDropped()
        {
            var r = LiveJob.Run(new[] { 0, 0.125, 0.0625 });
            Assert.Equal(new[] { 0, 0.125 }, r.Times);
        }

        // Mends: the frame spec sent in a mode transaction reaches the post process (TAG_END).
        [Fact]
        public void ModeTransactionIsApplied()
        {
            var r = LiveJob.Run(1);
            Assert.Equal(SampleTypeEnum.SampleType_BMode_U8, r.Mode.PostProcess.SampleType);
            Assert.Equal(new IVector3D(LiveJob.Samples, LiveJob.Beams), r.Mode.PostProcess.GridSize);
        }

        // AlignPower2 gave a zero source stride, so no byte was copied.
        [Fact]
        public void AlignPower2FramesAreCopied()
        {
            var r = LiveJob.Run(new[] { 0, 0.0625 }, false, VectorAlignmentEnum.AlignPower2);
            Assert.Equal(r.FedChecksum, r.ReadChecksum);
        }

        // Growing the discontinuity queue compared entries with an Equals that recursed forever.
        [Fact]
        public void DiscontinuityQueueGrowsPastItsFirstCapacity()
        {
            var controller = new DiscontinueController(new FrameBuffer(null, false));
            for (int i = 0; i < 12; i++)
            {
                controller.PushDiscontinuity(new TimeInterval(i, i + 0.5));
            }
            controller.Do(RecordParams.DiscontinuityList, out object count, 0, new TimeInterval(0, 20));
            Assert.Equal(12, count);
        }

        // A discontinuity starting inside the last one stretched a copy of the last one.
        [Fact]
        public void OverlappingDiscontinuityStretchesTheLastOne()
        {
            var controller = new DiscontinueController(new FrameBuffer(null, false));
            controller.PushDiscontinuity(new TimeInterval(1, 2));
            controller.PushDiscontinuity(new TimeInterval(1.5, 3));
            controller.Do(RecordParams.DiscontinuityPrevious, out object last, 2.5);
            Assert.Equal(new TimeInterval(1, 3), last);
        }

        // The stop marker was dropped when the queue was full, and receivers waited forever.
        [Fact]
        public void StopReachesTheReceiverOfAFullQueue()
        {
            var queue = new DataQueue<int>(1, "test");
            queue.Send(new DataStatus<int>(7));
            queue.Stop();
            Assert.Equal(7, queue.Receive(true).Data);
            var stop = Task.Run(() => queue.Receive(true));
            Assert.True(stop.Wait(2000));
            Assert.Equal(TransferStatus.Stop, stop.Result.Status);
        }
    }
}
