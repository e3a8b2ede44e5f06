using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Alsaren.Acq;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Enums;

namespace HostExample
{
    /// <summary>
    /// Frames fed through the simulated acquisition source reach the live Tissue2D mode's
    /// frame buffer, optionally through a real-time handler; freeze; read-back. Other jobs call Run
    /// to get a frozen live record.
    /// </summary>
    public static class LiveJob
    {
        public const int Samples = 64;
        public const int Beams = 32;
        public const double Period = 0.0625;
        public const double StartTime = 10;

        public class LiveResult
        {
            public LiveRecord Record;
            public LiveModeRecord Mode;
            public double[] Times;
            public long FedChecksum;
            public long ReadChecksum;
            public int ImageReadyCount;
            public int HandledFrames;
            public List<byte[]> Packets = new List<byte[]>();
        }

        public static void Demo()
        {
            Run(5);
            Run(3, true);
            Run(new[] { 0, Period }, affiliates: true);
            RunMta(8, 4, 1);
        }

        /// <summary>Byte j of frame n is n + j; the real-time handler inverts every byte.</summary>
        public static byte[] FrameBytes(int n, bool inverted = false, int size = Samples * Beams)
        {
            var bytes = new byte[size];
            for (int j = 0; j < bytes.Length; j++)
            {
                bytes[j] = (byte)(inverted ? 255 - (byte)(n + j) : n + j);
            }
            return bytes;
        }

        public static long Checksum(byte[] bytes)
        {
            long sum = 0;
            foreach (byte b in bytes)
            {
                sum = sum * 31 + b;
            }
            return sum;
        }

