using System.Linq;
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
    [Collection("Host")]
    public class ProcessJobTests
    {
        /// <summary>A master bound to a fresh live record with one B mode, activated in the example's window.</summary>
        private static (IMasterProcessManager, ExampleDisplayUnit) Bind()
        {
            Host.Start();
            var record = LiveRecord.Create();
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            master.Record = record;
            ((IProcessManager)master).Activate(true);
            ((IProcessManager)master).SetWindow(ProcessJob.Window);
            return (master, Host.UnitCreator.Created.OfType<ExampleDisplayUnit>().Last(u => u.Mode == mode));
        }

        [Fact]
        public void LiveFramesAreDrawnByTheDisplayUnitInItsViewport()
        {
            var r = ProcessJob.Run(5, false);
            // The first frame alone spans no time, so the cine has no current time until the second.
            Assert.Equal(4, r.Display.Drawn);
            Assert.Equal(4, r.Display.Checksums.Distinct().Count());
            Assert.Equal(ProcessJob.Window.Width, r.Display.ViewPort.Width);
            Assert.Equal(ProcessJob.Window.Height, r.Display.ViewPort.Height);
            Assert.Equal(60, r.ParameterReadBack);
            Assert.Same(r.Master.Record, r.Slave.Record);
            Assert.Same(((IProcessManager)r.Master).CineController, ((IProcessManager)r.Slave).CineController);
            Assert.True(r.RenderBegins >= 4);
            Assert.True(r.TissueRenderUpdates >= 4);
            r.Master.Record = null;
        }

        [Fact]
        public void ChainUnitsKnowTheirModeRecordAndTheFirstCineWindow()
        {
            // ProcessUnitItem kept the mode record only under CommandModeRecord: binding threw;
            // the first cine window went out as CineStart/CineEnd, names the units never hear again.
            var (master, display) = Bind();
            Assert.NotNull(display.Mode);
            Assert.Equal(((IProcessManager)master).CineController.CineStartTime, master.GetParameter(null, RecordParams.CineStartTime));
            master.Record = null;
        }

        [Fact]
        public void SweepSpeedAndUnitSectionReachTheUnitsUnderOneName()
        {
            var (master, display) = Bind();
            master.SetParameter(null, RecordParams.XSpeed, 2.5);
            display.GetParam(null, RecordParams.HorizontalSweep, out object sweep);
            Assert.Equal(2.5, sweep);
            master.SetParameter(null, RecordParams.SetProcessUnitSection, "Example");
            Assert.Equal("Example", ((IProcessManager)master).ProcessUnitSection);
            master.Record = null;
        }

        [Fact]
        public void AUnitNameTheCreatorDoesNotKnowIsReportedNotThrown()
        {
            Host.Start();
            var record = new Records.Record();
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            var node = new ProcessUnitNode("NoSuchUnit", null, Host.UnitCreator, null);
            Assert.Null(node.GenerateProcessModule(mode, "NoSuchUnit"));
        }
    }
}
