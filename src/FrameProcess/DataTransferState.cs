/*
 * Lifecycle states of a data transfer, from Running through Stopped.
 */
namespace Alsaren.DataManager.FrameProcess
{
    public enum DataTransferState
    {
        Running,
        Stopping,
        Stopped,
        NotRunning, // no been setup
    }
}
