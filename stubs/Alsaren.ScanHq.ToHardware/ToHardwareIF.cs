// Stand-in for the scanner hardware layer's interface (the real one talks to the front-end boards).
namespace Alsaren.ScanHq.ToHardware
{
    /// <summary>
    /// The scanner hardware as the data layer sees it.
    /// </summary>
    public interface ToHardwareIF
    {
        /// <summary>True when the acquisition hardware is connected and answers.</summary>
        bool IsTargetPresent();
    }
}
