/*
 * A frame list that sets Index on each added frame that implements IIndexedObject, so Index equals
 * the slot it was appended to.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class FrameList : IndexableList<IStoreFrame>
    {
        public override void Add(IStoreFrame item)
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
