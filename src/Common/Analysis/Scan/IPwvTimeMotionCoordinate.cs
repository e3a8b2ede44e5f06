namespace Alsaren.DataManager.Common.Analysis.Scan
{
    /// <summary>
    /// Axes of a pulse-wave-velocity time-motion image.
    /// </summary>
    public interface IPwvTimeMotionCoordinate
    {
        float Baseline { get; }
        float SweepSpeed { get; }
        float WaveRange { get; }
    }
}
