/*
 * Pause states, with pending variants between NoPause and Pause.
 */
namespace Alsaren.DataManager
{
    public enum LiveQueueProcessPauseState
    {
        NoPause,
        Pause,
        PendingNoPause,
        PendingPause
    }
}
