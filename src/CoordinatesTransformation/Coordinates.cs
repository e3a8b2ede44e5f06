/*
 * Turns stored scan parameters into the geometry used to draw convex sector images and Doppler
 * time-motion traces. ConvexCoordinate reads values from a RenderCache in a fixed order: base
 * initialization, then the first reference mode's processing output, then the zoom window, then
 * angle correction. CoordinateTransform is stateless. From a sector's depth range, angle, width
 * and grid size it projects the four corner samples of the sector onto screen pixels.
 * DopplerTimeMotionCoordinate reads a baseline, a speed interval and a sweep speed for one time
 * stamp from the same kind of cache.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Utilities;

namespace Alsaren.DataManager.CoordinatesTransformation
{
	public class ConvexCoordinate : PhysicalCoordinate, IConvexScanCoordinate, ITissueScanCoordinate, IDmCoordinate
	{
		protected internal double _orignalZeroRadius;

		/// <summary>
		/// RocX value read by Initialize from the first reference mode's processing output at the
		/// given time stamp.
		/// </summary>
		protected internal double _orignalRocx;

		protected const int SampleCount = 100;

		public double OrignalRocx
		{
			get
			{
				return _orignalRocx;
			}
		}

		public double OrignalZeroRadius
		{
			get
			{
				return _orignalZeroRadius;
			}
		}

		public ConvexCoordinate()
		{
		}

		public ConvexCoordinate(RenderCache renderCache, TimeStamp timeStamp)
			: base(renderCache, timeStamp)
		{
			Initialize(renderCache, timeStamp);
		}

		/// <summary>
		/// Returns false when no cache is available, either from the argument or from an earlier
		/// call. It also returns false when the first reference mode has no processing output, and
		/// in that case base initialization has already run. An ErrorTime stamp is replaced by
		/// LastTime before any value is read.
		/// </summary>
		public override bool Initialize(RenderCache renderCache, TimeStamp timeStamp)
		{
			if (timeStamp == TimeStamp.ErrorTime)
			{
				timeStamp = TimeStamp.LastTime;
			}
			if (renderCache != null)
			{
				// A null argument keeps the cache stored earlier rather than clearing it.
				base.RenderCache = renderCache;
			}
			if (base.RenderCache == null)
			{
				return false;
			}
			base.Initialize(renderCache, timeStamp);
			var processingOutput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].ProcessingOutput;
			if (processingOutput == null)
			{
				return false;
			}
			this._orignalRocx = processingOutput.GetDirectValue(RecordParams.RocX, timeStamp, 0.0, true);
			this._orignalZeroRadius = processingOutput.GetDirectValue(RecordParams.Origo2D, timeStamp, DVector3D.Zero, true).Y;
			// ReadZoom runs before the angle-correction block. When angle correction is enabled,
			// its width and mid-beam number overwrite any zoom width and position.
			this.ReadZoom();
			var referenceMode = this.RenderCache.GetRenderRecord().GetReferenceModes()[0];
			var isAngleCorrectionEnable = referenceMode.GetParameter<bool>(RecordParams.IsAngleCorrectionEnable, false);
			if (isAngleCorrectionEnable)
			{
				var parameter = referenceMode.GetParameter<double>(RecordParams.AngleCorrection, 0.0);
				this._width = NumericTools.ToRadians(parameter);
				this._beamPosition = referenceMode.GetParameter<int>(RecordParams.MidBeamNo, 0);
			}
			return true;
		}

		/// <summary>
		/// Acts only when the cache's RenderZoom flag is true and the first reference mode has raw
		/// input; otherwise the depth window, width and beam position keep their earlier values.
		/// TissueM and FlowM modes take only the zoomed depth range. Always returns true.
		/// </summary>
		public override bool ReadZoom()
		{
			if (this.RenderCache != null && this.RenderCache.GetDirectValue(RecordParams.RenderZoom, false, true))
			{
				var rawInput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].RawInput;
				if (rawInput != null)
				{
					var modeType = rawInput.ModeType;
					base._depthStart = this.RenderCache.GetDirectValue(RecordParams.RenderZoomDepthStart, 0.0, true);
					base._depthEnd = this.RenderCache.GetDirectValue(RecordParams.RenderZoomDepthEnd, 0.0, true);
					if (!(modeType == ModeType.TissueM) && !(modeType == ModeType.FlowM))
					{
						this._width = this.RenderCache.GetDirectValue(RecordParams.RenderZoomWidthAngle, 0.0, true);
						this._beamPosition = this.RenderCache.GetDirectValue<double>(RecordParams.RenderZoomPositionAngle, 0.0, true);
					}
				}
			}
			return true;
		}
	}
	public class ConvexTvTissueCoordinate : ConvexCoordinate
	{
		public ConvexTvTissueCoordinate(RenderCache renderCache, TimeStamp timeStamp)
			: base(renderCache, timeStamp)
		{
		}
	}
	public static class CoordinateTransform
	{
		/// <summary>
		/// Returns eight numbers, the pixel x,y of four corners in this order: first beam's first
		/// sample, first beam's last sample, last beam's first sample, last beam's last sample.
		/// Depth samples run along gridSize.X and beams along gridSize.Y.
		/// </summary>
		public static double[] GetScanConvScreenPixelPoints(IVector3D tsGridSize, IVector3D gridSize, double depthStart, double depthEnd, double origoZ, double angle, double width, double rocx, bool virtualConvex, DVector3D origo, DVector3D xDir, DVector3D yDir, DVector3D maxValues)
		{
			var angles = new double[]
			{
			angle,
			width
			};
			// Radii below are measured from origoZ, so the origin is shifted by the same amount to
			// keep both in one frame.
			origo.Y -= origoZ;
			int depthSamples = gridSize.X;
			int beamCount = gridSize.Y;
			int screenWidth = tsGridSize.X;
			int screenHeight = tsGridSize.Y;
			double radiusStart = depthStart - origoZ;
			double radiusEnd = depthEnd - origoZ;
			double angleStart = angles[0] - angles[1] / 2.0;
			double angleEnd = angles[0] + angles[1] / 2.0;

			// Needs at least two beams and two samples, because a count of one divides by zero.
			// Example: 3 beams with angle 0 and width π/2 span -π/4 to π/4 in steps of π/4.
			// depthStart 10, depthEnd 110, origoZ 10 and 101 samples give radii 0 to 100 in steps
			// of 1.
			double angleStep = (angleEnd - angleStart) / (beamCount - 1);
			double radiusStep = (radiusEnd - radiusStart) / (depthSamples - 1);
			var xStep = maxValues.X / (screenWidth - 1);
			var yStep = maxValues.Y / (screenHeight - 1);
			var xDirNorm = Norm2DPoint(xDir);
			var yDirNorm = Norm2DPoint(yDir);
			var firstColvectorSpX = origo.X;
			var firstColvectorSpY = origo.Y;
			// Only the X part of the normalised xDir and the Y part of the normalised yDir enter
			// the scale, so each pixel axis is divided on its own.
			var xStepxDirNx = xStep * xDirNorm.X;
			var yStepyDirNy = yStep * yDirNorm.Y;
			var first = 0.0;
			var zero = 0.0;
			var lastSample = depthSamples - 1;
			var lastBeam = beamCount - 1;
			var rStart = radiusStart;
			// For a virtual convex layout with negative rocx, the start radius is recomputed from
			// the first beam's angle and then used for every beam. With origoZ 0, shifted is 0 and
			// correction is 0, so rStart is radiusStart / cos(angleStart): radiusStart 10 at -π/3
			// gives 20.
			if (virtualConvex && rocx < 0.0)
			{

				var offset = 0.0;
				var tan = Math.Tan(angleStart);
				var factor = 1.0 + tan * tan;
				var shifted = offset - origoZ * tan;
				var halfTerm = Math.Abs(rocx) + tan * shifted;
				shifted *= shifted;
				var correction = Math.Sqrt(halfTerm * halfTerm - factor * shifted) - halfTerm;
				if (Math.Abs(factor) > 1E-06)
				{
					correction /= factor;
				}
				else
				{
					correction = 0.0;
				}
				rStart = (radiusStart + correction) / Math.Cos(angleStart);
			}
			var firstBeamStart = new DVector3D(first, zero);
			var firstBeamEnd = new DVector3D(lastSample, zero);
			var lastBeamStart = new DVector3D(zero, lastBeam);
			var lastBeamEnd = new DVector3D(lastSample, lastBeam);
			ConvertBeamToPixel(firstColvectorSpX, firstColvectorSpY, xStepxDirNx, yStepyDirNy, rStart, radiusStep, angleStart, angleStep, ref firstBeamStart);
			ConvertBeamToPixel(firstColvectorSpX, firstColvectorSpY, xStepxDirNx, yStepyDirNy, rStart, radiusStep, angleStart, angleStep, ref firstBeamEnd);
			ConvertBeamToPixel(firstColvectorSpX, firstColvectorSpY, xStepxDirNx, yStepyDirNy, rStart, radiusStep, angleStart, angleStep, ref lastBeamStart);
			ConvertBeamToPixel(firstColvectorSpX, firstColvectorSpY, xStepxDirNx, yStepyDirNy, rStart, radiusStep, angleStart, angleStep, ref lastBeamEnd);
			var result = new double[8];
			result[0] = firstBeamStart.X;
			result[1] = firstBeamStart.Y;
			result[2] = firstBeamEnd.X;
			result[3] = firstBeamEnd.Y;
			result[4] = lastBeamStart.X;
			result[5] = lastBeamStart.Y;
			result[6] = lastBeamEnd.X;
			result[7] = lastBeamEnd.Y;
			return result;
		}
		/// <summary>
		/// Reads pixel.X as a sample index and pixel.Y as a beam index, and overwrites both with
		/// screen pixels. The angle is measured from the y axis. With the steps above, sample 100
		/// on beam 2 gives radius 100 at π/4, so x and y are both about 70.7 before the origin
		/// offset and step scaling.
		/// </summary>
		private static void ConvertBeamToPixel(double firstColvectorSpX, double firstColvectorSpY, double xStepxDirNx, double yStepyDirNy, double rStart, double dr, double aStart, double da, ref DVector3D pixel)
		{
			var radius = pixel.X * dr + rStart;
			var beamAngle = pixel.Y * da + aStart;
			var x = Math.Sin(beamAngle) * radius;
			var y = Math.Cos(beamAngle) * radius;
			pixel.X = (x - firstColvectorSpX) / xStepxDirNx;
			pixel.Y = (y - firstColvectorSpY) / yStepyDirNy;
		}

		/// <summary>
		/// Returns the XY direction as a unit vector with Z at zero. A zero-length input keeps
		/// length 1 and so returns the zero vector instead of NaN.
		/// </summary>
		private static DVector3D Norm2DPoint(DVector3D point)
		{
			var result = DVector3D.Zero;
			var length = Math.Sqrt(point.X * point.X + point.Y * point.Y);
			if (length.NearlyEqual(0.0))
			{
				length = 1.0;
			}
			result.X = point.X / length;
			result.Y = point.Y / length;
			return result;
		}
	}

	public class DopplerTimeMotionCoordinate : PhysicalCoordinate, IDopplerScanCoordinate, IDmCoordinate
	{
		private static bool DebugCoordinate;
		public TimeInterval Interval
		{
			get;
			private set;
		}

		public float Baseline
		{
			get;
			private set;
		}

		public float SweepSpeed
		{
			get;
			private set;
		}

		public DopplerTimeMotionCoordinate(RenderCache renderCache, TimeStamp timeStamp)
			: base(renderCache, timeStamp)
		{
			Initialize(renderCache, timeStamp);
		}

		/// <summary>
		/// Uses the same cache and time-stamp handling as ConvexCoordinate.Initialize. Values are
		/// read only from the argument cache, so a call with null after a cache was stored returns
		/// true and leaves all three properties unchanged.
		/// </summary>
		public override bool Initialize(RenderCache renderCache, TimeStamp timeStamp)
		{
			if (timeStamp == TimeStamp.ErrorTime)
			{
				timeStamp = TimeStamp.LastTime;
			}
			if (renderCache != null)
			{
				RenderCache = renderCache;
			}
			if (RenderCache == null)
			{
				return false;
			}
			if (renderCache != null)
			{
				Baseline = (float)renderCache.GetParameter<double>(RecordParams.BaseLine, timeStamp, ParamCategoryEnum.Ratio);
				var parameter = default(TimeInterval);
				renderCache.TryGetParameter(RecordParams.Fit_DopplerSpeedInterval, out parameter, timeStamp, ParamCategoryEnum.Ratio);
				// An empty interval goes to the error log call gated by DebugCoordinate, and it is
				// still stored in Interval.
				if (parameter.IsEmpty())
				{
					Logger.WriteLineErrorIf(DopplerTimeMotionCoordinate.DebugCoordinate, "Can't download SpeedInterval from DM. AngleCorrection out of range[-80,80].", System.Array.Empty<object>());
				}
				Interval = parameter;
				SweepSpeed = (float)renderCache.GetParameter(RecordParams.SweepSpeed, 0.0, timeStamp, ParamCategoryEnum.Ratio);
			}
			return true;
		}
	}
}
