using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Axes of a Doppler spectrum: velocity interval, baseline and sweep speed.
    /// </summary>
    public interface IDopplerScanCoordinate
    {
        TimeInterval Interval { get; }
        float Baseline { get; }
        float SweepSpeed { get; }
    }
}
