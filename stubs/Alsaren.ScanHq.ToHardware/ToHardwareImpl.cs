// Stand-in for the scanner hardware layer: this machine has no scanner, so no target is present
// and acquisition runs through the simulated source (SimulationAcqAdapter.InterruptSimu).
namespace Alsaren.ScanHq.ToHardware
{
    /// <summary>
    /// The hardware access singleton; without a scanner it reports no target.
    /// </summary>
    public class ToHardwareImpl : ToHardwareIF
    {
        private static readonly ToHardwareImpl _instance = new ToHardwareImpl();

        private ToHardwareImpl()
        {
        }

        public static ToHardwareImpl Instance => _instance;

        bool ToHardwareIF.IsTargetPresent()
        {
            return false;
        }
    }
}
