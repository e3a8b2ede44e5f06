/*
 * Converts points between scan space (physical X and Y, plus Z for tilted volumes) and beam space
 * (fractional sample, beam and image indices) for sector, linear, Doppler, M-mode and tilted 3D
 * grids. The public and internal entry points switch on _kind and hand off to per-shape helpers.
 * Tilted 3D conversions fold the elevation plane into 2D, reuse the 2D sector or linear mapping,
 * and carry the elevation angle as Z. SetKind must run on every kind change so that _kind3D and
 * the stored dimension count stay in step. Probe-space conversions chain through a
 * ProbeLevelGeometryBase, and GetExtents builds a bounding box from the same mappings.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Algorithms;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure;
using static Alsaren.DataManager.Data.VarParam;
using static Alsaren.DataManager.Data.NumericExtension;

namespace Alsaren.DataManager.Geometry
{
	/// <summary>
	/// Describes the geometry of a beam-level imageFrame or grid.
	/// </summary>
	public class BeamLevelGeometryBase : GeomBase
	{
		/// <summary>Corresponds to the GS_KIND parameter.</summary>
		protected BeamLevelGeomEnum _kind;
		/// <summary>Corresponds to the GS_3DKIND parameter.</summary>
		protected BeamLevelGeom3DEnum _kind3D;

		/// <summary>Example: 512 x 256.</summary>
		protected internal IVector3D _gridSize;
		/// <summary>Example: (-7.4, 0.0, 0.).</summary>
		protected internal DVector3D _origo;
		/// <summary>Corresponds to the GS_ROCX parameter.</summary>
		protected internal double _rocx;
		/// <summary>Corresponds to the GS_TILT parameter.</summary>
		protected internal double _tilt;
		/// <summary>Corresponds to the GS_DEPTH_START parameter.</summary>
		protected internal double _depthStart;
		/// <summary>Corresponds to the GS_DEPTH_END parameter.</summary>
		protected internal double _depthEnd;
		protected internal bool _isAdjustBcBoundary;
		/// <summary>Corresponds to the GS_WIDTH parameter.</summary>
		protected double _width;

		/// <summary>Corresponds to the GS_LINEAR_PROBE parameter.</summary>
		protected bool _isLinearProbe;
		/// <summary>Corresponds to the GS_TVIEW parameter.</summary>
		protected bool _tView;
		/// <summary>Corresponds to the GS_TVIEW_CURVED_PLANE parameter.</summary>
		protected bool _tViewCurvedPlane;
		/// <summary>Corresponds to the GS_VARIABLE_VECTOR_SPACING parameter.</summary>
		protected bool _variableVectorSpacing;
		/// <summary>
		/// Backing storage handed to AsArray in the constructor to produce _vectorAngles.
		/// </summary>
		object _vectorAnglesVar;
		/// <summary>Corresponds to the GS_VECTOR_POSITIONS parameter.</summary>
		protected double[] _vectorAngles;

		/// <summary>Corresponds to the GS_ELEVATION_TILT parameter.</summary>
		protected double _elevationTilt;
		/// <summary>Corresponds to the GS_ELEVATION_WIDTH parameter.</summary>
		protected double _elevationWidth;
		/// <summary>Corresponds to the GS_TILT_ORIGO parameter.</summary>
		protected double _tiltOrigo;
		/// <summary>Corresponds to the GS_VARIABLE_IMAGE_SPACING parameter.</summary>
		protected bool _variableImageSpacing;
		/// <summary>
		/// Backing storage handed to AsArray in the constructor to produce _imageAngles.
		/// </summary>
		object _imageAnglesVar;
		/// <summary>Corresponds to the GS_IMAGE_POSITIONS parameter.</summary>
		protected double[] _imageAngles;

		/// <summary>Corresponds to the GS_VOLUME_SHIFT parameter.</summary>
		protected double _volumeShift;
		/// <summary>Corresponds to the GS_START_SWEEP_POSITION parameter.</summary>
		protected int _startSweepPos;
		protected int _bcWidSyncBeam;
		/// <summary>
		/// Readonly and set to 0.0 here, so every instance holds the same value. The == operator
		/// and SectorBeamSpaceToScanSpace still read it.
		/// </summary>
		private readonly double _probeOrigo = 0.0;

		public BeamLevelGeometryBase()
		{
			// Both arrays are created before Reset. Reset leaves them, _isLinearProbe and
			// _rocx-independent flags such as _isAdjustBcBoundary untouched.
			_imageAngles = AsArray(ref _imageAnglesVar, 0);
			_vectorAngles = AsArray(ref _vectorAnglesVar, 0);
			Reset();
		}

		public bool IsLinearScan()
        {
            return _kind == BeamLevelGeomEnum.Linear || _kind == BeamLevelGeomEnum.Linear_3DTilt;
        }
		double sampleIncrement()
		{
			// Spacing between adjacent samples, for example depths 0 to 0.15 over 512 samples
			// gives 0.15 / 511. A grid with one sample divides by zero.
			return (_depthEnd - _depthStart) / (_gridSize.Samples - 1);
		}
		double SectorStartAngle()
		{
			// The sector spans _width radians centred on _tilt, so tilt 0.1 and width 1.2 give
			// -0.5 to 0.7.
			return (_tilt - 0.5 * _width);
		}
		double SectorEndAngle()
		{
			return (_tilt + 0.5 * _width);
		}
		double LinearLeft()
		{
			// Linear beams spread _width laterally, centred on _origo.X.
			return (_origo.X - 0.5 * _width);
		}
		double LinearRight()
		{
			return (_origo.X + 0.5 * _width);
		}

		protected void SetKind(BeamLevelGeomEnum kind)
		{
			_kind = kind;
			// Only the two tilt kinds get the Tilted sub-kind. The Free3D and Flow3D kinds report
			// three dimensions but keep None3D.
			_kind3D = BeamLevelGeom3DEnum.None3D;
			if (_kind == BeamLevelGeomEnum.Linear_3DTilt
				|| _kind == BeamLevelGeomEnum.Sector_3DTilt)
				_kind3D = BeamLevelGeom3DEnum.Tilted;
			// The dimension count is recomputed here, so the == operator's 3D branch depends on
			// SetKind having run after the last kind change.
			Dimensions(CalcDimensions());
		}

		internal void Reset()
		{
			// SetKind runs first so _kind3D and the dimension count are reset together with the
			// kind.
			SetKind(BeamLevelGeomEnum.None);
			_depthStart = _depthEnd = 0;
			_width = _tilt = 0;
			_gridSize = default(IVector3D);
			_origo.Set(0, 0, 0);
			_rocx = 0;
			_tView = false;
			_tViewCurvedPlane = true;
			_variableVectorSpacing = false;
			_elevationTilt = 0;
			_elevationWidth = 0;
			_tiltOrigo = 0;
			_variableImageSpacing = false;
			_volumeShift = 0;
			_startSweepPos = 0;
		}

		public static bool operator == (BeamLevelGeometryBase a, BeamLevelGeometryBase b)
		{
			// The casts to Object make these reference comparisons, so this operator does not call
			// itself recursively.
			if ((Object)a == (Object)b) { return true; }
			if ((Object)a == null || (Object)b == null) { return false; }
			// Equal kinds imply equal dimension counts, so the 3D check further down can read a
			// alone.
			if (a._kind != b._kind) return false;
			if (a._gridSize != b._gridSize) return false;
			if (!a._width.NearlyEqual(b._width)) return false;
			if (!a._tilt.NearlyEqual(b._tilt)) return false;
			if (!a._depthStart.NearlyEqual(b._depthStart)) return false;
			if (!a._depthEnd.NearlyEqual(b._depthEnd)) return false;
			if (a._origo != b._origo) return false;
			if (a._tView != b._tView) return false;
			if (a._tViewCurvedPlane != b._tViewCurvedPlane) return false;
			if (!a._probeOrigo.NearlyEqual(b._probeOrigo)) return false;
			if (a._variableVectorSpacing != b._variableVectorSpacing) return false;
			// Vector positions are compared only when variable spacing is on. With uniform
			// spacing, differing arrays still compare equal.
			if (a._variableVectorSpacing && !a._vectorAngles.SequenceEqual(b._vectorAngles)) return false;
			// Elevation and image fields matter only for three-dimensional kinds and are ignored
			// otherwise.
			if (a.Dimensions() == 3)
			{
				if (!a._elevationTilt.NearlyEqual(b._elevationTilt)) return false;
				if (!a._elevationWidth.NearlyEqual(b._elevationWidth)) return false;
				if (!a._tiltOrigo.NearlyEqual(b._tiltOrigo)) return false;
				if (a._variableImageSpacing != b._variableImageSpacing) return false;
				if (a._variableImageSpacing && !a._imageAngles.SequenceEqual(b._imageAngles)) return false;
			}
			return true;
		}
		public static bool operator != (BeamLevelGeometryBase a, BeamLevelGeometryBase b)
		{
			return !(a == b);
		}
		int CalcDimensions() 
		{

			switch (_kind)
			{
				case BeamLevelGeomEnum.None:
				case BeamLevelGeomEnum.Trace:
					return 0;

				case BeamLevelGeomEnum.MModeSector:
				case BeamLevelGeomEnum.MModeLinear:
					return 1;

				case BeamLevelGeomEnum.DopplerSector:
				case BeamLevelGeomEnum.DopplerLinear:
					return 1;

				case BeamLevelGeomEnum.Sector:
				case BeamLevelGeomEnum.Linear:
					return 2;

				case BeamLevelGeomEnum.Video:
					return 2;

				case BeamLevelGeomEnum.Sector_3DTilt:
				case BeamLevelGeomEnum.Linear_3DTilt:
				case BeamLevelGeomEnum.Linear_Free3D:
				case BeamLevelGeomEnum.Linear_Flow3D:
				case BeamLevelGeomEnum.Sector_Free3D:
					return 3;

				default: 
					return 0;
			}
		}
		/// <summary>
		/// M-mode kinds fall to WrongKind here, although BeamSpaceToScanSpace accepts them. Doppler
		/// kinds reuse the plain sector or linear mapping.
		/// </summary>
		internal TransformResultEnum ScanSpaceToBeamSpace(RecordParams nameId, DVector3D from, ref DVector3D to)
		{
			switch (_kind)
			{
				case BeamLevelGeomEnum.Sector:
					return SectorScanSpaceToBeamSpace(nameId, from, ref to);

				case BeamLevelGeomEnum.Linear:
					return LinearScanSpaceToBeamSpace(nameId, from, ref to);

				case BeamLevelGeomEnum.Sector_3DTilt:
					// A tilted kind needs a Z coordinate, so a point without one is rejected
					// before conversion.
					if (from.Dim!=3)
						return TransformResultEnum.WrongGridSize;
					return Sector_3DTiltScanSpaceToBeamSpace(nameId, from, ref to);

				case BeamLevelGeomEnum.Linear_3DTilt:
					if (from.Dim != 3) 
						return TransformResultEnum.WrongGridSize;
					return Linear_3DTiltScanSpaceToBeamSpace(nameId, from, ref to);

				case BeamLevelGeomEnum.DopplerSector:
					return SectorScanSpaceToBeamSpace(nameId, from, ref to);

				case BeamLevelGeomEnum.DopplerLinear:
					return LinearScanSpaceToBeamSpace(nameId, from, ref to);

				default: 
					return TransformResultEnum.WrongKind;
			}
		}

		public TransformResultEnum BeamSpaceToScanSpace(DVector3D from, ref DVector3D to)
		{
			switch (_kind)
			{
				case BeamLevelGeomEnum.Sector:
					return SectorBeamSpaceToScanSpace(from, ref to);

				case BeamLevelGeomEnum.Linear:
					return LinearBeamSpaceToScanSpace(from, ref to);

				case BeamLevelGeomEnum.Sector_3DTilt:
					if (from.Dim != 3)
						return TransformResultEnum.WrongGridSize;
					return Sector_3DTiltBeamSpaceToScanSpace(from, ref to);

				case BeamLevelGeomEnum.Linear_3DTilt:
					if (from.Dim != 3) 
						return TransformResultEnum.WrongGridSize;
					return Linear_3DTiltBeamSpaceToScanSpace(from, ref to);

				case BeamLevelGeomEnum.DopplerSector:
				case BeamLevelGeomEnum.MModeSector:
					return SectorBeamSpaceToScanSpace(from, ref to);

				case BeamLevelGeomEnum.DopplerLinear:
				case BeamLevelGeomEnum.MModeLinear:
					return LinearBeamSpaceToScanSpace(from, ref to);
				
				default: 
					return TransformResultEnum.WrongKind;
			}
		}

		TransformResultEnum SectorScanSpaceToBeamSpace(RecordParams nameId, DVector3D from, ref DVector3D to)
		{
			// The output starts as a 2D vector at zero, and the sample and beam indices are then
			// filled in.
			to.Set(0, 0, 0, 2);
			// Make relative to scanner origin
			DVector3D v = new DVector3D(from.X - _origo.X, from.Y - _origo.Y);
			double angle;
			// Atan2(x, y) measures the angle from the +Y (depth) axis, so a point straight below
			// the origin gives 0. The origin itself is set to 0, which keeps the result defined.
			if (v.X == 0 && v.Y == 0) 
				angle = 0; 
			else
				angle = Math.Atan2(v.X, v.Y);
			// Calculate sample
			double ratio;
			CalculateSampleRadio(from, out ratio);
			// The ratio is clamped here because CalculateSampleRadio clamps it only for linear
			// kinds.
			ratio = Math.Max(0, Math.Min(1, ratio));

			if (nameId == RecordParams.Test_MModeSampleTrackSignalFromScanSpaceToBeamSpace)
			{
				// For this test id, any positive depth ratio snaps to the last sample and anything
				// else to the first.
				ratio = ratio > 0 ? 1 : 0;
			}

			to.Samples = ratio * (_gridSize.Samples - 1);

			// Calculate beam
			if (_variableVectorSpacing && angle >= SectorStartAngle() && angle <= SectorEndAngle()) // Variable vector spacing
			{
				// Variable spacing is used only inside the nominal sector. Angles outside it fall
				// through to the uniform, clamped mapping below.
				to.Beams = Algorithm.InterpolatedIndex(_vectorAngles, angle);
				return TransformResultEnum.Success;
			}
			else
			{
				// Uniform case. With tilt 0, width 1.0 and 256 beams, an angle of 0.25 gives (0.25
				// + 0.5) / 1.0 = 0.75, so beam 0.75 * 255 = 191.25.
				double dash = (angle - SectorStartAngle()) / _width;
				dash = Math.Max(0, Math.Min(1, dash));
				to.Beams = dash * (_gridSize.Beams - 1);
				return TransformResultEnum.Success;
			}
		}

		TransformResultEnum LinearScanSpaceToBeamSpace(RecordParams nameId, DVector3D from, ref DVector3D to)
		{
			to.Set(0, 0, 0, 2);
			DVector3D vec = new DVector3D(from.X, from.Y - _origo.Y);
			double cos = Math.Cos(_tilt);
			double tan = Math.Tan(_tilt);
			double dash;
			CalculateSampleRadio(from, out dash);
			dash = Math.Max(0, Math.Min(1, dash));

			if (nameId == RecordParams.Test_MModeSampleTrackSignalFromScanSpaceToBeamSpace)
			{
				dash = dash > 0 ? 1 : 0;
			}

			to.Samples = dash * (_gridSize.Samples - 1);

			// Moves the point back along the tilted beam to depth zero, giving the lateral
			// position where its beam starts.
			double x = vec.X - vec.Y * tan;
			if (_variableVectorSpacing && (x > LinearLeft()) && (x < LinearRight()))
			{
				// The search indexes _vectorAngles up to Beams - 1, so the array must hold at
				// least that many positions. Here the values are lateral positions, not angles.
				int w = _gridSize.Beams;
				int I = 0, J = w - 1;
				while (I <= J)
				{
					// Binary search for the interval i with _vectorAngles[i] <= x <=
					// _vectorAngles[i + 1]. The beam index is i plus the linear fraction inside
					// that interval. Reaching the last index or emptying the range falls through
					// to the uniform mapping.
					int i = (I + J) / 2;
					if (i == w - 1)
					{
						break;
					}
					if (_vectorAngles[i] > x)
						J = i - 1;
					else if (_vectorAngles[i + 1] < x)
						I = i + 1;
                    else
                    {
                        to.Beams = i + (x - _vectorAngles[i]) / (_vectorAngles[i + 1] - _vectorAngles[i]);
                        return TransformResultEnum.Success;
                    }
				}
			}
			// Uniform case. With width 0.04 and LinearLeft at -0.02, x = 0.01 gives 0.75, so beam
			// 0.75 * (Beams - 1).
			dash = (x - LinearLeft()) / _width;
			dash = Math.Max(0, Math.Min(1, dash));
			to.Beams = dash * (_gridSize.Beams - 1);
			return TransformResultEnum.Success;
		}

		TransformResultEnum SectorBeamSpaceToScanSpace(DVector3D from, ref DVector3D to)
		{
			double angle, X, Y;

			int I = (int)from.Beams;
			// The check only guards the array index. The search below uses the uniform angle w to
			// find the bracketing interval and takes its lower listed angle, so the result snaps
			// to a listed angle instead of interpolating. If no interval matches, the truncated
			// beam index is used.
			if (_variableVectorSpacing && I >= 0 && I < _vectorAngles.Length - 1)
			{
				bool found = false;
				double w = _tilt + _width * (from.Beams / (_gridSize.Beams - 1) - 0.5);
				for (int i = 0; !found && i < _vectorAngles.Length - 1; i++)
				{
					if ((_vectorAngles[i] <= w) && (_vectorAngles[i + 1] > w))
					{
						I = i;
						found = true;
					}
				}
				angle = _vectorAngles[I];
			}
			else if (from.Dim < 2) // M-mode
			{
				angle = _tilt;
			}
			else
			{

				// Uniform angle. With tilt 0, width 1.0 and 256 beams, beam 0 gives -0.5, beam 255
				// gives 0.5 and beam 127.5 gives 0.
				angle = _tilt + _width * (from.Beams / (_gridSize.Beams - 1) - 0.5);
			}

			double depthToPolar;

			if (!_tView || _tViewCurvedPlane)
				depthToPolar = -_origo.Y; // col 2
			else if (_probeOrigo == 0.0) // probeOrigo missing in GeomSetupTool sets so this will be needed for backward compatibility
			{
				// A non-zero _rocx switches to a curved-face correction. Below, d is the root
				// nearer zero of a·d² + 2c·d + b = 0, and the radial distance divides by
				// cos(angle). At angle 0, tan is 0, so b = 0 and d = 0, which gives -origo.Y, the
				// default.
				if (Math.Abs(_rocx) > 0.00001) // Follow GeomSetupTool rules
				{
					double tan = Math.Tan(angle);
					double a = 1 + tan * tan;
					double b = -_origo.Y * tan;
					double c = Math.Abs(_rocx) + tan * b;
					b = b * b;
					double d = (Math.Sqrt((c) * (c) - a * b) - c);
					if (Math.Abs(a) > 0.000000001) // a == 0 iff a = 1 + tan^2, which is a contradiction
						d /= a;
					else
						d = 0;
					depthToPolar = (-_origo.Y + d) / Math.Cos(angle);
				}
				else
					depthToPolar = -_origo.Y / Math.Cos(angle); // col 3
			}
			else
				depthToPolar = -_probeOrigo; // Will follow latest GeomSetupTool rules

			// Radial distance from the apex is the face offset plus the sample's depth below the
			// face.
			double depth = depthToPolar + _depthStart + from.Samples * (_depthEnd - _depthStart) / (_gridSize.Samples - 1);

			// Sine on X and cosine on Y match the angle convention of the inverse mapping, which
			// uses Atan2(x, y).
			X = depth * Math.Sin(angle) + _origo.X;
			Y = depth * Math.Cos(angle) + _origo.Y;

			to.Set(X, Y, 0, 2);
			return TransformResultEnum.Success;
		}

		TransformResultEnum LinearBeamSpaceToScanSpace(DVector3D from, ref DVector3D to)
		{
			// Setting the vector to 2D at zero first leaves only X and Y to assign below.
			to.Set(0, 0, 0, 2);

			double depth = _depthStart + from.Samples * (_depthEnd - _depthStart) / (_gridSize.Samples - 1);
			double sin = Math.Sin(_tilt);
			double cos = Math.Cos(_tilt);
			double Y = depth * cos;

			double xLocal;

			// In this branch _vectorAngles holds lateral offsets, which are interpolated by the
			// beam fraction. It needs at least Beams entries.
			int I = (int)from.Beams;
			if (_variableVectorSpacing && I >= 0 && I < _gridSize.Beams - 1)
			{
				double J = from.Beams - I;
				xLocal = _vectorAngles[I] + J * (_vectorAngles[I + 1] - _vectorAngles[I]);
			}
			else
			{
				xLocal = _width * (from.Beams / (_gridSize.Beams - 1) - 0.5);
			}
			// Beams are parallel lines tilted by _tilt, so deeper samples shift laterally by depth
			// * sin(tilt) and vertically by depth * cos(tilt).
			double dxLocal = xLocal + depth * sin;

			to.X = dxLocal + _origo.X;
			to.Y = Y + _origo.Y;
			return TransformResultEnum.Success;
		}

		TransformResultEnum Sector_3DTiltScanSpaceToBeamSpace(RecordParams nameId, DVector3D from, ref DVector3D to)
		{
			// Map tilt scan space to 2D scan space
			DVector3D from2D = default(DVector3D);
			double tiltAngle = 0;
			// The elevation tilt angle comes back through the ref parameter and later becomes the
			// Z index.
			var result = ScanSpace3DTiltToScanSpace2D(from, ref from2D, ref tiltAngle);
			if (result != TransformResultEnum.Success)
				return result;
			// Map scan space in 2D to beam space
			DVector3D to2D = default(DVector3D);
			// The folded 2D point goes through the ordinary sector mapping, including its
			// clamping.
			result = SectorScanSpaceToBeamSpace(nameId, from2D, ref to2D);
			if (result != TransformResultEnum.Success)
				return result;
			// Use elevation angle for the Z
			double Z = ElevationToBeamSpaceZ(tiltAngle);

			// Set output
			to.Set(to2D.X, to2D.Y, Z);
			return TransformResultEnum.Success;
		}

		TransformResultEnum Linear_3DTiltScanSpaceToBeamSpace(RecordParams nameId, DVector3D from, ref DVector3D to)
		{
			// Map tilt scan space to 2D scan space
			DVector3D from2D = default(DVector3D);
			double tiltAngle = 0;
			var result = ScanSpace3DTiltToScanSpace2D(from, ref from2D, ref tiltAngle);
			if (result != TransformResultEnum.Success)
				return result;
			// Map scan space in 2D to beam space
			DVector3D to2D = default(DVector3D);
			result = LinearScanSpaceToBeamSpace(nameId, from2D, ref to2D);
			if (result != TransformResultEnum.Success)
				return result;
			// Use elevation angle for the Z
			double Z = ElevationToBeamSpaceZ(tiltAngle);

			// Set output
			to.Set(to2D.X, to2D.Y, Z);
			return result;
		}

		TransformResultEnum Sector_3DTiltBeamSpaceToScanSpace(DVector3D from, ref DVector3D to)
		{
			// Get tilt angle from Z in beam space
			double tiltAngle = BeamSpaceZToElevation(from.Z);
			// Map from beam space to 2D scan space
			DVector3D beamSpace = new DVector3D(from.X, from.Y);
			DVector3D from2D = default(DVector3D);
			var result = SectorBeamSpaceToScanSpace(beamSpace, ref from2D);
			if (result != TransformResultEnum.Success)
				return result;
			// Map from 2D scan space to tilt scan space
			result = ScanSpace2DToScanSpace3DTilt(from2D, tiltAngle, ref to);
			return result;
		}

		TransformResultEnum Linear_3DTiltBeamSpaceToScanSpace(DVector3D from, ref DVector3D to)
		{
			// Get tilt angle from Z in beam space
			double tiltAngle = BeamSpaceZToElevation(from.Z);
			// Map from beam space (X and Y only) to 2D scan space
			DVector3D beamSpace = new DVector3D(from.X, from.Y);
			DVector3D from2D = default(DVector3D);
			var result = LinearBeamSpaceToScanSpace(beamSpace, ref from2D);
			if (result != TransformResultEnum.Success)
				return result;
			// Map from 2D scan space to tilt scan space
			result = ScanSpace2DToScanSpace3DTilt(from2D, tiltAngle, ref to);
			return result;
		}

		double ElevationToBeamSpaceZ(double elevation)
		{
			switch (_kind3D)
			{
				case BeamLevelGeom3DEnum.Tilted:
					// Variable image spacing applies only inside the nominal elevation span.
					// Unlike the beam mapping, the uniform result is not clamped, so elevations
					// outside the span give Z below 0 or above Z - 1.
					if (_variableImageSpacing && (elevation >= (_elevationTilt - _elevationWidth*0.5)) && (elevation <= (_elevationTilt + _elevationWidth * 0.5)))
						return Algorithm.InterpolatedIndex(_imageAngles, elevation);
					// Example: elevation tilt 0, width 0.6 and 31 images give, for elevation 0.15,
					// (0.15 + 0.3) / 0.6 = 0.75, so Z = 0.75 * 30 = 22.5.
					double dash = (elevation - (_elevationTilt - _elevationWidth * 0.5)) / _elevationWidth;
					return dash*(_gridSize.Z - 1);

				default:
					// Non-tilted sub-kinds are logged and map to 0.
					Logger.WriteLineError("Invalid 3D kind {0}", _kind3D);
					break;
			}
			return 0.0;
		}

		double BeamSpaceZToElevation(double bsZ)
		{
			switch (_kind3D)
			{
				case BeamLevelGeom3DEnum.Tilted:
					double elevation;
					int I = (int)bsZ;
					if (_variableImageSpacing && I >= 0 && I < (_imageAngles.Length - 1))
					{
						double J = bsZ - I;
						elevation = _imageAngles[I] + J * (_imageAngles[I + 1] - _imageAngles[I]);
					}
					else
					{
						// Inverse of the uniform mapping: Z 22.5 with 31 images and width 0.6
						// gives 0.6 * (22.5 / 30 - 0.5) = 0.15.
						elevation = _elevationTilt + _elevationWidth * (bsZ / (_gridSize.Z - 1) - 0.5);
					}
					return elevation;

				default:
					Logger.WriteLineError("Invalid 3D kind {0}", _kind3D);
					break;
			}
			return 0.0;
		}

		TransformResultEnum ScanSpace3DTiltToScanSpace2D(DVector3D from, ref DVector3D to, ref double tiltAngle)
		{
			// Get tilt angle from Z in scan space
			double Z = from.Z;
			// The tilt axis sits at depth _tiltOrigo, so angles and radii are measured from there
			// in the Y-Z plane.
			double Y = from.Y - _tiltOrigo;
			if (Z == 0 && Y == 0)
				tiltAngle = 0;
			else
				tiltAngle = Math.Atan2(Z, Y);
			// Get true depth
			Y = Y / Math.Cos(tiltAngle) + _tiltOrigo;
			// Set output
			to.Set(from.X, Y);
			return TransformResultEnum.Success;

		}

		TransformResultEnum ScanSpace2DToScanSpace3DTilt(DVector3D from, double tiltAngle, ref DVector3D to)
		{
			// Inverse of the fold: depth 0.05 at the same angle gives Z = 0.05 * 0.8 = 0.04 and Y
			// = 0.03.
			double Y = from.Y - _tiltOrigo;
			// Calculate Z
			double Z = Y * Math.Sin(tiltAngle);
			// Calculate depth
			Y = Y * Math.Cos(tiltAngle) + _tiltOrigo;
			// Set output
			to.Set(from.X, Y, Z);
			return TransformResultEnum.Success;
		}

		internal TransformResultEnum ProbeSpaceToBeamSpace(RecordParams nameId, ProbeLevelGeometryBase probeSpaceGeo, DVector3D from, ref DVector3D to)
		{
			TransformResultEnum result;
			DVector3D scanSpace = default(DVector3D);
			// The probe geometry produces scan space first. On failure its result is returned and
			// to is left unchanged.
			result = probeSpaceGeo.ProbeSpaceToScanSpace(from, ref scanSpace);
			if (result != TransformResultEnum.Success) return result;
			result = ScanSpaceToBeamSpace(nameId, scanSpace, ref to);
			return result;
		}

		internal TransformResultEnum BeamSpaceToProbeSpace(ProbeLevelGeometryBase probeSpaceGeo, DVector3D from, ref DVector3D to)
		{
			TransformResultEnum result;
			DVector3D scanSpace = default(DVector3D);
			// The reverse chain runs the beam-to-scan step first, then hands the result to the
			// probe geometry.
			result = BeamSpaceToScanSpace(from, ref scanSpace);
			if (result != TransformResultEnum.Success) return result;
			result = probeSpaceGeo.ScanSpaceToProbeSpace(scanSpace, ref to);
			return result;
		}

		void GetSectorExtents(ref double top, ref double bottom, ref double left, ref double right)
		{
			// When |tilt| exceeds half the width, the fan does not include the straight-down
			// direction, so its four corners bound it. Otherwise, the deepest point lies on the
			// arc at angle 0 and is added as a fifth point. For example, tilt 0.7 with width 1.0
			// uses four points.
			bool noOrigin = Math.Abs(_tilt) > (0.5 * Math.Abs(_width));
			DVector3D[] points = new DVector3D[5];
			int pointsCount = noOrigin ? 4 : 5;
			int s = _gridSize.Samples;
			int b = _gridSize.Beams;

			// The corners are given in (sample, beam) order: shallow first beam, deep first beam,
			// deep last beam, shallow last beam. The crop steps below rely on this order.
			BeamSpaceToScanSpace(new DVector3D(0, 0), ref points[0]);
			BeamSpaceToScanSpace(new DVector3D((s - 1), 0), ref points[1]);
			BeamSpaceToScanSpace(new DVector3D((s - 1), (b - 1)), ref points[2]);
			BeamSpaceToScanSpace(new DVector3D(0, (b - 1)), ref points[3]);
			if (!noOrigin)
			{
				points[4] = new DVector3D(0, _depthEnd);
			}
			bottom = top = points[0].Y;
			right = left = points[0].X;
			for (int i = 0; i < pointsCount; i++)
			{
				if (top > points[i].Y) top = points[i].Y;
				if (bottom < points[i].Y) bottom = points[i].Y;
				if (left > points[i].X) left = points[i].X;
				if (right < points[i].X) right = points[i].X;
			}

			if (_tView)
			{
				// In TView mode GEOM_TOP is always 0
				if (top < 0 && Math.Abs(_rocx) < 0.00001)
					top = 0;
				// Use distances between scan lines to figure out if the beam side track a scan line, and then make the crop
				double d = Math.Abs(points[0].X - points[1].X) / 3.0;
				left += d;
				d = Math.Abs(points[2].X - points[3].X) / 3.0;
				right -= d;
			}

			// When the image starts below the face, the top moves down by half the height
			// difference of the two shallow corners, and the bottom moves up by a tenth of the
			// deep corners' difference.
			if (_depthStart > 0.01f)
			{
				// top
				double v = Math.Abs(points[3].Y - points[0].Y) / 2.0;
				top += v;

				// bottom
				v = Math.Abs(points[2].Y - points[1].Y) / 10.0;
				bottom -= v;
			}
		}

		void GetLinearExtents(ref double top, ref double bottom, ref double left, ref double right)
		{
			double sin = Math.Sin(_tilt);
			double cos = Math.Cos(_tilt);
			// Top and bottom are the tilted depths projected onto Y, offset by the origin.
			top = (_depthStart + _origo.Y) * cos;
			bottom = (_depthEnd + _origo.Y) * cos;
			left = -_width/2 + _origo.X;
			right = _width/2 + _origo.X;
			// Lateral limits shift by the mid-depth offset of a tilted beam. Depths 0 to 0.1 at
			// tilt 0.1 shift by 0.05 * sin(0.1), about 0.005.
			double x = (_depthStart + (_depthEnd - _depthStart)/2);
			double dx = x * sin;
			left += dx;
			right += dx;
		}

		internal TransformResultEnum GetExtents(ref double top, ref double bottom, ref double left, ref double right)
		{
			// Only plain sector and linear kinds have extents. Other kinds return WrongKind and
			// leave the ref values as passed.
			if (_kind == BeamLevelGeomEnum.Sector)
				GetSectorExtents(ref top, ref bottom, ref left, ref right);
			else if (_kind == BeamLevelGeomEnum.Linear)
				GetLinearExtents(ref top, ref bottom, ref left, ref right);
			else
				return TransformResultEnum.WrongKind;
			return TransformResultEnum.Success;
		}

        /// <summary>
        /// For kinds other than the sector and linear kinds, this returns Fail with a ratio of 1.0. Only
        /// the linear branch clamps its ratio to 0..1.
        /// </summary>
        public TransformResultEnum CalculateSampleRadio(DVector3D from, out double sampleRatio)
        {
            // The ratio defaults to 1.0, so a kind that is not handled reads as the deepest sample
            // if a caller ignores the result.
            sampleRatio = 1.0;
            var result = TransformResultEnum.Fail;
            if (_kind == BeamLevelGeomEnum.Sector || _kind == BeamLevelGeomEnum.DopplerSector || _kind == BeamLevelGeomEnum.Sector_3DTilt)
            {
                DVector3D v = new DVector3D(from.X - _origo.X, from.Y - _origo.Y);
                double a;
                if (v.X == 0 && v.Y == 0)
                    a = 0;
                else
                    a = Math.Atan2(v.X, v.Y);

                // A linear probe in flat TView has parallel beams, so depth is taken along a wider
                // cone instead of as distance from the apex.
                if (_isLinearProbe && _tView && (!_tViewCurvedPlane))
                {  // Must use wider cone when used with a linear probe and the beams are parallel
                    a = Math.Atan2(from.X, (from.Y - _origo.Y * Math.Cos(_width / 2)));
                    sampleRatio = (from.Y / Math.Cos(a) - _depthStart) / (_depthEnd - _depthStart);
                }
                else
                {
                    double len = v.Length;
                    // Distance from the apex minus the face offset gives the depth below the face.
                    // With origo.Y = -0.02, a point 0.07 from the apex and depths 0 to 0.1 give
                    // (0.07 - 0.02) / 0.1 = 0.5.
                    sampleRatio = (len - _depthStart + _origo.Y) / (_depthEnd - _depthStart);
                }
                result = TransformResultEnum.Success;
            }
            else if (_kind == BeamLevelGeomEnum.Linear || _kind == BeamLevelGeomEnum.DopplerLinear || _kind == BeamLevelGeomEnum.Linear_3DTilt)
            {
                DVector3D vec = new DVector3D(from.X, from.Y - _origo.Y);
                double cos = Math.Cos(_tilt);
                // Y divided by cos(tilt) is the depth along the tilted beam. With tilt 0 and
                // depths 0 to 0.1, Y = 0.05 gives 0.5.
                sampleRatio = (vec.Y / cos - _depthStart) / (_depthEnd - _depthStart);
                sampleRatio = Math.Max(0, Math.Min(1, sampleRatio));
                result = TransformResultEnum.Success;
            }

            return result;
        }
    }
}
