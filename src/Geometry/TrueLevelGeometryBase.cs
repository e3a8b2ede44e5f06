using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Models.Base.Parameters;

namespace Alsaren.DataManager.Geometry
{
    /// <summary>
    /// Maps scan coordinates into display space as origin plus xDir times x plus yDir times y,
    /// scaled by _maxValues.
    /// </summary>
    public abstract class TrueLevelGeometryBase : GeomBase
    {
        private static readonly BoolParameter _showWholeImage = (BoolParameter)Alsaren.Infrastructure.ServiceManager.Instance.GetService<ISystemSettingValues>()
        .GetParameter("ShowWholeLinearImage");

        /// <summary>
        /// Read once per process; a value that is not a number throws in the type initializer.
        /// </summary>
        private static readonly double FullScreenMinHeightRatio = double.Parse(ResourceManager.AppSettings("Image", "FullScreenMinHeightRatio", "0.85"), System.Globalization.CultureInfo.InvariantCulture);

        private readonly Func<bool> _allowsToClipLinearImage;
        internal DVector3D _origo;
        internal DVector3D _xDir;
        protected DVector3D _yDir, _zDir;
        internal DVector3D _maxValues;
        internal IVector3D _gridSize;

        public TrueLevelGeometryBase(Func<bool> allowsToClipLinearImage)
        {
            _allowsToClipLinearImage = allowsToClipLinearImage;
        }

        /// <summary>
        /// Width over height of the grid, or height over width when rotated; an empty side gives 0
        /// instead of dividing by zero.
        /// </summary>
        internal double aspectRatio(bool rotated = false) =>
            rotated
                ? this._gridSize.X == 0 ? 0 : (double)this._gridSize.Y / this._gridSize.X
                : this._gridSize.Y == 0 ? 0 : (double)this._gridSize.X / this._gridSize.Y;

        /// <summary>
        /// Exact comparison of every vector, so results that differ by rounding count as different.
        /// </summary>
        public static bool operator ==(TrueLevelGeometryBase a, TrueLevelGeometryBase g)
        {
            if (ReferenceEquals(a, g)) return true;
            if (a is null || g is null) return false;

            if (a.Dimensions() != g.Dimensions())
                return false;

            if (a._origo != g._origo)
                return false;

            if (a._xDir != g._xDir)
                return false;

            if (a._yDir != g._yDir)
                return false;

            if (a._zDir != g._zDir)
                return false;

            if (a._maxValues != g._maxValues)
                return false;

            if (a._gridSize != g._gridSize)
                return false;

            return true;
        }

        public static bool operator !=(TrueLevelGeometryBase a, TrueLevelGeometryBase g)
        {
            return !(a == g);
        }

        internal TransformResultEnum FitToScan(double top,
            double bottom,
            double left,
            double right,
            bool leftRight,
            bool upDown,
            bool rotated,
            double aspectRatio,
            JustificationEnum justification,
            bool useFullHeight,
            bool tissueOnly = false,
            bool linearScan = false)
        {
            this.TrueSpaceFromExtents(top, bottom, left, right, leftRight, upDown,
                rotated, aspectRatio, justification, useFullHeight, tissueOnly, linearScan);
            return TransformResultEnum.Success;
        }

        /// <summary>
        /// The fraction is loaded from resources on first use and then kept for the rest of the
        /// process.
        /// </summary>
        static bool cropBottomFractionInitialized = false;
        static double cropBottomFraction;

