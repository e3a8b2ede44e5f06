/*
 * Describes the storage object tree used by file IO. A store record holds render records, a render
 * record holds mode records and render caches, and a mode record holds processing caches and
 * additional parameter collections. Every level derives from IStoreObject, so each has a name,
 * indexable frames, parameters and traces, Add overloads for those three, and Clear. Frames expose
 * an address, length, time, index and data id, and line frames add line count, line length and
 * per-line time marks.
 */
using System;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager.FileIO
{
    internal interface IStoreFrame
    {
        IntPtr Address { get; }
        int Length { get; }
        TimeStamp Time { get; }
        int Index { get; }
        int DataId { get; set; }

        PostProcessingStage Stage { get; set; } // none, 1st, others
        void ResetAddress();
        void Reset(IntPtr address, int length);
    }

    internal interface IStoreLineFrame : IStoreFrame
    {
        int LineCount { get; }
        int LineLength { get; }
        double[] LineTimeMarks { get; }
    }

    internal interface IStoreParameter
    {
        RecordParams Name { get; }
        string FullName { get; }
        ParamCategoryEnum Category { get; }
        TimeStamp Time { get; }
        object Param { get; }
    }

    internal interface IStoreTrace
    {
        int TraceMask { get; }
        string Type { get; }
        int Count { get; }
        double[] TraceTimes { get; }
        short[] TraceData { get; }
        double StartTime { get; }
        double TimeIncrement { get; }
        int Index { get; }
    }

    internal interface IStoreObject
    {
        string Name { get; set; }
        Indexable<IStoreFrame> Frames { get; }
        Indexable<IStoreParameter> Params { get; }
        Indexable<IStoreTrace> Traces { get; }
        bool IsPrivate { get; }
        void Add(IStoreParameter parameter);
        void Add(IStoreFrame frame);
        void Add(IStoreTrace trace);
        /// <summary>
        /// freeFrame defaults to false when callers omit it.
        /// </summary>
        void Clear(bool freeFrame=false);
    }

    internal interface IStoreRecord : IStoreObject
    {
        /// <summary>
        /// Only the record level exposes render records; this Add overload joins the three
        /// inherited from IStoreObject.
        /// </summary>
        Indexable<IStoreRenderRecord> RenderRecords { get; }
        void Add(IStoreRenderRecord renderRecord);
    }


    internal interface IStoreRenderRecord : IStoreObject
    {
        /// <summary>
        /// A render record adds mode records and render caches, and can remove a mode record by
        /// index, reporting a bool.
        /// </summary>
        Indexable<IStoreModeRecord> ModeRecords { get; }
        Indexable<IStoreRenderCache> RenderCaches { get; }
        void Add(IStoreRenderCache renderCache);
        void Add(IStoreModeRecord modeRecord);
        bool RemoveModeRecord(int index);
    }

    internal interface IStoreModeRecord : IStoreObject
    {
        /// <summary>
        /// A mode record adds processing caches, parameter collections as additional inputs, and a
        /// sample type.
        /// </summary>
        Indexable<IStoreProcessingCache> ProcessingCaches { get; }
        Indexable<IStoreParamCollection> AdditionalInputs { get; }
        SampleTypeEnum SampleType { get; }
        void Add(IStoreProcessingCache processingCache);
        void Add(IStoreParamCollection additionalInput);
    }

    /// <summary>
    /// Parameter collections are themselves store objects, tagged with a read-only DataId.
    /// </summary>
    internal interface IStoreParamCollection : IStoreObject
    {
        int DataId { get; }
    }
}
