/*
 * Live queue processing states, with Uninitialized as the zero default.
 */
namespace Alsaren.DataManager
{
    public enum LiveQueueProcessState
    {
        Uninitialized,
        Freeze,
        Live,
        Ready
    }
}
