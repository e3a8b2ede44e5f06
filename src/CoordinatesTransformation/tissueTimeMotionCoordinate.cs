/*
 * Fills the tissue time-motion coordinate in three steps. The base geometry comes first, then the
 * sweep speed from the render cache, then the zoom overrides through the inherited ReadZoom.
 * Baseline is never assigned here and stays at its default. The constructor runs Initialize at
 * once.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Common.Analysis.Scan;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Processing;
    using Alsaren.DataManager.Render;

    public class TissueTimeMotionCoordinate : PhysicalCoordinate, ITissueTimeMotionScanCoordinate
    {
        #region Properties

        /// <summary>
        /// Base Line from AutoCenter
        /// </summary>
        public float Baseline
        {
            get;
            private set;
        }

        /// <summary>
        /// Sweep speed
        /// </summary>
        public float SweepSpeed
        {
            get;
            private set;
        }

        #endregion Properties

        #region constructor

        public TissueTimeMotionCoordinate(RenderCache renderCache, Data.TimeStamp timeStamp) : base(renderCache, timeStamp)
        {
            this.Initialize(renderCache, timeStamp);
        }

        public override bool Initialize(RenderCache renderCache, Data.TimeStamp timeStamp)
        {
            if (timeStamp == Data.TimeStamp.ErrorTime)
            {
                timeStamp = Data.TimeStamp.LastTime;
            }

            if (renderCache != null)
            {
                this.RenderCache = renderCache;
            }

            // Without any cache, false is returned before the base geometry is read.
            if (this.RenderCache == null) return false;

            // The base reads depth, width, origo and flips first, so ReadZoom below can override
            // them.
            base.Initialize(renderCache, timeStamp);

            ProcessingCache processingOutput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].ProcessingOutput;
            if (processingOutput != null)
            {
                float tmpFloat = 0f;
                // Falls back to 0 when the cache has no sweep speed.
                this.SweepSpeed = this.RenderCache.TryGetParameter<float>(RecordParams.SweepSpeed, out tmpFloat, timeStamp) ? tmpFloat : 0f;

                // The inherited ReadZoom uses RawInput. In M modes only the depth range changes;
                // otherwise the width, and for spatial compound also origo X and angle, change
                // too.
                this.ReadZoom();

                return true;
            }

            // Reached when there is no processing output. The base call has then changed nothing
            // either.
            return false;
        }

        #endregion constructor
    }
}
