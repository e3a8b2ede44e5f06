/*
 * Defines a record file format, identified by Format and Version. It writes a Record, limited by
 * separate record, frame and trace time intervals, either straight to a file or through an
 * intermediate IStoreRecord written to a stream. Read and ReadFromData turn stored data back into
 * a Record; Read reports success as a bool. FrameDataType separates normal frames from line
 * frames.
 */
using System;
using System.IO;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Records;

namespace Alsaren.DataManager.FileIO
{
    public enum FrameDataType
    {
        Normal,
        LineFrame
    }

    internal interface IReadWrite
    {
        string Format { get; }
        int Version { get; }

        IAsyncWriter Write(string filePath, Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace);
        bool Read(string filePath, object clientId, out Record record);

        void WriteToData(Record record, TimeInterval intervalRecord, TimeInterval intervalFrames, TimeInterval intervalTrace, out IStoreRecord storeRecord);
        void Write(IStoreRecord storeRecord, Stream stream);
        void ReadFromData(IStoreRecord storeRecord, out Record record, bool only4Snapshot);
    }
}
