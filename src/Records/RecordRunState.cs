namespace Alsaren.DataManager.Records
{
    /// <summary>
    /// Enter states are the steps between Freeze and Live.
    /// </summary>
    public enum RecordRunState
    {
        Freeze,    // no acq(Live=N), no replay(Freeze = Y)
        EnterLive, // has acq
        Live,
        EnterFreeze,
        ChangingProbeApp, // change, means from connect to disconnect, then live
        EnterLiveSetup,
        FinishedLiveSetup
    }
}
