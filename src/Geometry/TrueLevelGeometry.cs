/*
 * Exposes the true-space transform held by the base class as record parameters: the origin, three
 * direction vectors and the maximum extents. GetParameter boxes the requested field into value and
 * returns false for parameters it does not handle. SetParameter casts the supplied object to the
 * field's type, stores it and reports through changed whether it differs from the previous value.
 * ResolutionCm is derived from other fields and can only be read.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;

namespace Alsaren.DataManager.Geometry
{
    public class TrueLevelGeometry : TrueLevelGeometryBase
    {
        public TrueLevelGeometry(Func<bool> allowsToClipLinearImage) : base(allowsToClipLinearImage)
        {
        }

        internal bool GetParameter(RecordParams paramNo, ref object value)
        {
            switch (paramNo)
            {
                case RecordParams.ResolutionCm:
                    // Grid size is divided by the maximum extents on each axis. For example, a
                    // 512×400 grid over extents of 20×16 gives (25.6, 25).
                    value = new DVector3D(this._gridSize.X / this._maxValues.X, this._gridSize.Y / this._maxValues.Y);
                    break;
                case RecordParams.ScanTransformOrigo:
                    value = this._origo;
                    break;
                case RecordParams.ScanTransformXDir:
                    value = this._xDir;
                    break;
                case RecordParams.ScanTransformYDir:
                    value = this._yDir;
                    break;
                case RecordParams.ScanTransformZDir:
                    value = this._zDir;
                    break;
                case RecordParams.ScanCoordMaxValues:
                    value = this._maxValues;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The cast throws when value is not a T. The result is true when the old value does not
        /// equal the new one through Equals.
        /// </summary>
        private bool SetValue<T>(ref T dest, object value) where T : IEquatable<T>
        {
            var existingValue = dest;
            dest = (T)value;
            return !existingValue.Equals(value);
        }

        internal bool SetParameter(RecordParams paramNo, object value, out bool changed)
        {
            changed = false;
            switch (paramNo)
            {
                // Setting ResolutionCm is rejected, and changed stays false.
                case RecordParams.ResolutionCm:
                    return false;
                case RecordParams.ScanTransformOrigo:
                    changed = SetValue(ref _origo, value);
                    break;
                case RecordParams.ScanTransformXDir:
                    changed = SetValue(ref _xDir, value);
                    break;
                case RecordParams.ScanTransformYDir:
                    changed = SetValue(ref _yDir, value);
                    break;
                case RecordParams.ScanTransformZDir:
                    changed = SetValue(ref _zDir, value);
                    break;
                case RecordParams.ScanCoordMaxValues:
                    changed = SetValue(ref _maxValues, value);
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
