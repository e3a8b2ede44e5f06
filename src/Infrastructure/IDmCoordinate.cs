using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Scan geometry of one image, read from the data manager's render cache at one time.
    /// </summary>
    public interface IDmCoordinate
    {
        double DepthStart { get; }
        double DepthEnd { get; }
        double Width { get; }
        double Angle { get; }
        bool LeftRight { get; }
        bool UpDown { get; }
        IVector3D GridSize { get; }
        DVector3D Origo { get; }
        DVector3D TrueOrigo { get; }
        DVector3D MaxValues { get; }
        bool IsZoom { get; }

        /// <summary>
        /// Replaces depth and width by the zoomed ones when zoom is on.
        /// </summary>
        bool ReadZoom();
    }
}
