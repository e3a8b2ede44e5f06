using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class TraceList : IndexableList<IStoreTrace>
    {
        public override void Add(IStoreTrace item)
        {
            base.Add(item);

            IIndexedObject indexedFrame = item as IIndexedObject;

            if (indexedFrame != null)
            {
                indexedFrame.Index = this.Count - 1;
            }
        }
    }
}
