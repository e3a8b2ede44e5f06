namespace Alsaren.DataManager.FileIO
{
    /// <summary>
    /// Stored processing cache of a mode record.
    /// </summary>
    internal interface IStoreProcessingCache : IStoreObject
    {
    }
}
