namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Convex probe geometry before zoom: radius of curvature and depth of the origin.
    /// </summary>
    public interface IConvexScanCoordinate
    {
        double OrignalRocx { get; }
        double OrignalZeroRadius { get; }
    }
}