        public static byte[] Bytes(Frame frame)
        {
            var bytes = new byte[Samples * Beams];
            Marshal.Copy(frame.FrameAddress(), bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>The times of the frames in a buffer, oldest first.</summary>
        public static double[] FrameTimes(FrameBuffer fb)
        {
            var times = new double[fb.TotalFrames()];
            for (int i = 0; i < times.Length; i++)
            {
                fb.GetFrameTime(i, out TimeStamp t);
                times[i] = t;
            }
            return times;
        }

        /// <summary>A new live record whose ImageReady callbacks are counted.</summary>
        public static LiveResult NewResult()
        {
            Host.Start();
            var result = new LiveResult { Record = LiveRecord.Create() };
            result.Record.TriggerCallbackEvent += (s, m) =>
            {
                if (m.Description == UpdateIdEnum.ImageReady)
                {
                    Interlocked.Increment(ref result.ImageReadyCount);
                }
            };
            return result;
        }

        public static void Transact(int id, RecordParams name, object value)
        {
            Transact(id, (name, value));
        }

        /// <summary>Sends parameters inside one acquisition transaction, as the host does.</summary>
        public static void Transact(int id, params (RecordParams Name, object Value)[] values)
        {
            var acq = AcqAdapter.Instance;
            acq.OnSetParam(id, RecordParams.TAG_BEGIN, null);
            foreach (var v in values)
            {
                acq.OnSetParam(id, v.Name, v.Value);
            }
            acq.OnSetParam(id, RecordParams.TAG_END, null);
        }

        public static LiveResult Run(int frames, bool realTime = false)
        {
            return Run(PeriodTimes(frames), realTime);
        }

        /// <summary>Frame n at n periods (the live job's period unless another is given).</summary>
        public static double[] PeriodTimes(int frames, double period = Period)
        {
            var times = new double[frames];
            for (int n = 0; n < frames; n++)
            {
                times[n] = n * period;
            }
            return times;
        }

        /// <summary>
        /// Feeds frame n (bytes(n), samples x beams) at StartTime + times[n] through the simulated
        /// source on the stream, or through send when given; after each frame waits up to 5 s until
        /// landed(n); then freezes the live record and stops the acquisition.
        /// </summary>
        public static void Feed(int stream, double[] times, Func<int, byte[]> bytes, int samples, int beams, Func<int, bool> landed,
            Action<int, IntPtr, int> send = null)
        {
            IntPtr src = IntPtr.Zero;
            for (int n = 0; n < times.Length; n++)
            {
                var b = bytes(n);
                src = src == IntPtr.Zero ? Marshal.AllocHGlobal(b.Length) : src;
                Marshal.Copy(b, 0, src, b.Length);
                if (send != null)
                {
                    send(n, src, b.Length);
                }
                else
                {
                    SimulationAcqAdapter.InterruptSimu(stream, src, b.Length, samples, beams, StartTime + times[n], 0);
                }
                var deadline = DateTime.Now.AddSeconds(5);
                while (!landed(n) && DateTime.Now < deadline)
                {
                    Thread.Sleep(2);
                }
            }
            Marshal.FreeHGlobal(src);
            Transact(LiveRecord.Id, (RecordParams.RunOffLine, true));
            AcqAdapter.Instance.Stop();
        }

        /// <summary>
        /// Live record, Tissue2D mode, frame spec and live start through acquisition transactions;
        /// frame n fed at StartTime + times[n]; freeze; the frames read back from the buffer. With
        /// affiliates, frames go through the host's direct path, IAcqReceiver.OnFrameData, each with
        /// an affiliate frame (its bytes inverted, half a period later) that follows it (the frame
        /// stays, disabled).
        /// </summary>
        public static LiveResult Run(double[] times, bool realTime = false, VectorAlignmentEnum alignment = VectorAlignmentEnum.NoAlignment,
            bool affiliates = false)
        {
            var result = NewResult();
            var mode = result.Mode = (LiveModeRecord)result.Record.CreateModeRecord(AcqStreamId.TissueQA, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            if (realTime)
            {
                mode.RealtimeProcessing += (s, m) => Invert(mode, m, result);
            }
            Transact((int)mode.StreamId, (RecordParams.TransGridSize, new IVector3D(Samples, Beams)),
                (RecordParams.SampleType, SampleTypeEnum.SampleType_BMode_U8), (RecordParams.VectorAlignment, alignment),
                (RecordParams.FrameRate, 1 / Period));
            Transact(LiveRecord.Id, (RecordParams.ImagingModeType, 1));
            AcqAdapter.Instance.Live();

            for (int n = 0; n < times.Length; n++)
            {
                result.FedChecksum += Checksum(FrameBytes(n, realTime || affiliates)) + (affiliates ? Checksum(FrameBytes(n)) : 0);
            }
            IntPtr aff = Marshal.AllocHGlobal(Samples * Beams);
            Action<int, IntPtr, int> direct = (n, src, length) =>
            {
                Marshal.Copy(FrameBytes(n, true), 0, aff, length);
                var affiliate = new AffiliateFrame { FrameAddress = aff, SampleSize = 1, SampleType = SampleTypeEnum.SampleType_BMode_U8, TimeOffset = Period / 2 };
                ((IAcqReceiver)AcqAdapter.Instance).OnFrameData((int)mode.StreamId, StartTime + times[n], src, length, Samples, Beams, 0, new[] { affiliate });
            };
            // Every frame that reaches the post process raises ImageReady, kept or not.
            Feed((int)mode.StreamId, times, n => FrameBytes(n), Samples, Beams, n => result.ImageReadyCount > n, affiliates ? direct : null);
            Marshal.FreeHGlobal(aff);

            FrameBuffer fb = mode.RawInput.GetFrameBuffer();
            result.Times = FrameTimes(fb);
            foreach (double t in result.Times)
            {
                result.ReadChecksum += Checksum(Bytes(fb.GetFrame(t)));
            }
            Console.WriteLine("live{0}: {1} frames in buffer, times [{2}], checksum {3} (fed {4}), ImageReady x{5}{6}",
                realTime ? " + real-time" : "", result.Times.Length, string.Join(", ", result.Times), result.ReadChecksum, result.FedChecksum,
                result.ImageReadyCount, realTime ? ", handler inverted " + result.HandledFrames + " frames" : "");
            return result;
        }

        /// <summary>
        /// A live Mpdi flow mode with EnableMta set: frame n (its bytes n + j) is one packet, and the
        /// slide buffer combines duration packets a window, moving on by interval packets. Returns
        /// the windows that land: their times, and in Packets the packet each slice came from.
        /// </summary>
        public static LiveResult RunMta(int frames, int duration, int interval)
        {
            var result = NewResult();
            var mode = result.Mode = (LiveModeRecord)result.Record.CreateModeRecord(AcqStreamId.TissueQA, ModeType.Flow2D.CreateInstance(N.Mpdi));
            Transact((int)mode.StreamId, (RecordParams.TransGridSize, new IVector3D(Samples, Beams)),
                (RecordParams.SampleType, SampleTypeEnum.SampleType_ColorMode_U8),
                (RecordParams.EnableMta, true), (RecordParams.SlideWindowDuration, duration));
            // The slide interval is read in the BaseOn category, which the acquisition doesn't send.
            mode.SetParameter(ParamCategoryEnum.BaseOn, RecordParams.SlideWindowInterval, interval);
            Transact(LiveRecord.Id, (RecordParams.ImagingModeType, 1));
            AcqAdapter.Instance.Live();
            int size = Samples * Beams * 2; // two bytes a colour sample
            var bytes = new byte[size];
            // After the first full window, every interval packets complete one more.
            Feed((int)mode.StreamId, PeriodTimes(frames), n => FrameBytes(n, false, size), Samples, Beams,
                n => n < frames - 1 || result.ImageReadyCount >= (frames - duration) / interval);

            FrameBuffer fb = mode.RawInput.GetFrameBuffer();
            result.Times = FrameTimes(fb);
            foreach (double t in result.Times)
            {
                Marshal.Copy(fb.GetFrame(t).FrameAddress(), bytes, 0, size);
                var packets = new byte[duration];
                for (int k = 0; k < duration; k++)
                {
                    packets[k] = bytes[k * size / duration];
                }
                result.Packets.Add(packets);
            }
            Console.WriteLine("live Mpdi + MTA ({0} packets, slide {1}): {2} windows, times [{3}], packets [{4}]", duration, interval,
                result.Times.Length, string.Join(", ", result.Times), string.Join(" | ", result.Packets.ConvertAll(p => string.Join(" ", p))));
            return result;
        }

        /// <summary>The real-time handler: one thread; each frame comes back with its bytes inverted.</summary>
        private static void Invert(LiveModeRecord mode, DataManageMessage m, LiveResult result)
        {
            if (m.Description == RealtimeProcessUpdate.ThreadedProcessQuery)
            {
                m.Value = 1;
            }
            else if (m.Description == DataManageUpdate.ProcessFrame)
            {
                var frames = (IList<Frame>)m.Value;
                Frame input = frames[0];
                byte[] bytes = Bytes(input);
                for (int j = 0; j < bytes.Length; j++)
                {
                    bytes[j] = (byte)(255 - bytes[j]);
                }
                Frame output = mode.PostProcess.RealTimeProcess.AllocateFrame(input.FrameTime, input.GridSize, SampleTypeEnum.SampleType_BMode_U8, input.DataId);
                Marshal.Copy(bytes, 0, output.FrameAddress(), bytes.Length);
                frames.Clear();
                frames.Add(output);
                result.HandledFrames++;
            }
        }
    }
}
