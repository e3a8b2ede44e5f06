/*
 * Drives scan conversion and colour mapping end to end through the host: a full job run, then
 * direct calls on records, modes and the native graph transformer. The first test compares every
 * output pixel with the colour table entry of the frame sample that feeds it. The second shows
 * that the record's invert setting reverses the table and is copied to the mode's render record.
 * The third shows that a transformer without geometry refuses to initialise and to transform.
 */
using System;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Record = Alsaren.DataManager.Records.Record;
using Alsaren.DataManager.Utilities;
using Alsaren.Enums;
using Alsaren.GraphTransform;
using Alsaren.Infrastructure.DataTypes;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class ScanConversionTests
    {
        private const int W = ScanConversionJob.Width;
        private const int H = ScanConversionJob.Height;

        [Fact]
        public void LiveFrameIsDrawnThroughTheRegisteredColourTable()
        {
            var r = ScanConversionJob.Run();
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Each pixel must come from a two-step lookup: SampleAt maps the pixel to a
                    // frame index, and the frame value at that index picks the table entry, so a
                    // wrong mapping or a wrong table both fail here.
                    Assert.Equal(r.Table[r.Frame[r.SampleAt(x, y)]], r.Pixel(r.Image, x, y));
                }
            }
            // The PMVI calls answer through the Linux library.
            Assert.Equal(7, r.TimeIndex);
        }

        [Fact]
        public void ColourTableFollowsTheRecordsInvertSettingAndIsKeptOnTheRenderRecord()
        {
            // The host must be started before the factory can create records.
            Host.Start();
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            // Set on the record, not on the mode, so the asserts below also show how the setting
            // travels to the render record.
            record.SetParameter(RecordParams.C_INVERT, true);
            using (var table = ExampleImageLut.GetColorTable(mode))
            {
                var colors = new int[table.Length];
                // Copies table.Length ints from the native table's address into the managed array
                // so the entries can be compared; the table is disposed when the using block ends.
                System.Runtime.InteropServices.Marshal.Copy(table.Address, colors, 0, colors.Length);
                // With invert on, entry 0 is 0xFFFFFFFF and entry 255 is 0xFF000000.
                Assert.Equal(unchecked((int)0xFFFFFFFF), colors[0]);
                Assert.Equal(unchecked((int)0xFF000000), colors[255]);
            }
            // The base class copied the record's value to the render record on the way.
            Assert.True(mode.RenderRecord.GetParameter<bool>(RecordParams.C_INVERT));
            Assert.Equal(256, mode.RenderRecord.GetParameter<int[]>(RecordParams.ColorMapTable).Length);
        }

        [Fact]
        public void TransformWithoutGeometryIsRefused()
        {
            Host.Start();
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            using (var gt = new GraphTransformerProxyNative(record.ImagePP))
            using (var image = new NativeArray(16))
            {
                // The record was created without any geometry, so Initialize must return false.
                Assert.False(gt.Initialize());
                var par = new TransformParam { _streamType = "B", _stream = image.Start };
                // The same missing geometry must make the transform throw rather than write into
                // the 2 by 2 target.
                Assert.Throws<InvalidOperationException>(() =>
                    gt.Transform2DFrameOnly(par, 8, image, new IntRect(0, 0, 2, 2), IntPtr.Zero));
            }
        }
    }
}
