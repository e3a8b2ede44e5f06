/*
 * Builds a live record with one ECG trace mode, feeds it a synthetic saw-tooth signal with a
 * trigger spike each beat, freezes it, and reads back samples, trigger times and cine loops. The
 * same reading is repeated on a copy saved to and loaded from a VRD file. A master process manager
 * is then bound to the frozen record to see how its cine controller reports the loops. Read also
 * writes the record's cine window, so it changes the record it inspects.
 */
using System;
using System.IO;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataTypes;
using Alsaren.Enums;

namespace HostExample
{
    /// <summary>
    /// An ECG trace on the live record, set up by an acquisition transaction; one trace
    /// frame a sample fed through the simulated source; samples, trigger points and the cine loops
    /// between them read back, then again after a VRD save/load; a master's cine controller on them.
    /// </summary>
    public static class TraceJob
    {
        public const AcqStreamId Stream = (AcqStreamId)5;
        /// <summary>
        /// Seconds per sample: the frame rate sent is 1 / 0.02 = 50, and sample i is fed at i *
        /// 0.02 s after the start time.
        /// </summary>
        public const double Period = 0.02;
        /// <summary>
        /// With 40 samples a beat and the first spike at sample 5, a 140-sample run spikes at
        /// samples 5, 45, 85 and 125.
        /// </summary>
        public const int BeatSamples = 40;
        public const int FirstBeat = 5;
        public const int TriggerBit = 0;
        /// <summary>
        /// Used as the grid width and to size each trace frame at two bytes per component.
        /// </summary>
        public const int Components = 3;

        /// <summary>What the record's ECG trace answers.</summary>
        public class TraceView
        {
            public short[] Samples;
            public double[] Times;
            public double[] TrigTimes;
            public int TriggerCount;
            public double LastTrigger;
            public int FirstBeatValue;
            public TimeInterval[] Loops;
            public TimeInterval CineWindow;

            public override string ToString()
            {
                return string.Format("{0} samples, trigger times [{1}] (count {2}, last {3:0.##}), cine loops [{4}], window [{5:0.##}, {6:0.##}]",
                    Samples.Length, string.Join(", ", TrigTimes.Select(t => t.ToString("0.##"))), TriggerCount, LastTrigger,
                    string.Join(", ", Loops.Select(l => string.Format("{0:0.##}-{1:0.##}", l.Start.Time, l.End.Time))),
                    CineWindow.Start.Time, CineWindow.End.Time);
            }
        }

        public class TraceResult
        {
            public Record Record;
            public Record Loaded;
            public short[] Fed;
            public double[] BeatTimes;
            public TraceView Live;
            public TraceView Load;
            public ICineController Cine;
            public int CineLoops;
            public TimeInterval CineWindow;
            public double CycleEnd;
        }

        /// <summary>Sample i: a saw tooth in steps of 16, a spike with the trigger bit at each beat.</summary>
        public static short Sample(int i)
        {
            // Shifts the index so the first spike lands on phase 0: i = 5 gives (5 + 35) % 40 = 0,
            // and i = 0 gives phase 35, a sample of 560.
            int phase = (i + BeatSamples - FirstBeat) % BeatSamples;
            // The shift binds before the |, so a spike is 1024 | 1 = 1025. Saw values are
            // multiples of 16, so bit 0 is set only on spikes, and BeatTimes relies on that.
            return (short)(phase == 0 && i >= FirstBeat ? 1024 | 1 << TriggerBit : 16 * phase);
        }

