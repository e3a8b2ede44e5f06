/*
 * Checks the coordinate transforms and geometry descriptors built from example records. Linear and
 * convex scans are run with fixed depth and width, and every point mapped from beam or probe space
 * must map back, while the fitted window must contain the scan's extents at about a 4:3 ratio.
 * Further tests cover time-motion and Doppler descriptors, a linear scan fitted to a window's
 * width, a Doppler geometry mapping depth as its scan does, interpolated index lookup and the
 * sample-track mapping. All parameter reads use the single time stamp T.
 */
using Alsaren.DataManager.Algorithms;
using Alsaren.DataManager.CoordinatesTransformation;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Infrastructure;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class GeometryTests
    {
        private static readonly TimeStamp T = new TimeStamp(1.0);

        private static void Near(double expected, double actual)
        {
            // Six decimal places absorbs rounding in the transform chains.
            Assert.Equal(expected, actual, 6);
        }

        [Fact]
        public void Job_PointComesBack_CornerOnDepthAndWidth_FitHoldsScan()
        {
            var results = new GeometryJob.GeometryResult[2];
            foreach (bool convex in new[] { false, true })
            {
                // Linear results go to slot 0 and convex to slot 1, so the corner checks below can
                // pick them apart.
                var r = results[convex ? 1 : 0] = GeometryJob.Run(convex, false);
                Near(r.BeamPoint.X, r.BackToBeam.X);
                Near(r.BeamPoint.Y, r.BackToBeam.Y);
                Near(r.ProbePoint.X, r.BackToProbe.X);
                Near(r.ProbePoint.Z, r.BackToProbe.Z);
                // Scan space must differ from probe space, or the round trips above would prove
                // nothing.
                Assert.NotEqual(r.ScanPoint.X, r.ProbePoint.X);
                Near(8.0, r.Descriptor.DepthEnd);
                // Linear width is 4.0 in depth units, while the convex width of 1.0 is an angle.
                Near(convex ? 1.0 : 4.0, r.Descriptor.Width);
                double top = 0, bottom = 0, left = 0, right = 0;
                Assert.Equal(TransformResultEnum.Success, r.Beam.GetExtents(ref top, ref bottom, ref left, ref right));
                // The fitted window, origin plus maximum values, must contain the left and right
                // extents of the beam geometry.
                Assert.True(r.FitOrigo.X <= left && r.FitOrigo.X + r.FitMaxValues.X >= right);
                // Vertical containment allows 1e-9 either way, as top and bottom can land on the
                // window edge up to rounding.
                Assert.True(r.FitOrigo.Y <= top + 1e-9 && r.FitOrigo.Y + r.FitMaxValues.Y >= bottom - 1e-9);
                // Width over height must fall between 1.33 and 1.34, close to 4:3.
                Assert.True(r.FitMaxValues.X / r.FitMaxValues.Y > 1.33 && r.FitMaxValues.X / r.FitMaxValues.Y < 1.34);
            }
            var (linear, sector) = (results[0], results[1]);
            // The linear corner lies at half the width, 4 / 2 = 2, and at the end depth 8.
            Near(2.0, linear.Corner.X);
            Near(8.0, linear.Corner.Y);
            // Radius from origo (0, -2): 2 + start depth 1 + 7 = 10, at half the width 0.5 rad.
            Near(10 * System.Math.Sin(0.5), sector.Corner.X);
            Near(10 * System.Math.Cos(0.5) - 2, sector.Corner.Y);
            // The convex descriptor reads Origo2D.
            Near(-2.0, ((ConvexCoordinate)sector.Descriptor).OrignalZeroRadius);
        }

        [Fact]
        public void TimeMotionJob_DescriptorsReadTheCache_BeamCornerLandsOnItsPixel_DopplerMath()
        {
            var r = GeometryJob.RunTimeMotion(false);
            Assert.Equal(2.0f, r.Tissue.SweepSpeed);
            Near(8.0, r.Tissue.DepthEnd);
            // 0.5 / 4000 = 0.000125.
            Near(0.5 / 4000, r.Pwv.WaveRange);
            Assert.Equal(-3.0f, r.StrainRate.Min);
            Assert.Equal(3.0f, r.StrainRate.Max);
            var g = r.Convex;
            var size = g.RenderCache.GetParameter<IVector3D>(RecordParams.Grid_Out_Size, T);
            // A scan point maps to pixels as (point − origin) × (pixels − 1) / maximum value; with
            // a corner 3 units past the origin, a maximum of 6 and 101 pixels, that gives 50.
            Near((g.Corner.X - g.FitOrigo.X) * (size.X - 1) / g.FitMaxValues.X, r.ScreenPoints[6]);
            Near((g.Corner.Y - g.FitOrigo.Y) * (size.Y - 1) / g.FitMaxValues.Y, r.ScreenPoints[7]);
            Near(-0.5, r.Range.Start.Time);
            Near(0.5, r.Range.End.Time);
            // The descriptor read a speed interval under a name and a category that nothing answers.
            Near(-1.0, r.Doppler.Interval.Start.Time);
            Near(0.0, r.Doppler.Interval.End.Time);
            // 1540 / (2 × 4000) = 0.1925.
            Near(1540.0 / (2 * 4000), r.AmbiguousPosition);
            // 1540 × 4000 / (4 × 5e6) = 0.308.
            Near(1540.0 * 4000 / (4 * 5e6), r.FlowVNyquist);
        }

        [Fact]
        public void ProbeToBeamChain_MatchesRenderCacheTransform()
        {
            var r = GeometryJob.Run(true, false);
            var beam = default(DVector3D);
            Assert.Equal(TransformResultEnum.Success,
                r.Beam.ProbeSpaceToBeamSpace(RecordParams.TrueSpaceToBeamSpace, r.Probe, r.ProbePoint, ref beam));
            Near(r.BackToBeam.X, beam.X);
            Near(r.BackToBeam.Y, beam.Y);
            var probe = default(DVector3D);
            // The reverse step must reproduce the original probe X.
            r.Beam.BeamSpaceToProbeSpace(r.Probe, beam, ref probe);
            Near(r.ProbePoint.X, probe.X);
        }

        // Display_Type set on the record never reached the fit, so a linear scan was fitted by
        // height and cut at the sides; the descriptors read the fit under names nothing answers.
        [Fact]
        public void LinearScanIsFittedToTheWindowWidth_DescriptorReadsTheFit()
        {
            // A 200 × 400 viewport fitted by width gives a maximum X equal to the 3.8 scan width
            // and a maximum Y of 3.8 × 400 / 200 = 7.6.
            Host.Start();
            var record = (Records.Record)Factory.CreateScannerObject(Modes.ModeType.Record, false);
            var mode = record.CreateModeRecord(Alsaren.Enums.AcqStreamId.TopTissue, (Modes.ModeType)Modes.ModeType.Tissue2D);
            var pc = mode.ProcessingOutput;
            mode.SetParameter(RecordParams.LinearVector, true);
            pc.SetParameter(RecordParams.GridSize, GeometryJob.Grid, T);
            pc.SetParameter(RecordParams.StartDepth, 0.5, T);
            pc.SetParameter(RecordParams.EndDepth, 6.5, T);
            pc.SetParameter(RecordParams.Width2D, 3.8, T);
            pc.SetParameter(RecordParams.Origo2D, new DVector3D(0, 0), T);
            record.SetParameter(RecordParams.Display_Type, "Linear");
            mode.RenderRecord.ViewPort = new Alsaren.Infrastructure.DataTypes.IntRect(0, 0, 200, 400);
            mode.RenderRecord.ConnectRenderCache(new Processing.RenderUnitNode(nameof(ExampleDisplayUnit), string.Empty, Host.UnitCreator), false);
            var rc = mode.RenderRecord.GetRenderCache(0);
            // The flip is set on the render cache; the descriptor made afterwards must report it
            // through LeftRight.
            rc.SetParameter(RecordParams.LR_Flip, true);
            var origo = rc.GetParameter<DVector3D>(RecordParams.ScanTransformOrigo, T);
            var size = rc.GetParameter<DVector3D>(RecordParams.ScanCoordMaxValues, T);
            Near(3.8, size.X);
            Near(7.6, size.Y);
            var c = new LinearCoordinate(rc, T);
            // The descriptor must read the same origin and size the render cache gives.
            Assert.Equal(origo, c.TrueOrigo);
            Assert.Equal(size, c.MaxValues);
            Assert.True(c.LeftRight);
        }

        // The Doppler kinds had no sample ratio, so every point mapped to the last sample.
        [Fact]
        public void DopplerGeometryMapsDepthAsItsScanDoes()
        {
            foreach (bool convex in new[] { false, true })
            {
                var r = GeometryJob.Run(convex, false);
                // The Doppler geometry is built from the same processing output, so both must
                // place a given depth on the same sample.
                var doppler = new BeamLevelGeometry(r.Mode.ProcessingOutput, T, Modes.ModeType.Doppler);
                DVector3D point = new DVector3D(0, 4.0), scan = default, dopplerScan = default;
                r.Beam.ScanSpaceToBeamSpace(RecordParams.TrueSpaceToBeamSpace, point, ref scan);
                doppler.ScanSpaceToBeamSpace(RecordParams.TrueSpaceToBeamSpace, point, ref dopplerScan);
                // The point must land strictly inside the grid, so a mapping that clamps to either
                // end cannot pass by coincidence.
                Assert.InRange(scan.Samples, 1, GeometryJob.Grid.Samples - 2);
                Near(scan.Samples, dopplerScan.Samples);
            }
        }

        [Fact]
        public void InterpolatedIndex_NotBracketed_GivesEndIndex()
        {
            // 15 lies between 10 and 20, giving index 1.5; 25 lies past the end and gives the last
            // index, 2; −5 lies before the start and gives 0.
            Near(1.5, Algorithm.InterpolatedIndex(new[] { 0.0, 10, 20 }, 15));
            Near(2.0, Algorithm.InterpolatedIndex(new[] { 0.0, 10, 20 }, 25));
            Near(0.0, Algorithm.InterpolatedIndex(new[] { 0.0, 10, 20 }, -5));
            // In a descending array, 25 lies before the first value, so the first index, 0, is
            // expected.
            Near(0.0, Algorithm.InterpolatedIndex(new[] { 20.0, 10, 0 }, 25));
        }

        [Fact]
        public void SampleTrackTest_RatioOfOneStaysOne()
        {
            var r = GeometryJob.Run(false, false);
            var to = default(DVector3D);
            r.Beam.ScanSpaceToBeamSpace(RecordParams.Test_MModeSampleTrackSignalFromScanSpaceToBeamSpace, new DVector3D(0, 8.0), ref to);
            // Depth 8.0 is the end depth and must map to the last sample; depth 0 must map to
            // sample 0.
            Near(GeometryJob.Grid.Samples - 1, to.Samples);
            r.Beam.ScanSpaceToBeamSpace(RecordParams.Test_MModeSampleTrackSignalFromScanSpaceToBeamSpace, new DVector3D(0, 0.0), ref to);
            Near(0, to.Samples);
        }
    }
}
