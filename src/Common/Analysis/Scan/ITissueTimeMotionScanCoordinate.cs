namespace Alsaren.DataManager.Common.Analysis.Scan
{
    /// <summary>
    /// Axes of a tissue time-motion (M mode) image.
    /// </summary>
    public interface ITissueTimeMotionScanCoordinate
    {
        float Baseline { get; }
        float SweepSpeed { get; }
    }
}
