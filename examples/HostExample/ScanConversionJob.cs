/*
 * Takes the first frame of LiveJob.Run(1) and scan-converts it with a GraphTransformerProxyNative
 * into a 40x48 BGRX image through the tissue colour table. It then repeats the conversion with a
 * synthetic second stream for the two-stream transforms, draws two time-motion columns and runs
 * the PMVI accumulation calls. Results go into a ScanResult, whose Pixel and SampleAt let the
 * printed report relate an output pixel to the frame sample it came from. Parameters are set
 * before Initialize, and the one native image buffer is copied out after each transform because
 * the next transform draws into it again. The flow stream and the accumulator live in
 * hand-allocated native memory that is freed after the using block.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;

namespace HostExample
{
    /// <summary>
    /// A live frame scan-converted by GraphTransformerProxyNative through the colour table
    /// of the registered ImagelutProxy; the two-stream transforms with a "C" stream that is 200 on
    /// the first half of the beams; time-motion lines in columns 5 and 6; PMVI accumulation.
    /// </summary>
    public static class ScanConversionJob
    {
        /// <summary>
        /// Output image size in pixels; SampleAt divides by these, so they must stay positive.
        /// </summary>
        public const int Width = 40;
        public const int Height = 48;
        /// <summary>
        /// Byte value written into the first half of the synthetic C stream; the second half stays
        /// zero.
        /// </summary>
        public const int FlowValue = 200;

        /// <summary>
        /// Everything Run produces, kept for the report and for callers that check the results.
        /// </summary>
        public class ScanResult
        {
            /// <summary>
            /// Samples per beam (frame.GridSize.X); Beams is GridSize.Y, and SampleAt treats the
            /// frame as Beams runs of Samples bytes each.
            /// </summary>
            public int Samples;
            public int Beams;
            /// <summary>
            /// Bytes per image row, which may exceed Width*4; every row offset uses it.
            /// </summary>
            public int Pitch;
            public byte[] Frame;
            public uint[] Table;
            /// <summary>
            /// Copy of the single-stream B image; TwoStream holds the mix, B+PPI and colour-only
            /// images in that order.
            /// </summary>
            public byte[] Image;
            public byte[][] TwoStream;
            public byte[] TimeMotion;
            /// <summary>
            /// Frame samples 1 to 16 as ints, the vector table of the first time-motion stream.
            /// </summary>
            public int[] Line;
            public int TimeIndex;

            public uint Pixel(byte[] image, int x, int y)
            {
                // Reads 4 bytes at row y and column x; for example x 13, y 20 and a pitch of 160
                // read bytes 3252 to 3255.
                return BitConverter.ToUInt32(image, y * Pitch + x * 4);
            }

            /// <summary>The sample a pixel maps to (nearest beam and sample).</summary>
            public int SampleAt(int x, int y)
            {
                // Integer division rounds down. With 64 beams and 128 samples, pixel (13, 20)
                // takes beam 13*64/40 = 20 and sample 20*128/48 = 53, giving index 20*128+53 =
                // 2613. While x < Width and y < Height, beam and sample stay below Beams and
                // Samples.
                return (x * Beams / Width) * Samples + y * Samples / Height;
            }
        }

        public static ScanResult Run()
        {
            // The first frame time of the live buffer selects the frame that all conversions below
            // use.
            LiveJob.LiveResult live = LiveJob.Run(1);
            FrameBuffer fb = live.Mode.RawInput.GetFrameBuffer();
            fb.GetFrameTime(0, out TimeStamp time);
            Frame frame = fb.GetFrame(time);
            // lut is disposed at the end of Run, after the report that calls lut.Grey.
            ExampleImageLut lut = ExampleImageLut.Create(live.Mode);
            // Pitch is the display row size that DisplaySetting gives for BGRX at Width pixels.
            var r = new ScanResult
            {
                Samples = frame.GridSize.X, Beams = frame.GridSize.Y, Frame = LiveJob.Bytes(frame),
                Pitch = DisplaySetting.GetDisplaySpace(BfColorFormat.Bf_BGRX, Width)
            };
            // Synthetic C stream the size of the frame; only the first half of its bytes hold
            // FlowValue.
            var flow = new byte[r.Frame.Length];
            Array.Fill(flow, (byte)FlowValue, 0, flow.Length / 2);
            // Unmanaged copies for the native calls; acc receives the PMVI accumulation and is
            // also flow.Length bytes.
            IntPtr flowPtr = Marshal.AllocHGlobal(flow.Length), acc = Marshal.AllocHGlobal(flow.Length);
            Marshal.Copy(flow, 0, flowPtr, flow.Length);
            // The table, transformer and image buffer are disposed in reverse order when the block
            // ends.
            using (ColorTable table = lut.GetColorTable(CDE_DataType.CDE_TISSUE, BfColorFormat.Bf_BGRX))
            using (var gt = new GraphTransformerProxyNative(live.Record.ImagePP))
            using (var image = new NativeArray((long)r.Pitch * Height))
            {
                // Reads table.Length 32-bit entries from the table's native memory; unchecked
                // keeps the bit pattern, so an entry with the top bit set becomes a large uint.
                var ints = new int[table.Length];
                Marshal.Copy(table.Address, ints, 0, ints.Length);
                r.Table = Array.ConvertAll(ints, i => unchecked((uint)i));
                // Grid sizes are set under stream type "B" before Initialize is called.
                gt.SetParameter(RecordParams.RawInput_GridSize, "B", frame.GridSize);
                gt.SetParameter(RecordParams.VectorIncrement, "B", frame.VectorIncrement);
                gt.SetParameter(RecordParams.Grid_Out_Size, "B", new IVector3D(Width, Height));
                gt.Initialize();
                // Both streams share the tissue colour table; c reads the synthetic flow bytes.
                var b = new TransformParam { _streamType = "B", _stream = frame.FrameAddress(), _colorTable = table };
                var c = new TransformParam { _streamType = "C", _stream = flowPtr, _colorTable = table };
                // Covers the whole image: right 40 and bottom 48, both exclusive.
                var rect = new IntRect(0, 0, Width, Height);
                // No needle mask is passed.
                gt.Transform2DFrameOnly(b, r.Pitch, image, rect, IntPtr.Zero);
                // Each Read copies the buffer, because the next transform draws into the same
                // image.
                r.Image = Read(image);
                r.TwoStream = new byte[3][];
                gt.TransformBFrameMix(b, c, r.Pitch, image, rect);
                r.TwoStream[0] = Read(image);
                gt.TransformBPPIFrame(b, c, r.Pitch, image, rect);
                r.TwoStream[1] = Read(image);
                gt.TransformPMVIFrameOnly(b, r.Pitch, image, rect);
                gt.TransformColorFrameOnly(b, c, r.Pitch, image, rect);
                // TwoStream[2] is taken after the colour-only transform, which is the last to draw
                // into the buffer.
                r.TwoStream[2] = Read(image);

                // Time-motion: column 5 takes samples 1 to 16 of the frame, column 6 (the
                // mix's second stream) the same reversed.
                r.Line = Array.ConvertAll(r.Frame[1..17], v => (int)v);
                // The index tables are all zero, so every column starts at vectorTable[0]; only
                // the columns given a count below take samples.
                var first = new TransformParamTM { _streamType = "M", _colorTable = table, TotalVectors = 16, vectorTable = r.Line,
                    vectorIndexTable = new int[Width], vectorOffsetTable = new int[Width] };
                // r.Line[..] makes a copy, so reversing it leaves the first stream's table in
                // order.
                var second = new TransformParamTM { _streamType = "M", _colorTable = table, TotalVectors = 16, vectorTable = r.Line[..],
                    vectorIndexTable = new int[Width], vectorOffsetTable = new int[Width] };
                Array.Reverse(second.vectorTable);
                // Column 5 of the first stream and column 6 of the second each take 16 samples;
                // all other counts stay 0.
                first.vectorOffsetTable[5] = second.vectorOffsetTable[6] = 16;
                // The time-motion lines get their own buffer with the same pitch and height as the
                // image.
                using (var tm = new NativeArray((long)r.Pitch * Height))
                {
                    gt.TransformTimeMotionLines(first, r.Pitch, tm.Start, Width, IntPtr.Zero);
                    // The mix call draws into the same buffer after the single-stream call, and
                    // TimeMotion is read after both.
                    gt.TransformTimeMotionLinesMix(first, second, r.Pitch, tm.Start, Width);
                    r.TimeMotion = Read(tm);
                }

                // PMVI: the frame is the first; the flow frame differs from it, as time index 7.
                gt.SetPMVIAccFirst(frame.FrameAddress(), acc, r.Samples, r.Beams);
                gt.GetPMVIAccFrame(flowPtr, 7, acc);
                // The time index at point (1, 0) of the flow stream is kept for the report.
                r.TimeIndex = gt.GetPMVITimeIndex(flowPtr, 1, 0);
            }
            Marshal.FreeHGlobal(flowPtr);
            Marshal.FreeHGlobal(acc);

            Console.WriteLine("scan conversion: frame {0}x{1} samples -> image {2}x{3} (pitch {4}), checksum {5}",
                r.Samples, r.Beams, Width, Height, r.Pitch, LiveJob.Checksum(r.Image));
            // Two corners and one inner pixel; (39, 47) is the last pixel, and its sample stays in
            // range as SampleAt shows.
            foreach (var (x, y) in new[] { (0, 0), (13, 20), (39, 47) })
            {
                int s = r.SampleAt(x, y);
                uint px = r.Pixel(r.Image, x, y);
                // s / Samples and s % Samples split SampleAt's index back into beam and sample,
                // since the sample part is below Samples.
                Console.WriteLine("  pixel ({0},{1}) = 0x{2:X8} (grey {3}) <- beam {4} sample {5} = {6}",
                    x, y, px, lut.Grey(px), s / r.Samples, s % r.Samples, r.Frame[s]);
            }
            Console.WriteLine("  B+C mix, B+PPI, colour only: checksums {0}, {1}, {2}", LiveJob.Checksum(r.TwoStream[0]),
                LiveJob.Checksum(r.TwoStream[1]), LiveJob.Checksum(r.TwoStream[2]));
            // (5, 47) and (6, 0) lie in the two drawn columns; (7, 0) is in a column with no
            // samples.
            Console.WriteLine("  time-motion: pixel (5,47) = 0x{0:X8}, (6,0) = 0x{1:X8}, (7,0) = 0x{2:X8}; PMVI time index {3}",
                r.Pixel(r.TimeMotion, 5, 47), r.Pixel(r.TimeMotion, 6, 0), r.Pixel(r.TimeMotion, 7, 0), r.TimeIndex);
            lut.Dispose();
            return r;
        }

        /// <summary>
        /// Copies a native buffer into a new managed array of its full length.
        /// </summary>
        private static byte[] Read(NativeArray array)
        {
            var bytes = new byte[array.Length];
            Marshal.Copy(array.Start, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
