/*
 * Holds the strain-rate time-motion display settings: start time, sweep speed, value range, unit
 * and parameter type, all read from the render cache. base.Initialize is never called, so the
 * inherited geometry fields stay at their defaults. Initialize returns true only when a non-null
 * cache is passed in and the first reference mode has a processing output. Unlike the sibling
 * classes, a null argument gives false even if a cache was stored before. The constructor sets
 * Baseline to 0 and then runs Initialize.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Common.Analysis.Scan;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Processing;
    using Alsaren.DataManager.Render;
    using Alsaren.DataTypes;
    using Alsaren.Enums;

    public class StrainRateTimeMotionCoordinate : PhysicalCoordinate, IStrainRateTimeMotionCoordinate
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
        /// 时间运动-起点
        /// </summary>
        public float StartTime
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
        /// 时间运动-最小值
        /// </summary>
        public float Min
        {
            get;
            private set;
        }

        /// <summary>
        /// 时间运动-最大值
        /// </summary>
        public float Max
        {
            get;
            private set;
        }

        public Unit Unit
        {
            get;
            private set;
        }

        public StrainRateParamType ParamType
        {
            get;
            private set;
        }

        #endregion Properties

        #region constructor

        public StrainRateTimeMotionCoordinate(RenderCache renderCache, Data.TimeStamp timeStamp) : base(renderCache, timeStamp)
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

            // Every update depends on the argument itself; the stored cache is not reused here.
            if (renderCache != null)
            {
                this.RenderCache = renderCache;
                // The processing output is only tested for null and is not read afterwards.
                ProcessingCache processingOutput = this.RenderCache.GetRenderRecord().GetReferenceModes()[0].ProcessingOutput;
                if (processingOutput != null)
                {
                    // The rectangle maps Left to StartTime, Width to SweepSpeed, Top to Min and
                    // Bottom to Max. Example: Left 0, Width 4, Top −2, Bottom 2 give start 0,
                    // sweep 4, min −2 and max 2. If the rectangle is absent, these properties keep
                    // their previous values.
                    if (this.RenderCache.TryGetParameter<DRect>(RecordParams.Value_Range, out DRect valueRange, timeStamp))
                    {
                        this.StartTime = (float)valueRange.Left;
                        this.SweepSpeed = (float)valueRange.Width;
                        this.Min = (float)valueRange.Top;
                        this.Max = (float)valueRange.Bottom;
                    }
                    if (this.RenderCache.TryGetParameter<Unit>(RecordParams.Unit, out Unit unit, timeStamp))
                    {
                        this.Unit = unit;
                    }
                    if (this.RenderCache.TryGetParameter<StrainRateParamType>(RecordParams.ParamType, out StrainRateParamType paramType, timeStamp)) this.ParamType = paramType;
                    // Returns true even if none of the three parameters was found.
                    return true;
                }
            }
            return false;
        }

        #endregion constructor
    }
}
