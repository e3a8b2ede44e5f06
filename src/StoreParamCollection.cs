/*
 * A nameless parameter collection tagged with a data id, which adds itself to the given mode
 * record during construction.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreParamCollection : StoreObjectBase, IStoreParamCollection
    {
        public int DataId { get; private set; }

        public StoreParamCollection(int dataId, IStoreModeRecord modeRecord)
            : base(string.Empty)
        {
            this.DataId = dataId;
            modeRecord.Add(this);
        }
    }
}
