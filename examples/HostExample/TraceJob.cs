using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Enums;

namespace HostExample
{
    /// <summary>
    /// Job 13: an ECG trace on the live record. Trace set-up by an acquisition transaction, one
    /// trace frame per sample fed through the simulated source, then samples, trigger points and
    /// the cine loops between them; the same after a VRD save/load.
    /// </summary>
    public static class TraceJob
    {
        public const AcqStreamId Stream = (AcqStreamId)5;
        public const double Period = 0.02;
        public const int BeatSamples = 40;
        public const int FirstBeat = 5;
        public const int TriggerBit = 0;
        public const int Components = 3;

        public class TraceResult
        {
            public Record Record;
            public TraceRecord Trace;
            public short[] Fed;
            public double[] BeatTimes;
        }

        /// <summary>Sample i: a saw tooth in steps of 16; the trigger bit is set at each beat.</summary>
        public static short Sample(int i)
        {
            bool beat = i >= FirstBeat && (i - FirstBeat) % BeatSamples == 0;
            return (short)(16 * ((i + BeatSamples - FirstBeat) % BeatSamples) | (beat ? 1 << TriggerBit : 0));
        }

        public static TraceResult Run(int samples, string path = null)
        {
            Host.Start();
            var result = new TraceResult { Record = LiveRecord.Create(), Fed = new short[samples] };
            var mode = (LiveModeRecord)result.Record.CreateModeRecord(Stream, ModeType.CreateInstance(ModeType.Trace, string.Empty));
            int id = (int)mode.StreamId;
            LiveJob.Transact(id, (RecordParams.TransGridSize, new IVector3D(2 * Components)),
                (RecordParams.SampleType, SampleTypeEnum.TimeU8), (RecordParams.FrameRate, 1 / Period), (RecordParams.TraceECG, "Add"), (RecordParams.TraceComponentType, 0),
                (RecordParams.TraceComponents, Components), (RecordParams.TraceDefaultTrigger, TriggerBit));
            LiveJob.Transact(LiveRecord.Id, (RecordParams.ImagingModeType, 1));
            AcqAdapter.Instance.Live();

            IntPtr src = Marshal.AllocHGlobal(2 * Components);
            var frame = new short[Components];
            for (int i = 0; i < samples; i++)
            {
                frame[0] = result.Fed[i] = Sample(i);
                frame[1] = (short)i;
                Marshal.Copy(frame, 0, src, Components);
                SimulationAcqAdapter.InterruptSimu(id, src, 2 * Components, Components, 1, LiveJob.StartTime + i * Period, 0);
            }
            var fb = mode.RawInput.GetFrameBuffer();
            var deadline = DateTime.Now.AddSeconds(5);
            while (fb.TotalFrames() < samples && DateTime.Now < deadline)
            {
                Thread.Sleep(2);
            }
            Marshal.FreeHGlobal(src);
            LiveJob.Transact(LiveRecord.Id, (RecordParams.RunOffLine, true));
            AcqAdapter.Instance.Stop();
            result.Trace = result.Record.GetTrace("ECG");
            result.BeatTimes = Enumerable.Range(0, samples).Where(i => (Sample(i) & 1 << TriggerBit) != 0)
                .Select(i => LiveJob.StartTime + i * Period).ToArray();
            Console.WriteLine("trace: {0}", Describe(result.Record));
            return result;
        }

        /// <summary>Samples count, trigger times and cine loops of the record's ECG trace.</summary>
        public static string Describe(Record record)
        {
            TraceRecord trace = record.GetTrace("ECG");
            var samples = new TraceDataInfo[0];
            var times = new double[0];
            trace.GetSamples(TimeInterval.WholeTimeAxis, ref samples, ref times, IntervalHandlingEnum.InsideInterval);
            var trig = trace.GetParameter<double[]>(RecordParams.EcgNotchBits);
            int loops = record.GetParameter<int>(RecordParams.NoOfCineLoops);
            var cines = Enumerable.Range(0, loops).Select(i => record.TryGetParameter(RecordParams.CineLoops, i, out TimeInterval t, TimeStamp.LastTime) ? t : TimeInterval.EmptyTimeInterval);
            return string.Format("{0} samples, trigger times [{1}], {2} cine loops [{3}]", samples.Length,
                string.Join(", ", trig ?? new double[0]), loops, string.Join(", ", cines));
        }
    }
}
