/*
 * A named store object for render cache data, adding nothing to the base.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreRenderCache : StoreObjectBase, IStoreRenderCache
    {
        public StoreRenderCache(string name = "???")
            : base(name)
        {
        }
    }
}
