/*
 * Registers, once per process, the host-side services that the data layer looks up through
 * ServiceManager, along with the unit and LUT creators it uses through Factory. The probe
 * manager's scan image starts with its live visual active. The pre-store wait returns at once, and
 * the settings answer only ShowWholeLinearImage. ProbeManager and UnitCreator are static
 * properties so that jobs can hand the probe manager to process managers and find the units the
 * creator made.
 */
using Alsaren.Acq;
using Alsaren.DataManager;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Memory;
using Alsaren.Infrastructure;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Visuals;

namespace HostExample
{
    /// <summary>
    /// The host's part: registers the services that the data layer fetches through ServiceManager.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Set by the first Start and never cleared, so the Start call at the head of each job
        /// returns without registering anything twice.
        /// </summary>
        private static bool _started;

        public static ExampleProbeManager ProbeManager { get; } = new ExampleProbeManager();

        public static ExampleUnitCreator UnitCreator { get; } = new ExampleUnitCreator();

        public static void Start()
        {
            if (_started)
            {
                return;
            }
            _started = true;
            var services = ServiceManager.Instance;
            services.RegisterService<IProbeManager>(ProbeManager);
            services.RegisterService<ISenselessPreStoreManager>(new ExamplePreStoreManager());
            services.RegisterService<ISystemSettingValues>(new ExampleSystemSettings());
            // The jobs drive this same AcqAdapter singleton with OnSetParam and Live, and it is
            // also the receiver for frame data.
            services.RegisterService<IAcqReceiver>(AcqAdapter.Instance);
            Factory.RegisterProcessModuleCreator(UnitCreator);
            Factory.RegisterImageLutProxyCreator(new ExampleImageLutCreator());
        }
    }

    public class ExampleProbeManager : IProbeManager
    {
        public ScanImage ScanImage { get; } = new ExampleScanImage();
    }

    public class ExampleScanImage : ScanImage
    {
        public ExampleScanImage()
        {
            LiveVisual = new LiveVisual();
            // The active visual is the live one, so the scan image begins in live display.
            ActiveVisual = LiveVisual;
        }

        /// <summary>Cine replay ticks at 100 Hz, the render timer's own default.</summary>
        public override double GetReplayFrameRateStrategy(IProcessManager processManager)
        {
            return 100;
        }
    }

    public class ExamplePreStoreManager : ISenselessPreStoreManager
    {
        public void WaitToFinishSenselessPreStore()
        {
        }
    }

    public class ExampleSystemSettings : ISystemSettingValues
    {
        /// <summary>The fit of a linear image reads ShowWholeLinearImage; it is off.</summary>
        public object GetParameter(string name)
        {
            return name == "ShowWholeLinearImage" ? new Alsaren.Models.Base.Parameters.BoolParameter() : null;
        }
    }
}
