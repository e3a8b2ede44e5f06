using System;
using System.IO;
using System.Threading.Tasks;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.DataManager.Acq;
using Alsaren.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Render;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class LiveJobTests
    {
        // The frame spec sent in a mode transaction reaches the post process (TAG_END).
        [Fact]
        public void FedFramesAreReadBackByteForByteAfterFreeze()
        {
            var r = LiveJob.Run(5);
            Assert.Equal(new[] { 0, 0.0625, 0.125, 0.1875, 0.25 }, r.Times);
            Assert.Equal(r.FedChecksum, r.ReadChecksum);
            Assert.Equal(5, r.ImageReadyCount);
            Assert.False(r.Record.GetParameter(RecordParams.IsLive, true));
            Assert.Equal(SampleTypeEnum.SampleType_BMode_U8, r.Mode.PostProcess.SampleType);
            Assert.Equal(new IVector3D(LiveJob.Samples, LiveJob.Beams), r.Mode.PostProcess.GridSize);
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
        public void ProcessingCacheReadsBackTheFedBytes()
        {
            var cache = LiveJob.Run(3).Mode.RawInput;
            Assert.Equal(new TimeStamp[] { 0, 0.0625, 0.125 }, cache.GetFrameTimes(0, 1));
            // An interval before all frames gave every frame.
            Assert.Empty(cache.GetFrameTimes(-2, -1));
            Frame[] frames = cache.GetFrames(new TimeInterval(0.0625, 0.125));
            Assert.Equal(LiveJob.FrameBytes(1), LiveJob.Bytes(cache.GetFrame(0.0625)));
            Assert.Contains(frames, f => f.FrameTime == 0.125);
            // An interval after a frame whose geometry ends before it moved the first index past
            // the last frame, which was then read.
            var fb = cache.GetFrameBuffer();
            fb.SetValidTo(0.125, TimeStamp.LastTime, 0.15);
            Assert.False(fb.GetVectors(new TimeInterval(0.2, 0.3), new VectorContainer(), IntervalHandlingEnum.BeyondInterval, GeomChangeEnum.UseGeomChanges));
        }

        [Fact]
        public void FrameWithStaleTimeIsDropped()
        {
            var r = LiveJob.Run(new[] { 0, 0.125, 0.0625 });
            Assert.Equal(new[] { 0, 0.125 }, r.Times);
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

        // GetTransferRate asked the raw input for its sample type under a name it doesn't answer,
        // and read the int frame rate as a double with no conversion, so the rate (and the live
        // buffer time made from it) was 0.
        [Fact]
        public void LiveBufferTimeComesFromTheTransferRate()
        {
            var r = LiveJob.Run(1);
            r.Mode.SetParameter(RecordParams.FrameRate, 16);
            Assert.Equal(6 * 1024000 / (2048 * 16.0), (double)r.Mode.RawInput.GetParameter(RecordParams.LiveBuffersTime, TimeStamp.Zero));
        }

        // Init gave the Tissue2D default sample type under a name UpdateFrameSpec ignores, so a
        // frame spec without one dropped every frame.
        [Fact]
        public void Tissue2DFramesLandWithoutASampleTypeInTheFrameSpec()
        {
            Host.Start();
            var mode = (LiveModeRecord)LiveRecord.Create().CreateModeRecord(AcqStreamId.TissueQA, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            LiveJob.Transact((int)mode.StreamId, RecordParams.TransGridSize, new IVector3D(LiveJob.Samples, LiveJob.Beams));
            Assert.Equal(1, Feed(mode, LiveRecord.Id).RawInput.GetFrameBuffer().TotalFrames());
        }

        // The public OnFrameData dropped its affiliate frames.
        [Fact]
        public void AffiliateFramesOfTheDirectFramePathLand()
        {
            var r = LiveJob.Run(new[] { 0, 0.0625 }, affiliates: true);
            Assert.Equal(new[] { 0, 0.03125, 0.0625, 0.09375 }, r.Times);
            Assert.Equal(r.FedChecksum, r.ReadChecksum);
        }

        // The acquisition's frame counter ran on across live runs (and started at 1), so the post
        // process, which expects 0 at every start, logged a mismatch.
        [Fact]
        public void EveryLiveRunNumbersItsFramesFromZero()
        {
            var err = Console.Error;
            var log = new StringWriter();
            var level = Logger.LogLevel;
            Console.SetError(log);
            Logger.LogLevel = LogLevelEnum.Warning;
            try
            {
                LiveJob.Run(2);
                LiveJob.Run(2);
            }
            finally
            {
                Console.SetError(err);
                Logger.LogLevel = level;
            }
            Assert.DoesNotContain("*** expect", log.ToString());
        }

        // Switching the live queue to another record disposed the old record's processes but kept
        // finding them, so the new record's frames landed in the old record's mode.
        [Fact]
        public void FramesOfTheNextLiveRecordLandInItsOwnMode()
        {
            Host.Start();
            var first = LiveRecord.Create();
            var mode = (LiveModeRecord)first.CreateModeRecord(AcqStreamId.TissueQA, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            LiveJob.Transact((int)mode.StreamId, RecordParams.TransGridSize, new IVector3D(LiveJob.Samples, LiveJob.Beams));
            var other = LiveJob.Run(2, true);
            // Live on the first record disposes the other record's real-time process.
            var run = Task.Run(() => Feed(mode, first));
            Assert.True(run.Wait(5000));
            Assert.Equal(1, mode.RawInput.GetFrameBuffer().TotalFrames());
            Assert.Equal(2, other.Mode.RawInput.GetFrameBuffer().TotalFrames());
        }

        // The ring dropped the frame that starts where the reused block ends, which doesn't
        // overlap it: the 6,144,000-byte ring has 93 slots of 256x256 frames, and kept 92.
        [Fact]
        public void TheLiveRingKeepsAFrameInEachOfItsSlots()
        {
            var r = LiveJob.NewResult();
            var mode = (LiveModeRecord)r.Record.CreateModeRecord(AcqStreamId.TissueQA, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            LiveJob.Transact((int)mode.StreamId, RecordParams.TransGridSize, new IVector3D(256, 256));
            LiveJob.Transact(LiveRecord.Id, RecordParams.ImagingModeType, 1);
            AcqAdapter.Instance.Live();
            LiveJob.Feed((int)mode.StreamId, LiveJob.PeriodTimes(100), n => new byte[256 * 256], 256, 256, n => r.ImageReadyCount > n);
            var times = LiveJob.FrameTimes(mode.RawInput.GetFrameBuffer());
            Assert.Equal(93, times.Length);
            Assert.Equal(7 * LiveJob.Period, times[0]);
        }

        // A frame the real-time handler threw on was rethrown on the worker thread, which ended
        // it, and the process with it.
        [Fact]
        public void AFrameTheRealTimeHandlerThrowsOnIsSkippedAndTheNextLands()
        {
            var r = LiveJob.NewResult();
            var mode = (LiveModeRecord)r.Record.CreateModeRecord(AcqStreamId.TissueQA, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            mode.RealtimeProcessing += (s, m) =>
            {
                if (m.Description == DataManageUpdate.ProcessFrame && r.HandledFrames++ == 0) throw new InvalidOperationException();
            };
            LiveJob.Transact((int)mode.StreamId, RecordParams.TransGridSize, new IVector3D(LiveJob.Samples, LiveJob.Beams));
            LiveJob.Transact(LiveRecord.Id, RecordParams.ImagingModeType, 1);
            AcqAdapter.Instance.Live();
            LiveJob.Feed((int)mode.StreamId, LiveJob.PeriodTimes(2), n => LiveJob.FrameBytes(n), LiveJob.Samples, LiveJob.Beams,
                n => n == 0 ? r.HandledFrames > 0 : r.ImageReadyCount > 0);
            Assert.Equal(new[] { LiveJob.Period }, LiveJob.FrameTimes(mode.RawInput.GetFrameBuffer()));
        }

        // A frame of a stream past the 32 frame counters indexed past them and was reported as a
        // critical exception; it is dropped as an invalid id.
        [Fact]
        public void AFrameOfAStreamPastTheFrameCountersIsDroppedAsInvalid()
        {
            var r = LiveJob.NewResult();
            var stream = (int)AcqStreamId.Werewolf + 10;
            r.Record.CreateModeRecord((AcqStreamId)stream, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            LiveJob.Transact(stream, RecordParams.TransGridSize, new IVector3D(LiveJob.Samples, LiveJob.Beams));
            LiveJob.Transact(LiveRecord.Id, RecordParams.ImagingModeType, 1);
            AcqAdapter.Instance.Live();
            var err = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                LiveJob.Feed(stream, new[] { 0.0 }, n => LiveJob.FrameBytes(n), LiveJob.Samples, LiveJob.Beams, n => true,
                    (n, src, length) => ((IAcqReceiver)AcqAdapter.Instance).OnFrameData(stream, LiveJob.StartTime, src, length, LiveJob.Samples, LiveJob.Beams, 0));
            }
            finally
            {
                Console.SetError(err);
            }
            Assert.DoesNotContain("AcqAdapter 1(", log.ToString());
        }

        // A pause taken back before the queue went live stayed pending, and Live() paused.
        [Fact]
        public void APauseTakenBackBeforeLiveIsNotApplied()
        {
            var queue = new LiveQueueProcess(TransferManager.Instance, "pause");
            queue.Pause = true;
            queue.Pause = false;
            queue.Live();
            Assert.False(queue.Pause);
        }

        // Mpdi with EnableMta: the slide buffer moved on by the window's whole length instead of
        // the slide interval, so a window landed only every fourth packet.
        [Fact]
        public void MtaWindowsMoveOnByTheSlideInterval()
        {
            var r = LiveJob.RunMta(8, 4, 1);
            Assert.Equal(new[] { 0.25, 0.3125, 0.375, 0.4375 }, r.Times);
            Assert.Equal(new byte[][] { new byte[] { 1, 2, 3, 4 }, new byte[] { 2, 3, 4, 5 }, new byte[] { 3, 4, 5, 6 }, new byte[] { 4, 5, 6, 7 } }, r.Packets);
        }

        /// <summary>Live on the record (by transaction, or by id), one frame, freeze.</summary>
        private static LiveModeRecord Feed(LiveModeRecord mode, object record)
        {
            Live(record, RecordParams.ImagingModeType, 1);
            AcqAdapter.Instance.Live();
            LiveJob.Feed((int)mode.StreamId, new[] { 0.0 }, n => LiveJob.FrameBytes(n), LiveJob.Samples, LiveJob.Beams,
                n => mode.RawInput.GetFrameBuffer().TotalFrames() > 0);
            if (record is LiveRecord)
            {
                // Feed freezes the newest live record; an older one is frozen here.
                Live(record, RecordParams.RunOffLine, true);
            }
            return mode;
        }

        private static void Live(object record, RecordParams name, object value)
        {
            if (record is LiveRecord live)
            {
                var t = new Transaction(true, 1);
                t.SetIsAcqTransaction();
                t.SetParameter(ParamCategoryEnum.ParamCategoryUltraset, name, value);
                live.SetTransaction(t, TimeStamp.LastTime);
            }
            else
            {
                LiveJob.Transact((int)record, name, value);
            }
        }
    }
}
