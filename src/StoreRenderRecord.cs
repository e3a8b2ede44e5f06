/*
 * Top-level record that owns mode records and render caches besides its own frames, parameters and
 * traces. Clear works through the render caches first, then each mode record, then the inherited
 * contents.
 */
using Alsaren.DataManager.FileIO;

namespace Alsaren.DataManager
{
    internal class StoreRenderRecord : StoreObjectBase, IStoreRenderRecord
    {
        private readonly IndexableList<IStoreModeRecord> _modeRecords;
        private readonly IndexableList<IStoreRenderCache> _renderCaches;

        public Indexable<IStoreModeRecord> ModeRecords => this._modeRecords;

        public Indexable<IStoreRenderCache> RenderCaches => this._renderCaches;

        public StoreRenderRecord(string name = "???")
            : base(name)
        {
            this._renderCaches = new IndexableList<IStoreRenderCache>();
            this._modeRecords = new IndexableList<IStoreModeRecord>();
        }

        public void Add(IStoreRenderCache renderCache)
        {
            this._renderCaches.Add(renderCache);
        }

        public void Add(IStoreModeRecord modeRecord)
        {
            this._modeRecords.Add(modeRecord); 
        }

        /// <summary>
        /// Returns false for an out-of-range index; the removed mode record is not cleared.
        /// </summary>
        public bool RemoveModeRecord(int index)
        {
            if (index >= 0 && index < this._modeRecords.Count)
            {
                this._modeRecords.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The child lists keep their entries; only their contents are emptied.
        /// </summary>
        public override void Clear(bool freeFrame = false)
        {
            foreach (IStoreRenderCache renderCache in this._renderCaches)
            {
                renderCache.Clear(freeFrame);
            }

            foreach (IStoreModeRecord modeRecord in this._modeRecords)
            {
                modeRecord.Clear(freeFrame);
            }

            base.Clear(freeFrame);
        }
    }
}
