namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// The host's service that stores live data in the background; the record waits for it
    /// before releasing memory.
    /// </summary>
    public interface ISenselessPreStoreManager
    {
        void WaitToFinishSenselessPreStore();
    }
}
