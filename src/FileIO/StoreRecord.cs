/*
 * Keeps a named record's list of render records and clears them along with its own state. It also
 * reads frame times from the first mode record named N.B found across those render records, or
 * returns an empty array when there is none.
 */
using System.Linq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Models.Base.ImageStorage;

namespace Alsaren.DataManager.FileIO
{
    internal class StoreRecord : StoreObjectBase, IStoreRecord, IStoreRecordData
    {
        private readonly IndexableList<IStoreRenderRecord> _renderRecords;

        public Indexable<IStoreRenderRecord> RenderRecords => _renderRecords;

        public StoreRecord(string name = "???") : base(name)
        {
            _renderRecords = new IndexableList<IStoreRenderRecord>();
        }

        public void Add(IStoreRenderRecord renderRecord)
        {
            _renderRecords.Add(renderRecord);
        }

        /// <summary>
        /// Clears each render record first, passing the same freeFrame flag, then clears the base
        /// state.
        /// </summary>
        public override void Clear(bool freeFrame = false)
        {
            foreach (var renderRecord in _renderRecords)
                renderRecord.Clear(freeFrame);

            base.Clear(freeFrame);
        }

        public void ClearData(bool freeFrame)
        {
            Clear(freeFrame);
        }

        public TimeStamp[] GetTissueFrameTimes()
        {
            var modeRecord = GetTissueModeRecord();
            // When no match is found, the ?? returns an empty array instead of null. Frame order
            // is preserved.
            return modeRecord?.Frames.Select(x => x.Time).ToArray() ?? new TimeStamp[0];
        }

        /// <summary>
        /// Render records are searched in insertion order. The first match wins, so later render
        /// records with an N.B mode are ignored.
        /// </summary>
        private IStoreModeRecord GetTissueModeRecord()
        {
            foreach (var renderRecord in _renderRecords)
            {
                var tissueModeRecord = renderRecord.ModeRecords.FirstOrDefault(x => x.Name == N.B);
                if (tissueModeRecord != null)
                    return tissueModeRecord;
            }
            return null;
        }
    }
}
