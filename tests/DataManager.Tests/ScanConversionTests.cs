using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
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
                    int v = r.Frame[r.SampleAt(x, y)], f = x < W / 2 ? ScanConversionJob.FlowValue : 0;
                    Assert.Equal(r.Table[v], r.Pixel(r.Image, x, y));
                    Assert.Equal(r.Table[(v + f) / 2], r.Pixel(r.TwoStream[0], x, y));
                    Assert.Equal(r.Table[f != 0 ? f : v], r.Pixel(r.TwoStream[1], x, y));
                    Assert.Equal(r.Pixel(r.TwoStream[1], x, y), r.Pixel(r.TwoStream[2], x, y));
                }
                Assert.Equal(r.Table[r.Line[y * 16 / H]], r.Pixel(r.TimeMotion, 5, y));
                Assert.Equal(r.Table[r.Line[15 - y * 16 / H]], r.Pixel(r.TimeMotion, 6, y));
                Assert.Equal(0u, r.Pixel(r.TimeMotion, 7, y));
            }
            Assert.Equal(0xFF000000u | 0x010101u * 154, r.Table[154]);
            Assert.Equal(7, r.TimeIndex);
        }

        [Fact]
        public void ColourTableFollowsTheRecordsInvertSettingAndIsKeptOnTheRenderRecord()
        {
            Host.Start();
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            var mode = record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty));
            record.SetParameter(RecordParams.C_INVERT, true);
            using (var table = ExampleImageLut.GetColorTable(mode))
            {
                var colors = new int[table.Length];
                System.Runtime.InteropServices.Marshal.Copy(table.Address, colors, 0, colors.Length);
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
                Assert.False(gt.Initialize());
                var par = new TransformParam { _streamType = "B", _stream = image.Start };
                Assert.Throws<InvalidOperationException>(() =>
                    gt.Transform2DFrameOnly(par, 8, image, new IntRect(0, 0, 2, 2), IntPtr.Zero));
            }
        }

        /// <summary>Resolves the library's imports as a Linux machine without GraphTransformer.dll does.</summary>
        private class LinuxOnlyContext : AssemblyLoadContext
        {
            protected override IntPtr LoadUnmanagedDll(string name) =>
                name == "GraphTransformer.dll" ? throw new DllNotFoundException(name) : IntPtr.Zero;
        }

        /// <summary>The PMVI calls were imported from GraphTransformer.dll, not the Linux library.</summary>
        [Fact]
        public void PmviCallsNeedOnlyTheLinuxLibrary()
        {
            var library = new LinuxOnlyContext().LoadFromAssemblyPath(typeof(GraphTransformerProxyNative).Assembly.Location);
            object imagePP = Activator.CreateInstance(library.GetType(typeof(ImagePP).Namespace + ".ImagePPNative"), true);
            dynamic gt = Activator.CreateInstance(library.GetType(typeof(GraphTransformerProxyNative).FullName), imagePP);
            IntPtr first = Marshal.AllocHGlobal(4), next = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(first, 0x01010101);
            Marshal.WriteInt32(next, 0x01090101);
            gt.SetPMVIAccFirst(first, IntPtr.Zero, 2, 2);
            gt.GetPMVIAccFrame(next, 7, IntPtr.Zero);
            Assert.Equal(7, (int)gt.GetPMVITimeIndex(next, 0, 1));
            gt.Dispose();
            Marshal.FreeHGlobal(first);
            Marshal.FreeHGlobal(next);
        }

        /// <summary>ImagelutProxy.cs:166 logged a failed set as GetStaticParameter.</summary>
        [Fact]
        public void FailedStaticSetIsLoggedAsSet()
        {
            Host.Start();
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            var lut = ExampleImageLut.Create(record.CreateModeRecord(AcqStreamId.TopTissue, ModeType.CreateInstance(ModeType.Tissue2D, string.Empty)));
            var log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(log);
            try
            {
                Assert.Equal(ProcessMgr.RunResult.RUN_ERROR, lut.SetStaticParameter(ParamCategoryEnum.Default, RecordParams.Xmin, "not a time"));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("Callback SetStaticParameter(", log.ToString());
        }
    }
}