        /// <summary>
        /// Shrinks the displayed extent by factor and shifts the origin. Most of the removed margin
        /// comes off the far end: with fraction 0.5 and factor 0.8, the far side loses 0.15 of the
        /// extent and the near side 0.05.
        /// </summary>
        internal TransformResultEnum Crop(double factor)
        {
            if (!cropBottomFractionInitialized)
            {
                cropBottomFractionInitialized = true;
                cropBottomFraction = ResourceManager.GetValue("DataManagement", "ClipBottomFactor", 0.5);
            }
            double moveX = 0.5 * (1.0 - factor);
            double moveY = 0.5 * (1.0 - factor);

            // A horizontal x axis means the image is not rotated, so cropping is weighted along y;
            // otherwise it is weighted along x.
            if (Math.Abs(this._xDir.X) > 0.5)
            {
                if (this._yDir.Y > 0.5) // mode.pl = 3 / Down
                    moveY *= 2.0 - cropBottomFraction;
                else
                    moveY *= cropBottomFraction;
            }
            else
            {
                if (this._xDir.Y > 0.5) // mode.pl = 1 / Right
                    moveX *= 2.0 - cropBottomFraction;
                else
                    moveX *= cropBottomFraction;
            }
            this._origo += this._xDir * this._maxValues.X * moveX;
            this._origo += this._yDir * this._maxValues.Y * moveY;
            // The scale is applied after the shifts because they use the size before cropping.
            this._maxValues *= factor;
            return TransformResultEnum.Success;
        }

        /// <summary>
        /// Takes the two corners in any order; justification is ignored and the image is always
        /// centred at full height.
        /// </summary>
        internal TransformResultEnum CropToWindow(DVector3D p1,
            DVector3D p2,
            bool leftRight,
            bool upDown,
            bool rotated,
            double aspectRatio,
            JustificationEnum justification)
        {

            double top = p1.Y < p2.Y ? p1.Y : p2.Y;
            double bottom = p1.Y > p2.Y ? p1.Y : p2.Y;

            double left = p1.X < p2.X ? p1.X : p2.X;
            double right = p1.X > p2.X ? p1.X : p2.X;

            this.TrueSpaceFromExtents(top, bottom, left, right, leftRight, upDown,
                rotated, aspectRatio, JustificationEnum.Center, true);
            return TransformResultEnum.Success;
        }

        internal IVector3D LinearSuperficialImageSize
        {
            get => _linearSuperficialImageSize;
            // Recomputes the minimum ratio only when the size changes.
            set
            {
                if (_linearSuperficialImageSize != value)
                {
                    _linearSuperficialImageSize = value;
                    _minRatio = ComputeMinRatio(value);
                }
            }
        }

        IVector3D _linearSuperficialImageSize;
        double _minRatio;

        // I don't know if this method is really needed. keeps things "symmetric" I guess. The aspect ratio of the full image
        // can easily be computed by using the size of the requested full image. 
        static double ComputeMinRatio(IVector3D size)
        {
            var width = size.X;
            var height = size.Y;

            if (width > 0 && height > 0)
            {
                // Empiric workaround. Floating point resolution problem?
                return ((int)(width * 0.99) - (int)(width * 0.01)) / (double)((int)(height * 0.99) - (int)(height * 0.01));
            }
            else
                return 0.0;
        }

        internal bool FullScreen { get; set; }

        internal double ScanImageRotation { get; set; }

