/*
 * Tests for saving records in the VRD format and loading them back. MakeRecord builds Tissue2D
 * modes with numbered frames, and Frames turns a mode into a "time:first byte" string so results
 * compare as text. Some tests write to a temporary file and others to an in-memory data object.
 * Other tests overwrite bytes in the saved file through FramePosition and Patch, then check how
 * the reader handles the damage. The constructor starts the Host before each test, and Dispose
 * removes that test's file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FileIO;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataTypes;
using Alsaren.Enums;
using HostExample;
using Xunit;
using Record = Alsaren.DataManager.Records.Record;

namespace Alsaren.DataManager.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so the Host and the static
    /// VrdReadWrite.Converter are not shared with concurrent tests.
    /// </summary>
    [Collection("Host")]
    public class VrdTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file name;
        /// File.Delete in Dispose does not throw if a test never created it.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "VrdTests_" + Guid.NewGuid().ToString("N") + ".vrd");

        public VrdTests()
        {
            Host.Start();
        }

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>A record with Tissue2D modes whose frames hold mode * 50 + frame + byte index.</summary>
        private static Record MakeRecord(int modes, int frames, int samples = 64, int beams = 32)
        {
            var record = new Record();
            var grid = new IVector3D(samples, beams);
            for (int m = 0; m < modes; m++)
            {
                var mode = record.CreateModeRecord(AcqStreamId.TissueQA, (ModeType)ModeType.Tissue2D);
                mode.RawInput.SetSampleType(SampleTypeEnum.SampleType_BMode_U8);
                mode.SetParameter(RecordParams.RawInput_GridSize, grid, new TimeStamp(10));
                var fb = new FrameBuffer(mode.RawInput, true, false);
                for (int n = 0; n < frames; n++)
                {
                    // The first byte of each frame is m * 50 + n, and the byte cast wraps values
                    // above 255; for example, mode 1, frame 2 starts at 52 and is stamped 10 + 2 *
                    // 0.5 = 11.
                    var bytes = Enumerable.Range(0, samples * beams).Select(j => (byte)(m * 50 + n + j)).ToArray();
                    IntPtr p = record.Allocator.Allocate(bytes.Length);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    fb.InsertFrame(new TimeStamp(10 + n * 0.5), p, bytes.Length, grid, 1, SampleTypeEnum.SampleType_BMode_U8);
                }
            }
            return record;
        }

        /// <summary>Each frame of a mode as "time:first byte".</summary>
        private static string Frames(ModeRecord mode)
        {
            FrameBuffer fb = mode.RawInput.GetFrameBuffer();
            // A mode without a frame buffer yields an empty string instead of throwing.
            return string.Join(" ", Enumerable.Range(0, fb?.TotalFrames() ?? 0).Select(i =>
            {
                fb.GetFrameTime(i, out TimeStamp t);
                return (double)t + ":" + Marshal.ReadByte(fb.GetFrame(t).FrameAddress());
            }));
        }

        /// <summary>
        /// Walks the file through its length-prefixed blocks to the length prefix of the given
        /// frame block. It skips the first block plus four more bytes, then the second block, then
        /// jumps to the stored 64-bit offset plus 5, and then skips `frame` whole blocks.
        /// </summary>
        private static long FramePosition(string path, int frame)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                var s = r.BaseStream;
                int n = r.ReadInt32();
                s.Position += n + 4;
                n = r.ReadInt32();
                s.Position += n;
                s.Position = r.ReadInt64() + 5;
                for (int i = 0; i < frame; i++)
                {
                    n = r.ReadInt32();
                    s.Position += n;
                }
                return s.Position;
            }
        }

        private static void Patch(string path, long position, byte[] bytes)
        {
            // OpenWrite does not truncate, so only the given bytes change and the rest of the file
            // stays as written.
            using (var s = File.OpenWrite(path))
            {
                s.Position = position;
                s.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void ExampleSavesAndLoadsTheFrozenLiveRecord()
        {
            var result = VrdJob.Run(4, _path);

            // VrdJob.Run returns three text summaries, and all three must describe the same
            // record.
            Assert.Contains("modes [B], 10/10 parameters, 4 frames", result.Saves);
            Assert.Equal(result.Saves, result.Loads);
            Assert.Equal(result.Saves, result.SnapshotLoads);
        }

        [Fact]
        public void SnapshotWrittenToFileLoadsBack()
        {
            var record = MakeRecord(1, 3);
            record.WriteToData(TimeInterval.WholeTimeAxis, TimeInterval.Error, TimeInterval.Error, "VRD", out var data);
            Record.WriteDataToFile(data, _path, "VRD");

            var loaded = Record.ReadFromFile(_path, "VRD", null);

            // MakeRecord(1, 3) gives frames at 10, 10.5 and 11 with first bytes 0, 1 and 2.
            Assert.Equal("10:0 10.5:1 11:2", Frames(loaded.Modes[0]));
            // A write that fails was only logged, so the caller took the file as written.
            Assert.ThrowsAny<IOException>(() => Record.WriteDataToFile(data, Path.Combine(_path + ".missing", "x.vrd"), "VRD"));
        }

        [Fact]
        public void LargeRecordIsWrittenByTheAsyncWriter()
        {
            // Each frame holds 256 * 512 = 131072 bytes, and there are 12 of them.
            var record = MakeRecord(1, 12, 256, 512);
            var done = new ManualResetEventSlim();

            var writer = record.WriteToFile(_path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            // The test waits at most five seconds for the writer's continuation before it reads
            // the file.
            writer.ContinueWith(done.Set);

            Assert.True(done.Wait(5000));
            Assert.Equal(Frames(record.Modes[0]), Frames(Record.ReadFromFile(_path, "VRD", null).Modes[0]));
        }

        [Fact]
        public void FileWithAnotherHeaderHasVersion0AndNoRecord()
        {
            MakeRecord(1, 1).WriteToFile(_path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            // Overwrites the 16 UTF-16 bytes of "OTHERVRD" starting at offset 4, so the header no
            // longer matches the requested format.
            Patch(_path, 4, Encoding.Unicode.GetBytes("OTHERVRD"));

            Assert.Equal(0, ReadWriteManager.GetFileVersion(_path, "VRD"));
            Assert.Null(Record.ReadFromFile(_path, "VRD", null));
        }

        /// <summary>The file version was read for "vrd" but the reader was looked up case-sensitively.</summary>
        [Fact]
        public void FormatNameIsMatchedWhateverItsCase()
        {
            // The format name is lowercase both when writing and when reading.
            MakeRecord(1, 2).WriteToFile(_path, TimeInterval.WholeTimeAxis, "vrd", new object[0]);

            Assert.Equal("10:0 10.5:1", Frames(Record.ReadFromFile(_path, "vrd", null).Modes[0]));
        }

        [Fact]
        public void ParameterKindsRoundTripThroughSmallCache()
        {
            object[] values =
            {
                (short)-3, 2.5f, 1540.5, true, (byte)7, (ushort)9, -5L, 6UL, 8u, 42, new IVector3D(1, 2, 3),
                new DVector3D(1.5, 2.5, 3.5), new DPoint(0.5, 1.5), "probe L7", new[] { 1.5f }, new[] { 2.5 },
                new byte[] { 1, 2 }, new[] { 3, 4 }, new[] { 5L }, new DateTime(2024, 5, 6, 7, 8, 9),
                Enumerable.Range(0, 500).Select(i => new IVector3D(i, i)).ToArray(), new[] { new DVector3D(1, 2, 3) },
                new[] { new DPoint(4, 5) }, new[] { new URMPoint { X = 1, Y = 2, vel = 3 } },
            };
            foreach (var value in values)
            {
                // The cache starts at 16 bytes and is passed by ref, so Serialize must replace it
                // for larger values such as the 500-element vector array. Only the returned length
                // is handed to Deserialize.
                var cache = new byte[16];
                int length = ParameterSerializeUtility.Serialize(value, ref cache);

                var back = ParameterSerializeUtility.Deserialize(cache.Take(length).ToArray());

                Assert.Equal(value, back);
            }
        }

        [Fact]
        public void BadFrameLeavesTheOtherFramesInPlace()
        {
            MakeRecord(2, 3).WriteToFile(_path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            // The +4 steps past the length prefix of block 1, so one byte of mode 0's second frame
            // is damaged.
            Patch(_path, FramePosition(_path, 1) + 4, new byte[] { 9 });

            var loaded = Record.ReadFromFile(_path, "VRD", null);

            // Only mode 0's frame at 10.5 is dropped; mode 1 still has all three frames, with
            // first bytes 50, 51 and 52.
            Assert.Equal("10:0 11:2", Frames(loaded.Modes[0]));
            Assert.Equal("10:50 10.5:51 11:52", Frames(loaded.Modes[1]));
        }

        [Fact]
        public void FrameIntervalLimitsTheFramesSaved()
        {
            // From the frame shown at the start to the first one after the end.
            var frames = new TimeInterval(10.5, 11.2);
            // Frames lie at 10, 10.5, 11, 11.5 and 12. The interval 10.5–11.2 keeps 10.5 and 11,
            // plus 11.5 as the first frame after the end.
            MakeRecord(1, 5).WriteToFile(_path, TimeInterval.WholeTimeAxis, "VRD", new object[] { null, TimeInterval.Error, frames });

            Assert.Equal("10.5:1 11:2 11.5:3", Frames(Record.ReadFromFile(_path, "VRD", null).Modes[0]));
        }

        [Fact]
        public void LoadedTissueModeKeepsLineDensityAndSampleType()
        {
            var record = MakeRecord(1, 1);
            record.WriteToData(TimeInterval.WholeTimeAxis, TimeInterval.Error, TimeInterval.Error, "VRD", out var data);

            var loaded = Record.ReadFromData(data, "VRD", false).Modes[0];

            Assert.Equal(SampleTypeEnum.SampleType_BMode_U8, ((StoreRecord)data).RenderRecords[0].ModeRecords[0].SampleType);
            // The expected 64 is MakeRecord's default sample count, the first component of the
            // grid.
            Assert.Equal(64, loaded.GetParameter<int>(RecordParams.B_2D_Line_Density_Last));
        }

        /// <summary>
        /// Counts calls to ConvertFrameData; the other members return fixed values.
        /// </summary>
        private class CountingConverter : IDataConverter
        {
            public int Converted;

            public ParamCategoryEnum ToParamCategory(string category) => ParamCategoryEnum.BuiltIn;

            public object Deserialize(VarParamType varType, byte[] pureData) => null;

            public void ConvertFrameData(IStoreRecord storeRecord) => Converted++;
        }

        [Fact]
        public void SnapshotIsNotConvertedAsTheLastFileRead()
        {
            var record = MakeRecord(1, 1);
            record.WriteToFile(_path, TimeInterval.WholeTimeAxis, "VRD", new object[0]);
            // Writes the int 15 at offset 20 of the saved file. That file must still load, and it
            // is read before the snapshot, so the later read follows a file read.
            Patch(_path, 20, BitConverter.GetBytes(15));
            Assert.NotNull(Record.ReadFromFile(_path, "VRD", null));
            record.WriteToData(TimeInterval.WholeTimeAxis, TimeInterval.Error, TimeInterval.Error, "VRD", out var data);
            var converter = new CountingConverter();
            VrdReadWrite.Converter = converter;
            try
            {
                Record.ReadFromData(data, "VRD", false);
            }
            finally
            {
                // Converter is static, so it is reset in finally to keep it from reaching other
                // tests even if the read throws.
                VrdReadWrite.Converter = null;
            }

            Assert.Equal(0, converter.Converted);
        }
    }
}