        public static TraceResult Run(int samples, string path)
        {
            Host.Start();
            var result = new TraceResult { Record = LiveRecord.Create(), Fed = new short[samples] };
            var mode = (LiveModeRecord)result.Record.CreateModeRecord(Stream, ModeType.CreateInstance(ModeType.Trace, string.Empty));
            int id = (int)mode.StreamId;
            LiveJob.Transact(id, (RecordParams.TransGridSize, new IVector3D(Components)),
                (RecordParams.SampleType, SampleTypeEnum.TimeU8), (RecordParams.FrameRate, 1 / Period),
                (RecordParams.TraceECG, "Add"), (RecordParams.TraceComponentType, 0),
                (RecordParams.TraceDefaultTrigger, TriggerBit));
            LiveJob.Transact(LiveRecord.Id, (RecordParams.ImagingModeType, 1));
            AcqAdapter.Instance.Live();

            // A trace frame holds the components as shorts: the ECG sample, then the sample number.
            var fb = mode.RawInput.GetFrameBuffer();
            // Each sample is sent as a frame of Components samples by one beam, on the trace's
            // stream id.
            LiveJob.Feed(id, LiveJob.PeriodTimes(samples, Period), i =>
            {
                result.Fed[i] = Sample(i);
                var frame = new byte[2 * Components];
                BitConverter.GetBytes(result.Fed[i]).CopyTo(frame, 0);
                // Only the first two shorts are written; the third component stays zero.
                BitConverter.GetBytes((short)i).CopyTo(frame, 2);
                return frame;
            }, Components, 1, i => i < samples - 1 || fb.TotalFrames() >= samples);
            // For 140 samples these are 0.1, 0.9, 1.7 and 2.5 s, the times the fed spikes carry,
            // to compare with the trace's trigger times.
            result.BeatTimes = Enumerable.Range(0, samples).Where(i => (Sample(i) & 1 << TriggerBit) != 0).Select(i => i * Period).ToArray();

            // Read sets Xmin and Xmax on this record, so the window is already set when it is
            // written to file and when the master is bound to it.
            result.Live = Read(result.Record);
            Console.WriteLine("trace: {0}", result.Live);
            result.Record.WriteToFile(path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            result.Loaded = Record.ReadFromFile(path, "VRD", null);
            result.Load = Read(result.Loaded);
            Console.WriteLine("trace after save/load ({0} bytes): {1}", new FileInfo(path).Length, result.Load);

            // A master bound to the frozen record: its cine controller sees the ECG loops, starts on
            // loop 0, and setting a cycle moves the current time to that loop's end.
            var master = ProcessManagerFactory.CreateProcessManager(Host.ProbeManager, false, false);
            ((IMasterProcessManager)master).Record = result.Record;
            var cine = result.Cine = ((IProcessManager)master).CineController;
            result.CineLoops = cine.CineLoops;
            result.CineWindow = new TimeInterval(cine.CineStartTime, cine.CineEndTime);
            // Cycle 1 is the second loop, the same loop Read put in the window.
            cine.CineCycle = 1;
            result.CycleEnd = cine.CurrentTime;
            Console.WriteLine("trace: cine controller loops {0}, window [{1:0.##}, {2:0.##}], cycle 1 ends at {3:0.##}",
                result.CineLoops, result.CineWindow.Start.Time, result.CineWindow.End.Time, result.CycleEnd);
            return result;
        }

        /// <summary>Samples, trigger points and cine loops of the record's ECG trace; the cine window set to the second loop.</summary>
        public static TraceView Read(Record record)
        {
            TraceRecord trace = record.GetTrace("ECG");
            // GetTimes fills the array by ref, so it starts empty rather than null.
            var view = new TraceView { Times = new double[0] };
            var samples = (TraceDataInfo[])trace.GetParameter<object>(RecordParams.EcgSample);
            view.Samples = samples.Select(s => s.Value).ToArray();
            trace.GetTimes(TimeInterval.WholeTimeAxis, ref view.Times, IntervalHandlingEnum.InsideInterval);
            view.TrigTimes = trace.GetParameter<double[]>(RecordParams.EcgNotchBits);
            view.TriggerCount = trace.GetParameter<int>(RecordParams.EcgTriggerCount);
            view.LastTrigger = trace.GetParameter<double>(RecordParams.EcgLastTriggerTime);
            // With no trigger, FirstOrDefault gives 0, so the value is read at time 0.
            view.FirstBeatValue = trace.GetParameter<int>(RecordParams.EcgSingleValue, new TimeStamp(view.TrigTimes.FirstOrDefault()));
            // If the parameter can't be read, loops stays 0 and Loops comes out empty.
            record.TryGetParameter(RecordParams.NoOfCineLoops, TimeInterval.WholeTimeAxis, out int loops, TimeStamp.LastTime);
            view.Loops = Enumerable.Range(0, loops)
                .Select(i => record.TryGetParameter(RecordParams.CineLoops, i, out TimeInterval t, TimeStamp.LastTime) ? t : TimeInterval.EmptyTimeInterval).ToArray();
            // With fewer than two loops, Xmin and Xmax are left as they were.
            if (loops > 1)
            {
                record.SetParameter(RecordParams.Xmin, view.Loops[1].Start.Time);
                record.SetParameter(RecordParams.Xmax, view.Loops[1].End.Time);
            }
            // Falls back to 0.0 for an end of the window that is not set.
            view.CineWindow = new TimeInterval(record.GetParameter(RecordParams.Xmin, 0.0), record.GetParameter(RecordParams.Xmax, 0.0));
            return view;
        }
    }
}
