/*
 * Sets the PW time-motion sweep speed and wave range from the render cache and an app setting. The
 * wave range is the configured display velocity divided by the pulse frequency. base.Initialize is
 * never called, so the inherited geometry fields keep their defaults. The constructor sets
 * Baseline to 0 and runs Initialize at once.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Common.Analysis.Scan;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Render;
    using Alsaren.Infrastructure;
    using System;

    public class PwvTimeMotionCoordinate : PhysicalCoordinate, IPwvTimeMotionCoordinate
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

        /// <summary>
        /// Wave range = display velocity / prf
        /// </summary>
        public float WaveRange
        {
            get;
            private set;
        }
        #endregion Properties

        #region constructor
        public PwvTimeMotionCoordinate(RenderCache renderCache, Data.TimeStamp timeStamp) : base(renderCache, timeStamp)
        {
            this.Baseline = 0f;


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

            // A null argument with no stored cache returns false and leaves every property
            // unchanged.
            if (this.RenderCache == null) return false;

            float tmpFloat;
            // Falls back to 4.0 when the render cache has no sweep speed.
            this.SweepSpeed = this.RenderCache.TryGetParameter<float>(RecordParams.SweepSpeed, out tmpFloat, timeStamp) ? tmpFloat : 4.0f;
            // A missing PRF defaults to 1, so the wave range then equals the display velocity. A
            // stored PRF of 0 makes the float division give infinity instead of throwing.
            float pwvMFullPrf = this.RenderCache.TryGetParameter<float>(RecordParams.PulseFrequency, out tmpFloat, timeStamp) ? tmpFloat : 1;
            float pwvMDisplayVelocity = (float)Convert.ToDouble(Alsaren.Infrastructure.ResourceManager.AppSettings("Functions", "PWVWaveRange", "0.5"));
            this.WaveRange = pwvMDisplayVelocity/pwvMFullPrf;

            // Returns true whenever a cache is available, including when both parameters fell back
            // to defaults.
            return true;
        }
        #endregion constructor
    }
}
