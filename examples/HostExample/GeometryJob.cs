/*
 * Builds a Tissue2D mode on a new plain record, with processing-cache geometry for either a linear
 * or a convex scan. One point is traced from beam to scan to probe space, then back through the
 * render cache connected for a 400x300 viewport. The fit origin and extents are read, and the
 * cache is wrapped in a linear or convex coordinate descriptor. RunTimeMotion reuses the convex
 * result to set sweep, pulse frequency and value range, then builds time-motion descriptors and
 * the scan-converted screen points. It also sets up a PW Doppler mode, and a live flow mode whose
 * Nyquist velocity follows from a transacted transmit frequency and PRF.
 */
using System;
using Alsaren.DataManager;
using Alsaren.DataManager.CoordinatesTransformation;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Enums;
using Alsaren.Infrastructure.DataTypes;

namespace HostExample
{
    /// <summary>
    /// A Tissue2D mode's beam, scan and probe space on a plain record, the display fit of
    /// its render cache for a viewport, and the coordinate descriptors built from that cache.
    /// </summary>
    public static class GeometryJob
    {
        /// <summary>
        /// Read below as Grid.Samples and Grid.Beams for the traced points and the screen points.
        /// </summary>
        public static readonly IVector3D Grid = new IVector3D(64, 32);
        /// <summary>
        /// Used for the render record in Run and for the PW mode's render record.
        /// </summary>
        public static readonly IntRect ViewPort = new IntRect(0, 0, 400, 300);

        public class GeometryResult
        {
            public ModeRecord Mode;
            public RenderCache RenderCache;
            public BeamLevelGeometry Beam;
            public ProbeLevelGeometry Probe;
            /// <summary>
            /// Each stage of the point trace is kept so that the printed chain can be compared.
            /// </summary>
            public DVector3D BeamPoint, ScanPoint, ProbePoint, BackToProbe, BackToBeam, Corner;
            public DVector3D FitOrigo, FitMaxValues;
            public PhysicalCoordinate Descriptor;
        }

        public class TimeMotionResult
        {
            public GeometryResult Convex;
            public TissueTimeMotionCoordinate Tissue;
            public DopplerTimeMotionCoordinate Doppler;
            public PwvTimeMotionCoordinate Pwv;
            public StrainRateTimeMotionCoordinate StrainRate;
            public double[] ScreenPoints;
            public double FlowVNyquist, AmbiguousPosition;
            public TimeInterval Range;
        }

        public static void Demo()
        {
            Run(false);
            Run(true);
            RunTimeMotion();
        }

        /// <summary>
        /// Linear: width in cm, origo (0, 0). Convex: width in radians about an origo above the
        /// probe face.
        /// </summary>
        public static GeometryResult Run(bool convex, bool print = true)
        {
            // Runs on every call, RunTimeMotion included through Run, before the factory and the
            // unit creator are used.
            Host.Start();
            var r = new GeometryResult();
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            r.Mode = record.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)ModeType.Tissue2D);
            // Every timed parameter is set at this time, and the geometry is read at the same
            // time.
            var t = new TimeStamp(1.0);
            ProcessingCache pc = r.Mode.ProcessingOutput;
            // LinearVector is the opposite of convex, and Display_Type is set to match.
            r.Mode.SetParameter(RecordParams.LinearVector, !convex);
            r.Mode.SetParameter(RecordParams.Roll, 0.5, t);
            pc.SetParameter(RecordParams.GridSize, Grid, t);
            // Convex: depth 1 to 8, width 1 radian, origo at y = -2. Linear: depth 0 to 8, width
            // 4, origo (0, 0).
            pc.SetParameter(RecordParams.StartDepth, convex ? 1.0 : 0.0, t);
            pc.SetParameter(RecordParams.EndDepth, 8.0, t);
            pc.SetParameter(RecordParams.Width2D, convex ? 1.0 : 4.0, t);
            pc.SetParameter(RecordParams.Origo2D, new DVector3D(0, convex ? -2.0 : 0.0), t);
            record.SetParameter(RecordParams.Display_Type, convex ? "Convex" : "Linear");

