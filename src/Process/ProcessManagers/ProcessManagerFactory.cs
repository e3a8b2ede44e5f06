/*
 * Returns a SlaveProcessManager, which takes the zoom-reference flag, when isSlave is true;
 * otherwise it returns a MasterProcessManager and isZoomReference is ignored.
 */
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Models.Base;
namespace Alsaren.DataManager.Process.ProcessManagers
{
    public class ProcessManagerFactory
    {
        public static IDMProcessManager CreateProcessManager(IProbeManager probeManager, bool isSlave = false, bool isZoomReference = false)
        {
            if (isSlave)
            {
                return new SlaveProcessManager(probeManager, isZoomReference);
            }
            else return new MasterProcessManager(probeManager);
        }
    }
}
