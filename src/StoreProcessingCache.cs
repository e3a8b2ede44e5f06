/*
 * A named store object for processing cache data, with nothing added to the base.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreProcessingCache : StoreObjectBase, IStoreProcessingCache
    {
        public StoreProcessingCache(string name = "???")
            : base(name)
        {
        }
    }
}
