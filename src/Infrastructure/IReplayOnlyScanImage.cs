namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Marks a scan image that only replays stored data and never shows live acquisition.
    /// </summary>
    public interface IReplayOnlyScanImage
    {
    }
}
