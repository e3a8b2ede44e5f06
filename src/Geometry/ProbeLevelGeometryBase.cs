/*
 * Holds the probe-to-scan orientation (origin, elevation, roll, tilt) and provides copying,
 * tolerance-based equality and a pair of transforms between probe space and scan space. The two
 * transforms use only the roll angle. They rotate about the Y axis in opposite directions, so
 * applying one after the other returns the input up to rounding. Elevation, tilt and origin take
 * part in equality and copying but not in the transforms.
 */
using System;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Geometry
{
    public class ProbeLevelGeometryBase : GeomBase
    {
        #region Member Variables

        protected DVector3D _ssOrigo; // In ProbeSpace
        protected double _ssElevation;
        protected double _ssRoll;
        protected double _ssTilt;

        #endregion

        #region Private Constructor
        private ProbeLevelGeometryBase(ProbeLevelGeometryBase ps)
        {
            CopyFrom(ps);
        }

        #endregion

        #region Construction
        public ProbeLevelGeometryBase()
        {
            Reset();
        }

        #endregion

        #region Public Methods
        private void Reset()
        {
            this._ssOrigo.Set(0, 0, 0);
            this._ssElevation = 0;
            this._ssRoll = 0;
            this._ssTilt = 0;
        }

        /// <summary>
        /// The dimension count is copied along with the four orientation fields.
        /// </summary>
        public void CopyFrom(ProbeLevelGeometryBase ps)
        {
            this.Dimensions(ps.Dimensions());
            this._ssOrigo = ps._ssOrigo;
            this._ssElevation = ps._ssElevation;
            this._ssRoll = ps._ssRoll;
            this._ssTilt = ps._ssTilt;
        }

        /// <summary>
        /// The angles are compared with the NearlyEqual tolerance, the origin with the vector's own
        /// inequality operator, and the dimension count is not compared.
        /// </summary>
        public static bool operator ==(ProbeLevelGeometryBase a, ProbeLevelGeometryBase ps)
        {
            if (!a._ssElevation.NearlyEqual(ps._ssElevation))
                return false;

            if (!a._ssRoll.NearlyEqual(ps._ssRoll))
                return false;

            if (!a._ssTilt.NearlyEqual(ps._ssTilt))
                return false;

            if (a._ssOrigo != ps._ssOrigo)
                return false;

            return true;
        }

        public static bool operator !=(ProbeLevelGeometryBase a, ProbeLevelGeometryBase ps)
        {
            return !(a == ps);
        }

        internal TransformResultEnum ProbeSpaceToScanSpace(DVector3D @from, ref DVector3D to)
        {
            // A roll of exactly zero copies the input. With roll π/2, the point (1,0,0) becomes
            // (0,0,-1), and ScanSpaceToProbeSpace maps it back to (1,0,0).
            if (this._ssRoll != 0.0)
            {
                double sin = Math.Sin(_ssRoll);
                double cos = Math.Cos(_ssRoll);

                to.Set(@from.X * cos + @from.Z * sin,
                    @from.Y,
                    -@from.X * sin + @from.Z * cos
                );
            }
            else
                to = @from;

            return TransformResultEnum.Success;
        }

        public TransformResultEnum ScanSpaceToProbeSpace(DVector3D from, ref DVector3D to)
        {
            if (this._ssRoll != 0.0)
            {
                double sin = Math.Sin(_ssRoll);
                double cos = Math.Cos(_ssRoll);

                to.Set(
                    from.X * cos - from.Z * sin,
                    from.Y,
                    from.X * sin + from.Z * cos
                );
            }
            else
                to = from;

            return TransformResultEnum.Success;
        }

        #endregion
    }
}
