/*
 * Builds a master process manager on a fresh live record with one Tissue2D mode, links a slave to
 * it, activates it in a fixed window and sets one parameter. It then feeds live frames until the
 * display unit has drawn each one. Run returns the managers, the units taken from the unit
 * creator's list and counters of render events. It can also print what the display drew, the
 * viewports, and whether the slave shares the master's record and cine controller. The optional
 * callback lets a caller adjust the setup after the units exist but before any acquisition
 * parameter or frame is sent.
 */
using System;
using System.Linq;
using System.Threading;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using Alsaren.Infrastructure.DataTypes;

namespace HostExample
{
    /// <summary>
    /// A master process manager on the live record builds the chain that
    /// PostProcess.xml names, lays it out in a window, takes parameters, shares its record and cine
    /// with a slave, and draws each live frame through its render works into the display unit.
    /// </summary>
    public static class ProcessJob
    {
        public class ProcessResult
        {
            public IMasterProcessManager Master;
            public ISlaveProcessManager Slave;
            public LiveRecord Record;
            public LiveModeRecord Mode;
            public ExampleProcessUnit ProcessUnit;
            public ExampleDisplayUnit Display;
            public object ParameterReadBack;
            public int RenderBegins;
            public int TissueRenderUpdates;
        }

        public static readonly IntRect Window = new IntRect(10, 20, 320, 240);

        public static ProcessResult Run(int frames, bool print = true, Action<ProcessResult> beforeFrames = null)
        {
            Host.Start();
            var r = new ProcessResult();
            r.Record = LiveRecord.Create();
            r.Mode = (LiveModeRecord)r.Record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            // The second argument is false here and true for the slave below; the casts to the
            // master and slave interfaces rely on that choice.
            var master = (IMasterProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            r.Master = master;
            // Both counters use Interlocked, so increments from whatever thread raises these
            // events are not lost.
            master.RenderBegin += t => Interlocked.Increment(ref r.RenderBegins);
            master.TissueRenderUpdated += (s, e) => Interlocked.Increment(ref r.TissueRenderUpdates);
            master.Record = r.Record;
            var pm = (IProcessManager)master;
            pm.CineController.Play();
            r.Slave = (ISlaveProcessManager)ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, true, false);
            master.AddSlave(r.Slave);
            pm.Activate(true);
            pm.SetWindow(Window);
            // Last with a predicate takes the most recent unit made for this run's mode record,
            // passing over units from earlier runs, and throws if none matches.
            r.ProcessUnit = Host.UnitCreator.Created.OfType<ExampleProcessUnit>().Last(u => u.Mode == r.Mode);
            r.Display = Host.UnitCreator.Created.OfType<ExampleDisplayUnit>().Last(u => u.Mode == r.Mode);
            master.SetParameter(null, RecordParams.TissueDynamicRange, 60);
            r.ParameterReadBack = master.GetParameter(null, RecordParams.TissueDynamicRange);

            beforeFrames?.Invoke(r);
            var acq = AcqAdapter.Instance;
            int sid = (int)r.Mode.StreamId;
            // These stream parameters are sent one by one, not inside a TAG_BEGIN/TAG_END pair;
            // only ImagingModeType goes through Transact.
            acq.OnSetParam(sid, RecordParams.TransGridSize, new IVector3D(LiveJob.Samples, LiveJob.Beams));
            acq.OnSetParam(sid, RecordParams.SampleType, SampleTypeEnum.SampleType_BMode_U8);
            acq.OnSetParam(sid, RecordParams.FrameRate, 1 / LiveJob.Period);
            LiveJob.Transact(LiveRecord.Id, RecordParams.ImagingModeType, 1);
            acq.Live();
            // Frame n counts as landed once Drawn exceeds n, that is, once the display has drawn n
            // + 1 frames. With 5 frames they are fed at 10, 10.0625 … 10.25, and Feed waits up to
            // 5 s after each.
            LiveJob.Feed(sid, LiveJob.PeriodTimes(frames), n => LiveJob.FrameBytes(n), LiveJob.Samples, LiveJob.Beams, n => r.Display.Drawn > n);

            if (print)
            {
                Console.WriteLine("process: display unit drew {0} frames ({1} draws), times [{2}], checksums [{3}]", r.Display.Drawn, r.Display.Draws,
                    string.Join(", ", r.Display.Times), string.Join(", ", r.Display.Checksums));
                Console.WriteLine("process: viewports {0} {1}, {2} {3}", r.ProcessUnit.Name, Show(r.ProcessUnit.ViewPort), r.Display.Name, Show(r.Display.ViewPort));
                // These comparisons are true only if the slave holds the very same record and cine
                // controller objects as the master.
                Console.WriteLine("process: TissueDynamicRange read back {0}; slave shares record {1}, cine {2}; RenderBegin x{3}, TissueRenderUpdated x{4}",
                    r.ParameterReadBack, r.Slave.Record == master.Record,
                    ((IProcessManager)r.Slave).CineController == pm.CineController, r.RenderBegins, r.TissueRenderUpdates);
            }
            return r;
        }

        public static string Show(IntRect v)
        {
            return string.Format("({0},{1} {2}x{3})", v.Left, v.Top, v.Width, v.Height);
        }
    }
}
