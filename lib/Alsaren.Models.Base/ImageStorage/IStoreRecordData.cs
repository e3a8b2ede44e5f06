using Alsaren.DataManager.Data;

namespace Alsaren.Models.Base.ImageStorage
{
    /// <summary>
    /// In-memory snapshot of a record (Record.WriteToData), kept by the host until it is written
    /// to a file or read back.
    /// </summary>
    public interface IStoreRecordData
    {
        TimeStamp[] GetTissueFrameTimes();

        /// <summary>
        /// Releases the snapshot's content; with freeFrame the frame buffers are freed too.
        /// </summary>
        void ClearData(bool freeFrame);
    }
}
