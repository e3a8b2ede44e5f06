/*
 * Tests the process manager layer of the host example: a master process manager bound to a live
 * record, the slaves added to it, the display units the unit creator makes, and the parameters
 * that pass between them. Bind and ProcessJob.Run start the shared host and create the record and
 * the managers. Each test then reads what reached an ExampleDisplayUnit or the managers. Every
 * test that binds a record to a master sets its Record back to null at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    /// <summary>
    /// Shares the Host collection with the live and record tests, so xUnit runs them one after
    /// another and never side by side.
    /// </summary>
    [Collection("Host")]
    public class ProcessJobTests
    {
        /// <summary>A master bound to a fresh live record with one B mode, activated in the example's window.</summary>
        private static (IMasterProcessManager, ExampleDisplayUnit) Bind()
        {
            Host.Start();
            var record = LiveRecord.Create();
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            // The factory returns a master when its first flag is false; the slave tests below
            // pass true for it.
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            // Setting Record binds the master to the record. Activation and the window follow, and
            // the window sets the viewport that the display unit reports.
            master.Record = record;
            ((IProcessManager)master).Activate(true);
            ((IProcessManager)master).SetWindow(ProcessJob.Window);
            // The unit creator keeps every unit it has made across tests, so the test picks the
            // last ExampleDisplayUnit whose Mode is this test's mode.
            return (master, Host.UnitCreator.Created.OfType<ExampleDisplayUnit>().Last(u => u.Mode == mode));
        }

        [Fact]
        public void LiveFramesAreDrawnByTheDisplayUnitInItsViewport()
        {
            var r = ProcessJob.Run(5, false);
            // The first frame alone spans one point of time: it is drawn too.
            Assert.Equal(5, r.Display.Drawn);
            // A slave without units redraws all the master's units, so each frame is drawn twice.
            Assert.Equal(10, r.Display.Draws);
            // Five distinct checksums show that each drawn frame carried its own pixel data, not
            // one frame drawn five times.
            Assert.Equal(5, r.Display.Checksums.Distinct().Count());
            Assert.Equal(ProcessJob.Window.Width, r.Display.ViewPort.Width);
            Assert.Equal(ProcessJob.Window.Height, r.Display.ViewPort.Height);
            Assert.Equal(60, r.ParameterReadBack);
            // Master and slave share one record and one cine controller.
            Assert.Same(r.Master.Record, r.Slave.Record);
            Assert.Same(((IProcessManager)r.Master).CineController, ((IProcessManager)r.Slave).CineController);
            // These are lower bounds because render passes and tissue updates may come more than
            // once per frame.
            Assert.True(r.RenderBegins >= 5);
            Assert.True(r.TissueRenderUpdates >= 5);
            r.Master.Record = null;
        }

        [Fact]
        public void ChainUnitsKnowTheirModeRecordAndTheFirstCineWindow()
        {
            // ProcessUnitItem kept the mode record only under CommandModeRecord: binding threw;
            // the first cine window went out as CineStart/CineEnd, names the units never hear again.
            var (master, display) = Bind();
            Assert.NotNull(display.Mode);
            // The master answers CineStartTime with the start time of its cine controller.
            Assert.Equal(((IProcessManager)master).CineController.CineStartTime, master.GetParameter(null, RecordParams.CineStartTime));
            master.Record = null;
        }

        [Fact]
        public void SweepSpeedAndUnitSectionReachTheUnitsUnderOneName()
        {
            var (master, display) = Bind();
            // XSpeed set on the master reaches the display unit as HorizontalSweep, and the value
            // 2.5 arrives unchanged.
            master.SetParameter(null, RecordParams.XSpeed, 2.5);
            display.GetParam(null, RecordParams.HorizontalSweep, out object sweep);
            Assert.Equal(2.5, sweep);
            // The section name given with SetProcessUnitSection is read back from the
            // ProcessUnitSection property.
            master.SetParameter(null, RecordParams.SetProcessUnitSection, "Example");
            Assert.Equal("Example", ((IProcessManager)master).ProcessUnitSection);
            master.Record = null;
        }

        // The list getter handed its default in as the output, so it answered an empty list.
        [Fact]
        public void AnAbsentListConfigValueGivesTheDefault()
        {
            var (master, _) = Bind();
            // The configuration has no such key in the section, so the array passed in, 1.0 and
            // 2.0, must come back as the answer.
            Assert.Equal(new[] { 1.0, 2.0 }, ((IProcessManager)master).GetConfigValue("Example", "NoSuchList", new[] { 1.0, 2.0 }));
            master.Record = null;
        }

        [Fact]
        public void AUnitNameTheCreatorDoesNotKnowIsReportedNotThrown()
        {
            Host.Start();
            // A plain Record is enough here because no master is bound to it.
            var record = new Records.Record();
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            var node = new ProcessUnitNode("NoSuchUnit", null, Host.UnitCreator, null);
            // A node naming a unit the creator cannot make must return null from
            // GenerateProcessModule, and no exception may escape.
            Assert.Null(node.GenerateProcessModule(mode, "NoSuchUnit"));
        }

        [Fact]
        public void DisplayFormatAndPrioritySurviveAVrdRoundTrip()
        {
            // The master saved them under ProcessUnit; the controller read them back under ProCtrl.
            var (master, _) = Bind();
            var record = master.Record;
            master.SetParameter(null, RecordParams.DispFormat, 3);
            master.SetParameter(null, RecordParams.DispPriority, 2);
            // The file goes to the temp folder under a fixed name, so each run overwrites the file
            // from the last run.
            string path = Path.Combine(Path.GetTempPath(), "ProcessJobState.vrd");
            // WriteToFile is bracketed by the record's SaveStarted and SaveEnded callbacks, in
            // that order.
            record.DoTriggerCallback(UpdateIdEnum.SaveStarted, record);
            record.WriteToFile(path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            record.DoTriggerCallback(UpdateIdEnum.SaveEnded, record, TimeInterval.WholeTimeAxis);
            master.Record = null;
            // A fresh master bound to the record read back from the file must answer DispFormat 3
            // and DispPriority 2, the values set before saving.
            var loaded = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            loaded.Record = Records.Record.ReadFromFile(path, "VRD", null);
            Assert.Equal(3, loaded.GetParameter(null, RecordParams.DispFormat));
            Assert.Equal(2, loaded.GetParameter(null, RecordParams.DispPriority));
            loaded.Record = null;
        }

        [Fact]
        public void ASlaveWithItsOwnUnitsHearsTheSweepSpeedUnderTheMastersName()
        {
            // The slave passed sweep changes on as RENDERDATA_SWEEP_SPEED, its units' first value as HorizontalSweep.
            Host.Start();
            var record = LiveRecord.Create();
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            // OtherPropertyIsSlave on the mode's render record is what gives the slave added below
            // units of its own in this test.
            mode.RenderRecord.SetParameter(ParamCategoryEnum.Property, RecordParams.OtherPropertyIsSlave, true);
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            master.Record = record;
            master.AddSlave((ISlaveProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, true, false));
            // The display unit is looked up after the slave is added, since it belongs to that
            // slave's units.
            var display = Host.UnitCreator.Created.OfType<ExampleDisplayUnit>().Last(u => u.Mode == mode);
            master.SetParameter(null, RecordParams.XSpeed, 2.5);
            display.GetParam(null, RecordParams.HorizontalSweep, out object sweep);
            Assert.Equal(2.5, sweep);
            master.Record = null;
        }

        [Fact]
        public void ASlaveAddedDuringARenderPassDoesNotStallIt()
        {
            // AddSlave held the slave lock while its stopper waited for the pass, which waited on
            // that lock to redraw the slaves: 1 s and more, and a critical error.
            var slave = (ISlaveProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, true, false);
            Task<double> add = null;
            // The third argument hooks FrameDrawn before any frame is fed. On the first drawn
            // frame the hook starts AddSlave on another thread and sleeps 100 ms inside the
            // handler, so the add runs while that render pass is still going.
            var r = ProcessJob.Run(3, false, p => p.Display.FrameDrawn += t =>
            {
                // add is set only on the first frame, so later frames start no further adds.
                if (add == null)
                {
                    add = Task.Run(() => Time(() => p.Master.AddSlave(slave)));
                    Thread.Sleep(100);
                }
            });
            // The add must finish within 10 s and take no more than 600 ms. That bound leaves room
            // for the 100 ms sleep, but not for an add held up until the pass ends.
            Assert.True(add.Wait(10000));
            Assert.InRange(add.Result, 0, 600);
            r.Master.Record = null;
        }

        /// <summary>
        /// Runs the action on the calling thread and returns how long it took in wall-clock
        /// milliseconds.
        /// </summary>
        private static double Time(Action action)
        {
            var clock = Stopwatch.StartNew();
            action();
            return clock.Elapsed.TotalMilliseconds;
        }
    }
}
