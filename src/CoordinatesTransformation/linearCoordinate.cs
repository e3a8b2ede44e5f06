/*
 * Builds the linear-probe geometry in stages. PhysicalCoordinate.Initialize first fills the depth,
 * width, origo, angle and flip fields. The first reference mode then narrows the width by the
 * spatial filter cut length. In FOV or needle-position mode, the beam position is the Origo X
 * divided by the actual line density. ReadZoom comes next and can replace width, origo X and beam
 * position. Last, needle-position mode makes the width the line density. The parameterless
 * constructor runs none of this, so Initialize must be called before the properties hold real
 * values.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Processing;
    using Alsaren.DataManager.Render;
    using System;
    using Alsaren.DataManager.Modes;

    /// <summary>
    /// 转换物理位置到屏幕位置
    /// </summary>
    public class LinearCoordinate : PhysicalCoordinate, ITissueScanCoordinate, IDmCoordinate
    {
        /// <summary>
        /// The base constructor only stores the cache, so all values are read by the Initialize
        /// call here.
        /// </summary>
        public LinearCoordinate(RenderCache renderCache, Data.TimeStamp timeStamp) : base(renderCache, timeStamp)
        {
            this.Initialize(renderCache, timeStamp);
        }

        public LinearCoordinate():base()
        {
        }

        public override bool Initialize(RenderCache renderCache, Data.TimeStamp timeStamp)
        {
            // An error time is swapped for the last time, so every lookup below, including the one
            // in the base call, reads the latest values.
            if (timeStamp == Data.TimeStamp.ErrorTime)
            {
                timeStamp = Data.TimeStamp.LastTime;
            }

            if (renderCache != null)
            {
                this.RenderCache = renderCache;
            }

            // A null argument reuses the cache stored earlier. If there is none, false is returned
            // and every field keeps its old value.
            if (this.RenderCache == null) return false;

            base.Initialize(renderCache, timeStamp);    // Initialize the same as PhysicalCoordinate

            this._beamPosition = 0;
            ModeRecord recordMode = this.RenderCache.GetRenderRecord().GetReferenceModes()[0];

            double dCut = recordMode.Record.ImagePP.GetValue("SpatialFilter", "LinearCutLength", 0d);
            // The cut is taken from both sides only while the width exceeds four cuts. Example:
            // width 40 and cut 5 give 30; width 16 and cut 5 leave 16.
            if (this._width > 4 * dCut)
            {
                this._width -= 2 * dCut;
            }

            bool isFovMode = recordMode.GetParameter<bool>(ParamCategoryEnum.Mode, RecordParams.FOV, false);

            bool s3m = recordMode.GetParameter<bool>(RecordParams.NeedlePosition); // only s3m or S3Fov need this value

            ProcessingCache processingCache = recordMode.RawInput;
            if ((isFovMode || s3m) && processingCache != null)
            {
                double  actualFovLineDensity = recordMode.GetParameter(RecordParams.ActualFovLineDensity, 0d);

                // A zero line density gives beam position 0 instead of a division by zero.
                // Example: Origo X 12 and density 4 give beam position 3.
                this._beamPosition = actualFovLineDensity == 0 ? 0 : processingCache.GetParameter<Data.DVector3D>(RecordParams.Origo,
                Data.DVector3D.Zero).X / actualFovLineDensity;    // To locate the TM line when roundtrip MMode.
            }

            // ReadZoom runs after the beam calculation, so when zoom is on its width, origo X and
            // beam position win.
            this.ReadZoom();

            // This runs after ReadZoom, so in needle-position mode a nonzero line density replaces
            // even the zoomed width.
            if (s3m)
            {
                double actualFovLineDensity = recordMode.GetParameter(RecordParams.ActualFovLineDensity, 0d);
                if (Math.Abs(actualFovLineDensity) > 0)
                {
                    this._width = actualFovLineDensity;
                }
            }
            return true;
        }

        public override bool ReadZoom()
        {
            if (this.RenderCache != null)
            {
                if (this.RenderCache.GetDirectValue<bool>(RecordParams.Zoom, false))
                {
                    ProcessingCache processingOutput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].ProcessingOutput;
                    if (processingOutput != null)
                    {
                        ModeType modeType = processingOutput.ModeType;
                        this._depthStart = this.RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthStart, 0);
                        this._depthEnd = this.RenderCache.GetDirectValue<double>(RecordParams.ZoomDepthEnd, 0);
                        // In TissueM and FlowM only the zoom depths apply; width and beam position
                        // keep the values set above.
                        if (((modeType != Modes.ModeType.TissueM )) && ((modeType != Modes.ModeType.FlowM)))    // Zoom M function has no X axis.
                        {
                            this._width = this.RenderCache.GetDirectValue<double>(RecordParams.ZoomWidth, 0);
                            double actualFovLineDensity = processingOutput.ModeRecord.GetParameter<double>(RecordParams.ActualFovLineDensity, 0.0);
                            this._origo.X = this.RenderCache.GetDirectValue<double>(RecordParams.ZoomOrigoX, 0d);
                            // The density here comes from the ProcessingOutput's mode record,
                            // whereas Initialize reads it from the reference mode itself. A zero
                            // density again gives beam position 0.
                            this._beamPosition = actualFovLineDensity == 0 ? 0 : this._origo.X / actualFovLineDensity;
                        }
                    }
                }
            }
            // Returns true even when zoom is off or there is no processing output, with the fields
            // left unchanged.
            return true;
        }
    }
}
