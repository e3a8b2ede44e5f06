/*
 * A trace list that sets Index on each added trace that implements IIndexedObject, so Index
 * matches its slot at the time it was appended.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class TraceList : IndexableList<IStoreTrace>
    {
        public override void Add(IStoreTrace item)
        {
            base.Add(item);

            IIndexedObject indexedTrace = item as IIndexedObject;

            if (indexedTrace != null)
            {
                indexedTrace.Index = this.Count - 1;
            }
        }
    }
}