            r.Beam = new BeamLevelGeometry(pc, t, ModeType.Tissue2D);
            r.Probe = new ProbeLevelGeometry(pc, t);
            // The last sample on beam 8: (63, 8) for the 64x32 grid.
            r.BeamPoint = new DVector3D(Grid.Samples - 1, 8);
            r.Beam.BeamSpaceToScanSpace(r.BeamPoint, ref r.ScanPoint);
            r.Probe.ScanSpaceToProbeSpace(r.ScanPoint, ref r.ProbePoint);
            // The far corner is the last sample of the last beam, (63, 31).
            r.Beam.BeamSpaceToScanSpace(new DVector3D(Grid.Samples - 1, Grid.Beams - 1), ref r.Corner);
            // The ratio is only printed.
            r.Beam.CalculateSampleRadio(r.ScanPoint, out double ratio);

            RenderRecord rr = r.Mode.RenderRecord;
            rr.ViewPort = ViewPort;
            // Connecting a node named ExampleDisplayUnit, made by the host's unit creator, gives
            // the render cache at index 0 that the next lines read.
            rr.ConnectRenderCache(new RenderUnitNode(nameof(ExampleDisplayUnit), string.Empty, Host.UnitCreator), false);
            r.RenderCache = rr.GetRenderCache(0);
            // Maps the probe point back to beam space and then through the crop conversion, so
            // that the printout sets the round trip beside BeamPoint and ProbePoint.
            r.BackToBeam = r.RenderCache.GetParameter(RecordParams.TrueSpaceToBeamSpace, r.ProbePoint, t);
            r.BackToProbe = r.RenderCache.GetParameter(RecordParams.Crop_TrueLevelToBeamLevel, r.BackToBeam, t);
            r.FitOrigo = r.RenderCache.GetParameter<DVector3D>(RecordParams.ScanTransformOrigo, t);
            r.FitMaxValues = r.RenderCache.GetParameter<DVector3D>(RecordParams.ScanCoordMaxValues, t);
            // The output grid is read only for the printout.
            var gridOut = r.RenderCache.GetParameter<IVector3D>(RecordParams.Grid_Out_Size, t);
            // The descriptor kind follows the same flag that chose the geometry.
            r.Descriptor = convex ? new ConvexCoordinate(r.RenderCache, t) : new LinearCoordinate(r.RenderCache, t);
            if (print)
            {
                string kind = convex ? "convex" : "linear";
                Console.WriteLine("geometry {0}: beam {1} -> scan {2} (sample ratio {3:F2}) -> probe {4} -> beam {5} -> probe {6}; far corner {7}",
                    kind, Show(r.BeamPoint), Show(r.ScanPoint), ratio, Show(r.ProbePoint), Show(r.BackToBeam), Show(r.BackToProbe), Show(r.Corner));
                Console.WriteLine("geometry {0}: fit in {1}x{2}: origo {3}, size {4}; {5} depth {6:F2}..{7:F2}, width {8:F2}",
                    kind, gridOut.X, gridOut.Y, Show(r.FitOrigo), Show(r.FitMaxValues), r.Descriptor.GetType().Name,
                    r.Descriptor.DepthStart, r.Descriptor.DepthEnd, r.Descriptor.Width);
            }
            return r;
        }

        /// <summary>
        /// The time-motion descriptors on the convex cache (sweep speed, pulse frequency, value
        /// range set by the host), the scan-converted beam corners in pixels, and the Doppler math
        /// of a PW mode (Nyquist velocity 0.5, span 1, PRF 4 kHz) and of a live flow mode that
        /// gets its transmit frequency and PRF by acquisition transaction.
        /// </summary>
        public static TimeMotionResult RunTimeMotion(bool print = true)
        {
            // Builds the convex geometry without printing it.
            var r = new TimeMotionResult { Convex = Run(true, false) };
            var t = new TimeStamp(1.0);
            RenderCache rc = r.Convex.RenderCache;
            // SweepSpeed and PulseFrequency are set as floats, before the descriptors are built
            // from the cache.
            rc.SetParameter(RecordParams.SweepSpeed, 2.0f);
            rc.SetParameter(RecordParams.PulseFrequency, 4000f);
            rc.SetParameter(RecordParams.Value_Range, new DRect(0.5, -3, 2.0, 6));
            r.Tissue = new TissueTimeMotionCoordinate(rc, t);
            r.Pwv = new PwvTimeMotionCoordinate(rc, t);
            r.StrainRate = new StrainRateTimeMotionCoordinate(rc, t);
            var c = (ConvexCoordinate)r.Convex.Descriptor;
            // Combines the output grid, the input grid, the convex descriptor's geometry, the fit
            // origin, both transform directions and the maximum values; the printout reads
            // elements 2 and 3 as the first beam's end.
            r.ScreenPoints = CoordinateTransform.GetScanConvScreenPixelPoints(rc.GetParameter<IVector3D>(RecordParams.Grid_Out_Size, t),
                Grid, c.DepthStart, c.DepthEnd, c.OrignalZeroRadius, c.Angle, c.Width, c.OrignalRocx, false, r.Convex.FitOrigo,
                rc.GetParameter<DVector3D>(RecordParams.ScanTransformXDir, t), rc.GetParameter<DVector3D>(RecordParams.ScanTransformYDir, t), r.Convex.FitMaxValues);

            // A separate plain record holds the PW Doppler mode.
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            var pw = record.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)ModeType.Doppler);
            pw.SetParameter(RecordParams.VNyquist, 0.5, t);
            pw.SetParameter(RecordParams.VOffset, 1.0, t);
            pw.SetParameter(RecordParams.PRF, 4000.0, t);
            pw.SetParameter(RecordParams.BaseLine, 0.5, t);
            // Read after the Nyquist velocity, offset, PRF and baseline have all been set at t.
            r.Range = pw.GetParameter<TimeInterval>(RecordParams.Range, t);
            pw.TryGetParameter(RecordParams.AmbiguousPosition, out r.AmbiguousPosition, t);
            pw.RenderRecord.ViewPort = ViewPort;
            // The Doppler descriptor needs a connected render cache, made the same way as in Run.
            pw.RenderRecord.ConnectRenderCache(new RenderUnitNode(nameof(ExampleDisplayUnit), string.Empty, Host.UnitCreator), false);
            r.Doppler = new DopplerTimeMotionCoordinate(pw.RenderRecord.GetRenderCache(0), t);

            var live = LiveRecord.Create();
            var flow = (LiveModeRecord)live.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)ModeType.Flow2D);
            // The flow stream gets a 5e6 transmit frequency and a 4000 PRF by transaction before
            // its Nyquist velocity is read, with 0.0 as the default.
            LiveJob.Transact((int)flow.StreamId, (RecordParams.BModeTransmitFrequency, 5e6), (RecordParams.PRF, 4000.0));
            r.FlowVNyquist = flow.GetParameter(RecordParams.VNyquist, 0.0);
            // Only the read value is kept, and the live record is released.
            Alsaren.DataManager.Base.DataModelBase.Release(ref live);
            if (print)
            {
                Console.WriteLine("geometry time motion: sweep {0:F1} depth {1:F2}..{2:F2}; pwv wave range {3:F6}; strain rate {4:F1}..{5:F1} from {6:F1} s; first beam end at pixel ({7:F1}, {8:F1})",
                    r.Tissue.SweepSpeed, r.Tissue.DepthStart, r.Tissue.DepthEnd, r.Pwv.WaveRange, r.StrainRate.Min, r.StrainRate.Max,
                    r.StrainRate.StartTime, r.ScreenPoints[2], r.ScreenPoints[3]);
                Console.WriteLine("geometry doppler: range {0:F3}..{1:F3} m/s, descriptor {2:F3}..{3:F3} m/s at baseline {4:F2}, ambiguous at {5:F4} m; flow v_nyquist {6:F3} m/s",
                    r.Range.Start.Time, r.Range.End.Time, r.Doppler.Interval.Start.Time, r.Doppler.Interval.End.Time, r.Doppler.Baseline, r.AmbiguousPosition, r.FlowVNyquist);
            }
            return r;
        }

        public static string Show(DVector3D v)
        {
            // Prints three components only when the vector has more than two dimensions.
            return v.Dim > 2 ? string.Format("({0:F2}, {1:F2}, {2:F2})", v.X, v.Y, v.Z) : string.Format("({0:F2}, {1:F2})", v.X, v.Y);
        }
    }
}