        /// <summary>
        /// Fits a box of the given aspect ratio into the extents, then sets origin, axes and size.
        /// Height sets the first size and width can then widen it.
        /// </summary>
        private void TrueSpaceFromExtents(double top,
            double bottom,
            double left,
            double right,
            bool leftRight,
            bool upDown,
            bool rotated,
            double aspectRatio,
            JustificationEnum justification,
            bool useFullHeight,
            bool tissueOnly = false,
            bool linearScan = false)
        {
            double centerX = (left + right) * 0.5;
            double centerY = (top + bottom) * 0.5;
            double width, height;

            // Both branches are the same; rotation is dealt with only when the axes are set below.
            if (rotated)
            {
                height = (bottom - top);
                width = height * aspectRatio;
            }
            else
            {
                height = (bottom - top);
                width = height * aspectRatio;
            }

            bool showWholeImage = _showWholeImage.Value;

            if (!useFullHeight)
            {
                // A linear tissue image narrower than the superficial minimum ratio keeps the
                // height needed to fill the width at that ratio, so the sides are clipped.
                if (tissueOnly && linearScan && !showWholeImage && _allowsToClipLinearImage() && aspectRatio < _minRatio)
                {
                    // account for the image and cropping direction being different!
                    // _maxValues comes from the default static geometry image (full image aspect ratio)
                    // _gridSize comes from the current _maxValues (W/H + aspect ratio)
                    // aspectRatio is the image-extents aspect ratio (width = height * aspectRatio; width/height = aspectRatio!)

                    height = Math.Max(bottom - top, (right - left) / _minRatio);
                    width = height * aspectRatio;
                }
                else if (width < right - left)
                {
                    // always fit to the screen width !!!
                    // this fits to the screen width for easily cropped scans.
                    // which succesfully hides the cropping to below 75% for the strynges border cases.
                    // with vertical sweed gap.
                    width = right - left;
                    // A zero aspect ratio gives an infinite height here.
                    height = width / aspectRatio;
                }
            }

            // In full screen the image may fill no less than the configured share of the height; a
            // shorter image is scaled up to reach it.
            if ((bottom - top) / height < FullScreenMinHeightRatio && FullScreen && (!linearScan || !showWholeImage))
            {
                // Let's make sure the case with vertical trapezoidal shaped data image but not set as rectangle still looks reasonable
                // On dynamic side, the frame dimentions are used instead of those of the static image.
                height = (bottom - top) / FullScreenMinHeightRatio;
                width = height * aspectRatio;
            }

            double fixedX = 0.0;

            if (rotated)
            {
                // Rotated: the origin is at one corner set by the flips, and x runs down the
                // screen while y runs across.
                double x = centerX + 0.5 * Math2.ToReverted(leftRight) * width;
                double y = centerY - 0.5 * Math2.ToReverted(upDown) * height;

                if (justification == JustificationEnum.Right)
                    fixedX = (leftRight) ? left : right;

                if (justification == JustificationEnum.Left)
                    fixedX = (leftRight) ? right - width : left + width;
                // Just using x=fixed on the last rows messed stuff up so
                // if justification is not center just update x 
                if (justification != JustificationEnum.Center) x = fixedX;

                this._origo = new DVector3D(x, y);
                this._xDir = new DVector3D(0, Math2.ToReverted(upDown));
                this._yDir = new DVector3D(Math2.ToReverted(!leftRight), 0);
                this._maxValues = new DVector3D(height, width);
            }
            else
            {
                double x = centerX - 0.5 * Math2.ToReverted(leftRight) * width;
                double y;
                
                // On DWR-screen when user adjusts size and position of ROI boxes, scan direction of linear transducer should be changed in ScanControl according to scan line,.
                // But developer just changes aspect and override isTurning before drawing ROI box. So fitToScan here has no way to realize the scan direction of linear transducer. Here
                // is temporary workaround to check top and bottom according to their relative position and original value
                if (  Alsaren.Utilities.NumericTools.AlmostEquals(ScanImageRotation, 90d, 1e-6)
                    ||Alsaren.Utilities.NumericTools.AlmostEquals(ScanImageRotation,270d, 1e-6))
                {
                    // At 90 or 270 degrees the vertical origin is centred like the rotated case;
                    // otherwise it sits at the top or bottom edge.
                    y = centerY - 0.5 * Math2.ToReverted(upDown) * height;
                }
                else
                {
                    y = (upDown)? bottom:top;
                }

                if (justification == JustificationEnum.Left)
                    fixedX = (leftRight) ? right : left;

                if (justification == JustificationEnum.Right)
                    fixedX = (leftRight) ? left + width : right - width;
                // Just using x=fixed on the last rows messed stuff up so
                // if justification is not center just update x 
                if (justification != JustificationEnum.Center) x = fixedX;

                this._origo = new DVector3D(x, y);
                this._xDir = new DVector3D(Math2.ToReverted(leftRight), 0);
                this._yDir = new DVector3D(0, Math2.ToReverted(upDown));
                this._maxValues = new DVector3D(width, height);
            }
        }
    }
}
