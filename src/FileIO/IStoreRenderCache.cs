namespace Alsaren.DataManager.FileIO
{
    /// <summary>
    /// Stored render cache of a render record.
    /// </summary>
    internal interface IStoreRenderCache : IStoreObject
    {
    }
}
