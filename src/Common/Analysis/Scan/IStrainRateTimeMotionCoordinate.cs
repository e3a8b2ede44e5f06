using Alsaren.Enums;

namespace Alsaren.DataManager.Common.Analysis.Scan
{
    /// <summary>
    /// Axes of a strain-rate time-motion image: start time, sweep speed and value range.
    /// </summary>
    public interface IStrainRateTimeMotionCoordinate
    {
        float Baseline { get; }
        float StartTime { get; }
        float SweepSpeed { get; }
        float Min { get; }
        float Max { get; }
        Unit Unit { get; }
        StrainRateParamType ParamType { get; }
    }
}
