/*
 * Tests the cine manager of a master process manager. Most tests bind a record, drive the manager
 * through ICineController or its own members, and assert frames, times or display edges. Each test
 * sets the master's Record to null at the end to unbind it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataTypes;
using Alsaren.Enums;
using HostExample;
using Xunit;
using Record = Alsaren.DataManager.Records.Record;

namespace Alsaren.DataManager.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests do not run in
    /// parallel with the other "Host" tests.
    /// </summary>
    [Collection("Host")]
    public class CineTests
    {
        /// <summary>
        /// A master, not activated (so no render pass moves the cine), bound to a recorded record
        /// of 5 frames at 0, 0.0625 .. 0.25.
        /// </summary>
        private static (IMasterProcessManager, CineManager) Bind()
        {
            // Every call writes the same temp file name.
            var record = VrdJob.Run(5, Path.Combine(Path.GetTempPath(), "CineTests.vrd")).Loaded;
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            master.Record = record;
            // The cast to the concrete class reaches CineManager. Tests use it directly and
            // through ICineController.
            return (master, ((MasterProcessManager)master).CineManager);
        }

        [Fact]
        public void AfterFreezePlayWrapsThroughTheLoopSeekLandsAndScheduledTimesRenderOnce()
        {
            // The run's result records the unit run modes, loop bounds, frames shown, seek
            // results, speed and replayed times, which the asserts below check in turn.
            var r = CineJob.Run(false);
            Assert.Equal(new[] { RunModeEnum.Freeze, RunModeEnum.Cineloop, RunModeEnum.Freeze }, r.UnitRunModes);
            Assert.Equal((1, 4), (r.LoopStartFrame, r.LoopEndFrame));
            // The loop time wraps before the end frame's own time, so frames 1, 2, 3 repeat.
            int at = r.FramesShown.IndexOf(1);
            // The four frames shown from the first appearance of frame 1 must be 1, 2, 3, 1, so
            // frame 4 is never drawn inside the loop.
            Assert.Equal(new[] { 1, 2, 3, 1 }, r.FramesShown.Skip(at).Take(4));
            Assert.True(r.CineEnds >= 1);
            Assert.Equal((2, 3), (r.FrameAfterSeek, r.FrameAfterAdjust));
            Assert.Equal(0.5, r.UnitSpeed);
            // The replayed times are multiples of the 0.0625 frame spacing, that is frames 3, 1
            // and 2.
            Assert.Equal(new[] { 0.1875, 0.0625, 0.125 }, r.Replayed);
            r.Process.Master.Record = null;
        }

        [Fact]
        public void ACineSpeedChangeIsAnnouncedAndReachesTheUnits()
        {
            // UpdateCine tested SweepSpeed.Dirty (already cleared) before reporting Speed.
            var (master, cine) = Bind();
            var changed = new List<CineProperty>();
            cine.CineChanged += (s, e) => changed.AddRange(e.ChangedProperties);
            ((ICineController)cine).CineSpeed = 2;
            Assert.Contains(CineProperty.Speed, changed);
            Assert.Equal(2.0, ((ICineController)cine).CineSpeed);
            master.Record = null;
        }

        [Fact]
        public void LoopFramesAndSeekWorkOnARecordWithoutPauses()
        {
            // The frame of a loop time read IntermittentIntervalList with no default and threw.
            var (master, cine) = Bind();
            ICineController c = cine;
            c.CineStartFrame = 1;
            c.CineEndFrame = 3;
            // Frame n sits at n × 0.0625, so frame 1 gives 0.0625 and frame 3 gives 0.1875.
            Assert.Equal((1, 3, 0.0625, 0.1875), (c.CineStartFrame, c.CineEndFrame, c.CineStartTime, c.CineEndTime));
            c.CurrentFrame = 2;
            // Frame 2 maps to 0.125.
            Assert.Equal((2, 0.125), (c.CurrentFrame, c.CurrentTime));
            Assert.Equal(5, c.FrameCount);
            master.Record = null;
        }

        [Fact]
        public void ALoopWhoseStartIsAfterItsEndShrinksToItsStart()
        {
            var (master, cine) = Bind();
            ICineController c = cine;
            c.CineStartTime = 0.2;
            // The end is set before the start. The start must stay 0.2, and the end is pulled to
            // 0.2009 (checked to six decimals), just past the start.
            c.CineEndTime = 0.1;
            Assert.Equal(0.2, c.CineStartTime);
            Assert.Equal(0.2009, c.CineEndTime, 6);
            master.Record = null;
        }

        [Fact]
        public void ARecomputedWindowKeepsItsDefaultPlaceWhenThatHoldsTheCurrentTime()
        {
            // The clamps read the stored left edge instead of the default just chosen.
            var (master, cine) = Bind();
            // SweepSpeed is set again before each call. The asserted left edges are 0 for a first
            // argument of 1 and 8 for a first argument of 9, with 0 and 10 as the other arguments.
            cine.SweepSpeed = 2;
            cine.TimeAtLeftEdge = 0;
            cine.ComputeReplayDisplayRange(1, 0, 10);
            Assert.Equal(0, cine.TimeAtLeftEdge);
            cine.SweepSpeed = 2;
            cine.ComputeReplayDisplayRange(9, 0, 10);
            Assert.Equal(8, cine.TimeAtLeftEdge);
            master.Record = null;
        }

        [Fact]
        public void AnUnalignedTimeMotionWindowEndsAtTheLastDataAndStaysThere()
        {
            // The left edge was set to the right edge: the window left the current time, then
            // flipped back and forth on every roll.
            Host.Start();
            // Builds a record by hand: five 16-byte frames at 0, 0.0625 … 0.25 go into the raw
            // input of a Doppler mode record.
            var record = new Record();
            var mode = record.CreateModeRecord(AcqStreamId.TissueQA, (ModeType)ModeType.Doppler);
            var frames = new FrameBuffer(mode.RawInput, true, false);
            for (int n = 0; n < 5; n++)
            {
                frames.InsertFrame(new TimeStamp(n * 0.0625), record.Allocator.Allocate(16), 16, new IVector3D(16), 1, SampleTypeEnum.SampleType_BMode_U8);
            }
            // Turning left alignment off with a horizontal sweep of 1.0 selects the unaligned
            // time-motion window.
            record.SetParameter(RecordParams.AlignTimeMotionLeft, false);
            record.SetParameter(RecordParams.HorizontalSweep, 1.0);
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            master.Record = record;
            var cine = ((MasterProcessManager)master).CineManager;
            ((ICineController)cine).CurrentTime = 0.125;
            // Each of the three rolls must leave the window's end at the record's last data time,
            // so the window neither moves nor alternates.
            for (int i = 0; i < 3; i++)
            {
                cine.Roll(0);
                Assert.Equal(record.GetTimeInterval("").End.Time, ((ICineController)cine).TimeMotionInterval.End.Time, 6);
            }
            master.Record = null;
        }

        [Fact]
        public void TheCurrentFrameTimeIsRestoredWhenTheRecordIsBoundAgain()
        {
            // The frame time was saved under the default category but read under OtherRealtime.
            var (master, cine) = Bind();
            // Keeps the record so it can be bound again after unbinding.
            var record = master.Record;
            ((ICineController)cine).CurrentTime = 0.125;
            // The state is saved before unbinding. After rebinding, CurrentTime must read back
            // 0.125.
            cine.SaveState(cine.DisplayInterval);
            master.Record = null;
            master.Record = record;
            Assert.Equal(0.125, ((ICineController)cine).CurrentTime);
            master.Record = null;
        }
    }
}
