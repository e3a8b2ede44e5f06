namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Geometry of a 2D tissue scan: the image center, the beam of the M line and the image angles.
    /// </summary>
    public interface ITissueScanCoordinate
    {
        double Center { get; }
        double BeamPosition { get; }
        double[] ImageAngles { get; }
    }
}
