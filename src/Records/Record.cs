/*
 * Holds one recording as a data model: a list of mode records (each tied to a render record, which
 * several modes may share) plus trace records, with parameters answered from its own store or
 * gathered from the modes and render records beneath it. Adding, removing or copying modes goes
 * through the private `_modes` list, and each change rebuilds the public `Modes` view that every
 * other method reads. Cine loops are found from trigger points of the "ECG" trace and can be
 * counted, looked up by index or looked up by time. Saving, loading and in-memory copies go
 * through the `IReadWrite` chosen by `ReadWriteManager` for a format, with file access serialized
 * by `FileIOLock`. Each record takes its read/write lock from a static pool on construction and
 * returns it on destroy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FileIO;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Models.Base.ImageStorage;
using Alsaren.Enums;

namespace Alsaren.DataManager.Records
{
    public class Record : DataModelBase, IRecord
    {

        /// <summary>
        /// Lock taken from `_freeReadWriteLocks` in the constructor and handed back to that pool in
        /// `OnDestroy`; both `GetLock` and `OnGetLocker` return it.
        /// </summary>
        private ReadWriteLock _readWriteLock;

        /// <summary>
        /// Starts at 0 in the constructor; `CopyInterval` sets a copy's value to this record's
        /// value plus the copied interval's start.
        /// </summary>
        double _startTimeFromMidNight;
        /// <summary>
        /// Allocator obtained once from `SharedMemoryFactory.VRD` in the constructor and exposed
        /// through `Allocator`.
        /// </summary>
        protected ISharedMemory _sharedMemory;

        /// <summary>
        /// Built-in parameters, each given a value type and two flags, handed to the base
        /// constructor; `Profile` is the one entry created through `Create2` without a type
        /// argument.
        /// </summary>
        internal static ParameterMeta[] BuiltIns = new[]{
            ParameterMeta.Create<string>(RecordParams.SetProbePropsUsage   ,true ,true),
            ParameterMeta.Create<double>(RecordParams.ImagingSoundSpeed    ,true ,true),
            ParameterMeta.Create<double>(RecordParams.TissueSoundSpeed     ,true ,true),
            ParameterMeta.Create<double>(RecordParams.Xmax                 ,true ,true),
            ParameterMeta.Create<double>(RecordParams.Xmin                 ,true ,true),
            ParameterMeta.Create<bool  >(RecordParams.IsCineLoopsFinish    ,false,true),
            ParameterMeta.Create<int   >(RecordParams.Version              ,true ,true),
            ParameterMeta.Create<double>(RecordParams.Current              ,true ,true),
            ParameterMeta.Create<string>(RecordParams.CreateTimeStamp      ,true ,true),
            ParameterMeta.Create<string>(RecordParams.AppVersion           ,true ,true),
            ParameterMeta.Create<string>(RecordParams.StartTimeFromMidnight,true ,true),
            ParameterMeta.Create<int   >(RecordParams.HospitalSystemId     ,true ,true),
            ParameterMeta.Create<string>(RecordParams.Product              ,true ,true),
            ParameterMeta.Create<string>(RecordParams.BuildNumber          ,true ,true),
            ParameterMeta.Create<bool  >(RecordParams.GestureIntention     ,true ,true),
            ParameterMeta.Create<IVector3D>(RecordParams.ProbeSpatialMatrix ,true ,true),
            ParameterMeta.Create<double>(RecordParams.StartTime             ,true ,false),
            ParameterMeta.Create<byte[]>(RecordParams.TransducerApplicationMap ,true ,true),
            ParameterMeta.Create<bool    >(RecordParams.Play                     ,true ,false),
            ParameterMeta.Create<int   >(RecordParams.CurrentModeType      ,true ,true),
            ParameterMeta.Create2(RecordParams.Profile                      ,true ,false),
            ParameterMeta.Create<bool  >(RecordParams.StoreImageCache      ,false,true),
            ParameterMeta.Create<string>(RecordParams.Display_Type         ,true ,true),
        };

        /// <summary>
        /// Pool of locks released by destroyed records; the constructor takes from the end and
        /// `OnDestroy` appends, both while locking the list itself.
        /// </summary>
        private static List<ReadWriteLock> _freeReadWriteLocks = new List<ReadWriteLock>();

        /// <summary>
        /// Per-parameter update kinds filled by the static constructor; `GetUpdate` falls back to
        /// `ParamChanged` for any name not in it.
        /// </summary>
        private static new Dictionary<RecordParams, Update> _updateMap = new Dictionary<RecordParams, Update>();

        public Alsaren.Infrastructure.Collections.IReadableList<Alsaren.DataManager.Modes.Trace.TraceRecord> TraceRecords { get { return _traceRecords; } }

        /// <summary>
        /// Read-only view that `OnModesChanged` replaces whenever `_modes` changes; every lookup in
        /// this class iterates this view, while writes go through `_modes`.
        /// </summary>
        public IReadableList<ModeRecord> Modes { get; private set; }
        private FrameProcessState _processState;

        /// <summary>
        /// Writable mode list whose change callback rebuilds `Modes`; `CreateModeRecord`,
        /// `AddModeRecord`, `RemoveModeRecord` and `CopyInterval` change it.
        /// </summary>
        private readonly NotificationList<ModeRecord> _modes;

        /// <summary>
        /// Trace records, added by `addTrace`, `SetupTraces` and `CopyInterval` and removed
        /// together with their mode in `RemoveModeRecord`.
        /// </summary>
        private readonly NotificationList<TraceRecord> _traceRecords;

        public FrameProcessState ProcessState
        {
            get { return _processState; }
            set
            {
                // The field is written only when the new value differs from the current one.
                if (_processState != value)
                {
                    _processState = value;
                }
            }
        }

        /// <summary>
        /// Reads the stored `Version` parameter, giving 0 when it has not been set.
        /// </summary>
        public int Version { get { return GetDirectValue(RecordParams.Version, 0); } }

        public ImagePP ImagePP { get; private set; }
        #region init

        /// <summary>
        /// Sets up the lists first, then the pooled lock, default parameter values, the broadcast
        /// mask, the owning dispatcher and a platform-specific `ImagePP`.
        /// </summary>
        public Record() : base(BuiltIns)
        {
#pragma warning disable CS0618// "_modes" has to be initialized before any invocation of OnModeListChanged.
            _modes = new NotificationList<ModeRecord>(OnModesChanged);
#pragma warning restore CS0618
            // Starts empty; later calls to `OnModesChanged` replace it.
            Modes = new NotificationList<ModeRecord>();
            _traceRecords = new NotificationList<TraceRecord>();

            _sharedMemory = SharedMemoryFactory.VRD;

            // Read/write locks are reused from a static pool that OnDestroy fills, instead of
            // making a new lock for every record. The pool is taken under its own lock.
            lock (_freeReadWriteLocks)
            {
                if (_freeReadWriteLocks.Count == 0)
                {
                    _readWriteLock = new ReadWriteLock();
                }
                else
                {
                    _readWriteLock = _freeReadWriteLocks.Last();
                    _freeReadWriteLocks.RemoveAt(_freeReadWriteLocks.Count - 1);
                }
            }


            // Defaults stored before anything is read: sound speeds 1560 and 1540, `Current` 4,
            // and placeholders for the probe usage and start time.
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "Record creating");
            SetDirectValue(RecordParams.SetProbePropsUsage, "None");

            SetDirectValue(RecordParams.ImagingSoundSpeed, 1560);
            SetDirectValue(RecordParams.TissueSoundSpeed, 1540);
            SetDirectValue(RecordParams.Current, 4d);
            SetDirectValue(RecordParams.StartTimeFromMidnight, "---");

            SetDirectValue(RecordParams.IsCineLoopsFinish, false);

            // The product name comes from the resource manager and falls back to "Unknown" when no
            // value is configured.
            string productValue = ResourceManager.GetValue<string>("Product", "AlsarenProduct", "Unknown");
            SetDirectValue(RecordParams.Product, productValue);

            SetDirectValue(RecordParams.AppVersion, "G60");

            _startTimeFromMidNight = 0;

            _transactionTime = TimeStamp.Zero;



            UpdateBits broadCastBits = default(UpdateBits);
            broadCastBits[UpdateIdEnum.TransactionModifyTime] = true;
            broadCastBits[UpdateIdEnum.ParamChanged] = true;
            // The mask has every bit set except `TransactionModifyTime` and `ParamChanged`,
            // because it is built from the complement of a value holding only those two bits.
            _doBroadcastMask = new UpdateBits(~broadCastBits.Data);


            // Async storage is on unless the resource value is something other than 1, since the
            // default passed here is 1.
            var useAsync = ResourceManager.GetValue<int>("Product-OptionalFeatures", "AsyncStorageSupport", 1) == 1;

            if (!useAsync)
            {
                CreateBy = ServiceManager.MainDispatcher;
            }
            else
            {
                // With async storage the record belongs to the dispatcher of the calling thread; a
                // thread without a dispatcher falls back to the main dispatcher and a warning is
                // logged.
                CreateBy = ServiceManager.CurrentDispatcher;
                if (CreateBy == null)
                {
                    Logger.WriteLineWarning("Record is created in a backend thread and it will be associated to main dispatcher.");
                    CreateBy = ServiceManager.MainDispatcher;
                }
            }

            // Picks the Windows `ImagePP` implementation when the OS reports Windows and the other
            // implementation otherwise, then initializes it with empty arguments until
            // `SetProbeApp` supplies real probe values.
            if (ServiceManager.Os.IsWin())
            {
                ImagePP = new ImagePPNative_Win();
            }
            else
            {
                ImagePP = new ImagePPNative();
            }
            ImagePP.Initial("", "", "");
        }

        public IDispatcher CreateBy { get; private set; }
        #endregion
        /// <summary>
        /// Fills `_updateMap` once per type, so `CreateTimeStamp`, `StartTime` and
        /// `SetProbePropsUsage` changes raise their own update kinds instead of `ParamChanged`.
        /// </summary>
        static Record()
        {
            _updateMap[RecordParams.CreateTimeStamp] = new Update(UpdateIdEnum.DataModelPropertyChanged, null);

            _updateMap[RecordParams.StartTime] = new Update(UpdateIdEnum.TransactionModifyTime, null);

            _updateMap[RecordParams.SetProbePropsUsage] = new Update(UpdateIdEnum.PrePopulate, null);
        }

        /// <summary>
        /// Rebuilds the public `Modes` list from `_modes` each time `_modes` raises its change
        /// callback.
        /// </summary>
        private void OnModesChanged(object sender, EventArgs e)
        {
            Modes = new NotificationList<ModeRecord>(_modes);
        }

        /// <summary>
        /// Record暂停到文件写入时，逐个ModeRecord尝试去加入它们的TimeIntervals。TimeIntervals跟PrePopulateTime结合起来对界面的时间区间显示指导比较大
        /// </summary>
        public TimeInterval[] GetTimeIntervals()
        {
            // Takes one interval from each mode's render record, skipping modes without one, and
            // one from each trace. A render record shared by two modes is added twice, but the two
            // equal intervals merge in `TryAdd`.
            List<TimeInterval> toAdd = new List<TimeInterval>();

            foreach (var modei in Modes)
            {
                if (modei.RenderRecord != null)
                {
                    toAdd.Add(modei.RenderRecord.GetTimeInterval(""));
                }
            }
            foreach (var tracei in TraceRecords)
            {
                toAdd.Add(tracei.GetTimeInterval(""));
            }

            List<TimeInterval> result = new List<TimeInterval>();
            // Example: inputs [0,2], [5,6], [1,3] give [0,3] and [5,6], because [1,3] overlaps the
            // first entry and widens it.
            for (int i = 0; i < toAdd.Count; i++)
            {
                TryAdd(result, toAdd[i]);
            }

            // Sorts the merged intervals by ascending start time using `OnCompare`.
            result.Sort(OnCompare);

            return result.ToArray();
        }
        /// <summary>
        /// Orders by `Start`, with the difference scaled by 10000 before it becomes the int result.
        /// </summary>
        private int OnCompare(TimeInterval x, TimeInterval y)
        {
            return (int)((x.Start - y.Start) * 10000);
        }
        /// <summary>
        /// Merges `newInterval` into the first stored entry that overlaps or touches it, or else
        /// appends it. The return value is true on every path.
        /// </summary>
        private bool TryAdd(List<TimeInterval> result, TimeInterval newInterval)
        {
            if (result.Count == 0)
            {
                result.Add(newInterval);
                return true;
            }
            else
            {
                // Only the first matching entry is widened, and the list is not scanned again
                // after a merge.
                for (int i = 0; i < result.Count; i++)
                {
                    var srcInterval = result[i];
                    if (TryUnion(ref srcInterval, newInterval))
                    {
                        result[i] = srcInterval;
                        return true;
                    }
                }
                result.Add(newInterval);

                return true;
            }
        }
        /// <summary>
        /// The overlap test includes touching ends. source is widened to the union.
        /// </summary>
        private bool TryUnion(ref TimeInterval source, TimeInterval des)
        {
            // Compares against a new interval built from the time values of `des`.
            des = new TimeInterval(des.Start.Time, des.End.Time);

            // Example: source [0,2] with des [2,4] touches at 2, so source becomes [0,4]; des
            // [3,4] lies entirely after 2 and is rejected.
            if (des.Start > source.End || des.End < source.Start)
                return false;

            source.Start = source.Start < des.Start ? source.Start : des.Start;
            source.End = source.End > des.End ? source.End : des.End;

            return true;
        }

        /// <summary>
        /// Makes a render record of the live or stored kind to match this record, attaches it
        /// through `AddRenderRecord`, then broadcasts its `Initialize` update.
        /// </summary>
        private RenderRecord CreateRenderRecord()
        {

            var rr = (RenderRecord)Factory.CreateScannerObject(ModeType.RenderRecord, IsLiveRecord());

            AddRenderRecord(rr);

            FlushUpdate(new Update(UpdateIdEnum.Initialize, rr), BroadCastTypeEnum.BroadCast);

            return rr;
        }

        /// <summary>
        /// Uses the given render record, or makes a new one when none is passed, so several modes
        /// can share one render record. An affiliate mode gets its render record and `Initialize`
        /// broadcast but is left out of `_modes`, so `Modes`, `FindModeRecord` and
        /// `GetAllRenderRecords` do not see it.
        /// </summary>
        public ModeRecord CreateModeRecord(AcqStreamId streamId, ModeType type, RenderRecord renderRecord = null, bool affiliateMode = false)
        {
            if (renderRecord == null)
            {
                renderRecord = CreateRenderRecord();
            }

            ModeRecord mr;
            // Live records build modes through `CreateLiveModeRecod` with the stream id; other
            // records use the generic scanner-object factory, which does not use `streamId`.
            if(IsLiveRecord())
            {
                mr = Factory.CreateLiveModeRecod(type, streamId);
            }
            else
            {
                mr = (ModeRecord)Factory.CreateScannerObject(type, false);
            }
            mr.SetRenderRecord(renderRecord);

            FlushUpdate(new Update(UpdateIdEnum.Initialize, mr), BroadCastTypeEnum.BroadCast);

            // `FlushMemory` sends the `FlushMemory` parameter through `OnSetParameter`, which
            // passes it on to the base class.
            FlushMemory();

            if (!affiliateMode)
            {
                _modes.Add(mr);
            }

            return mr;
        }

        /// <summary>
        /// Adds to `_modes` first, so `Modes` already holds the mode when its `Initialize` update
        /// is broadcast.
        /// </summary>
        public void AddModeRecord(ModeRecord modeRecord)
        {
            _modes.Add(modeRecord);
            FlushUpdate(new Update(UpdateIdEnum.Initialize, modeRecord), BroadCastTypeEnum.BroadCast);

            FlushMemory();
        }

        public void RemoveModeRecord(ModeRecord modeRecord)
        {
            // A mode record not found in `Modes` leaves the record unchanged.
            var index = Modes.IndexOf(modeRecord);
            if (index != -1)
            {
                // Traces bound to this mode are disposed and removed first; walking backwards
                // keeps `RemoveAt` from shifting entries not yet checked.
                for (int i = TraceRecords.Count - 1; i >= 0; i--)
                {
                    if (TraceRecords[i].GetModeRecord() == modeRecord)
                    {
                        TraceRecords[i].Dispose();
                        _traceRecords.RemoveAt(i);
                    }
                }

                _modes.RemoveAt(index);
                // The `Delete` update is flushed without a broadcast, unlike the `Initialize`
                // updates that `CreateModeRecord` and `AddModeRecord` broadcast.
                FlushUpdate(new Update(UpdateIdEnum.Delete, modeRecord), BroadCastTypeEnum.NoBroadCast);

                FlushMemory();
            }
        }

        public override Record GetRecord()
        {
            return this;
        }

        /// <summary>
        /// Returns true for every record.
        /// </summary>
        protected internal override bool AutoDelete()
        {
            return true;
        }

        /// <summary>
        /// Stored records return false; a live subclass can override this, which changes how
        /// `CreateModeRecord` and `CreateRenderRecord` build objects.
        /// </summary>
        internal virtual bool IsLiveRecord() { return false; }
        internal ReadWriteLock GetLock()
        {
            return _readWriteLock;
        }
        protected override ReadWriteLock OnGetLocker()
        {
            return _readWriteLock;
        }

        /// <summary>
        /// End of the window used to search for trigger points in the cine-loop lookups; here it is
        /// `TimeStamp.LastTime`.
        /// </summary>
        protected virtual TimeStamp PauseTime()
        {
            return TimeStamp.LastTime;
        }

        /// <summary>
        /// Broadcasts `Delete` while the render records still exist, disposes each distinct render
        /// record, runs the base teardown, returns the lock to the pool for the next constructed
        /// record, and finally disposes `ImagePP`.
        /// </summary>
        protected override void OnDestroy()
        {
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "Record {0} disposing", this);

            FlushUpdate(new Update(UpdateIdEnum.Delete, this), BroadCastTypeEnum.BroadCast);

            foreach (var rr in GetAllRenderRecords())
            {
                rr.Dispose();
            }
            base.OnDestroy();

            lock (_freeReadWriteLocks)
                _freeReadWriteLocks.Add(_readWriteLock);

            if (ImagePP != null)
            {
                ImagePP.Dispose();
                ImagePP = null;
            }
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the render record is bound to this record and an
        /// `Initialize` update is queued with `TimeStamp.ErrorTime`; `CreateRenderRecord`
        /// broadcasts it afterwards.
        /// </summary>
        protected internal virtual void AddRenderRecord(RenderRecord newRenderRecord)
        {
            if (newRenderRecord != null)
            {
                newRenderRecord.SetRecord(this);
                AddUpdate(new Update(UpdateIdEnum.Initialize, newRenderRecord), TimeStamp.ErrorTime);
            }
        }

        /// <summary>
        /// Compares the `Kind` of each mode in `Modes` with `types` and returns at the first match;
        /// an empty `Modes` gives false.
        /// </summary>
        public bool ContainsSpecifiedRenderRecord(ModeTypeBase[] types)
        {
            foreach (var modeRecord in Modes)
                if (types.Contains(modeRecord.Kind()))
                    return true;
            return false;
        }

        /// <summary>
        /// Disposes every mode whose render record is the argument and returns the argument. It
        /// does not change `_modes` itself.
        /// </summary>
        internal RenderRecord RemoveRenderRecord(RenderRecord renderRecord)
        {
            for (int i = Modes.Count - 1; i >= 0; i--)
            {
                if (Modes[i].RenderRecord == renderRecord)
                {
                    Modes[i].Dispose();
                }
            }

            return renderRecord;
        }

        #region param
        /// <summary>
        /// Tries the base class first. Otherwise the name is checked as a Record parameter and
        /// answered from record-wide data, and names the check does not recognize may be summed
        /// over the render records.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            value = null;
            if (base.OnGetParameter(name, out value, time))
                return true;

            bool fullHandled = true;

            // `VerifyType` maps the name to itself, to `NotFound` or to `BadType`; `BadType`
            // returns true with a null value.
            RecordParams newName = ParamTypes.VerifyType(ParamTypes.Record, name);

            switch (newName)
            {
                //用Record指定的
                case RecordParams.FirstTime:
                    value = FirstTime;
                    break;
                case RecordParams.LastTime:
                    value = LastTime;
                    break;
                case RecordParams.EndTime:
                    value = LastTime.Time;
                    break;
                case RecordParams.IsLiveRecord:
                    value = IsLiveRecord();
                    break;
                case RecordParams.IsModified:
                    value = false;
                    return true;
                case RecordParams.FrameTime:
                    // `FrameTime` comes from the first usable Tissue2D mode at the requested time.
                    // With no such mode the value is the bool false rather than a number.
                    var tissue = FindModeRecord(ModeType.Tissue2D, 0);
                    if (tissue != null)
                        value = tissue.GetDirectValue<double>(RecordParams.FrameTime, time.Time, true);
                    else
                        value = false;
                    break;
                case RecordParams.IsModeActivated:
                    value = ContainsSpecifiedRenderRecord(new ModeTypeBase[] { ModeType.TissueM, ModeType.Doppler });
                    break;
                // A pause runs from a `Play` sample that is true to the next sample that is false.
                // Example: samples (1,true), (4,false), (6,true), (9,false) give pauses [1,4] and
                // [6,9]; fewer than two samples give an empty array.
                case RecordParams.Pauses:
                    var pauses = new List<TimeInterval>();
                    var analytics = Parameters.GetCategory(ParamCategoryEnum.Analytics);
                    if (analytics.TryGetValue(RecordParams.Play, out var play))
                    {
                        var elementList = play.Get<bool>(new TimeInterval(FirstTime, LastTime));
                        if (elementList.Count > 1)
                        {
                            for (int i = 1; i < elementList.Count; i++)
                            {
                                if (elementList[i - 1].Element && !elementList[i].Element)
                                {
                                    pauses.Add(new TimeInterval(elementList[i - 1].Time, elementList[i].Time));
                                }
                            }
                        }
                    }
                    value = pauses.ToArray();
                    break;
                case RecordParams.DeviceType:
                    value = string.Empty;
                    break;
                case RecordParams.Mode:
                    // The break only happens when the `DMCriticalError` debug resource is set. In
                    // every case the value stays null while true is still returned.
                    if (ResourceManager.GetValue<bool>("DebugBreaks", "DMCriticalError", false))
                    {
                        Logger.WriteLineError("DebugBreak. Not support to get Mode from Record.");
                        Debugger.Break();
                    }
                    break;
                case RecordParams.NoOfFrames:
                    // Reports the larger of the Tissue2D and Flow2D frame totals, with a missing
                    // mode or frame buffer counting as 0. Example: 120 and 80 give 120; on a tie
                    // the Flow2D count is used, which is the same number.
                    var mg = FindModeRecord(ModeType.Tissue2D, 0);
                    var mgf = FindModeRecord(ModeType.Flow2D, 0);
                    var mgFrameBuffer = mg?.RawInput != null ? mg.RawInput.GetFrameBuffer() : null;
                    var mgfFrameBuffer = mgf?.RawInput != null ? mgf.RawInput.GetFrameBuffer() : null;
                    var mgframes = mgFrameBuffer != null ? mgFrameBuffer.TotalFrames() : 0;
                    var mgfframes = mgfFrameBuffer != null ? mgfFrameBuffer.TotalFrames() : 0;
                    bool onlyFlow2DFilled = false;
                    value = mgframes > mgfframes && !onlyFlow2DFilled ? mgframes : mgfframes;
                    break;
                case RecordParams.NotFound:
                    fullHandled = false;
                    break;
                case RecordParams.BadType:
                    return true;
                default:
                    // Other recognized names reach the end with `fullHandled` still true, so the
                    // method returns true with a null value.
                    break;
            }
            if (fullHandled == false)
            {
                // For the listed mode names the record returns the sum of the int results from
                // each distinct render record, skipping results that do not convert. Example:
                // results 1, 2 and null give 3; with no render records the value is 0.
                var NameStr = VName.ToDesc(name);
                if (NameStr == "MMode" || NameStr == N.FM || NameStr == "B" ||
                    NameStr == N.CFI || NameStr == "Flow" || NameStr == N.PWD ||
                    NameStr == N.CWD || NameStr == "Doppler" || NameStr == N.Trace)
                {
                    value = 0;
                    foreach (var rr in GetAllRenderRecords())
                    {
                        object acc = null;
                        rr.OnGetParameter(name, null, out acc, TimeStamp.LastTime);
                        if (VarParam.TryConvert(acc, out int iacc))
                        {
                            value = (int)(value) + iacc;
                        }
                    }
                    fullHandled = true;
                }
            }
            if (fullHandled)
                return true;

            return false;
        }

        /// <summary>
        /// Overload for queries that take an input argument. The order is the same as the other
        /// overload: base first, then Record-specific cases, then summing over render records for
        /// names that were not found.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            value = null;

            if (base.OnGetParameter(name, input, out value, time))
                return true;

            bool fullHandled = true;

            RecordParams newName = ParamTypes.VerifyType(ParamTypes.Record, name);


            switch (newName)
            {
                case RecordParams.NoOfCineLoops:
                    // Counts cine loops over the whole time axis unless the input is a
                    // `TimeInterval`, which then narrows the count.
                    var interval = new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime);
                    if (VarParam.Is<TimeInterval>(input))
                    {
                        var pp = (TimeInterval)input;
                        interval = new TimeInterval(pp.Start, pp.End);
                    }
                    value = NoOfCineLoops(interval);
                    break;
                case RecordParams.CineLoops:
                    int loopn = -1;
                    int total = NoOfCineLoops(new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime));
                    // With no input, the loop number is the first loop that contains `time`.
                    // Otherwise the input is cast directly to an int loop number.
                    if (input == null)
                    {
                        for (int i = 0; i < total; i++)
                        {
                            if (GetCineLoop(i).Contains(time))
                            {
                                loopn = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        loopn = (int)input;
                    }

                    // A loop number outside 0..total-1 gives null. A loop found empty also leaves
                    // the value null.
                    if (loopn >= 0 && loopn < total)
                    {
                        var t = GetCineLoop(loopn);
                        if (!t.IsEmpty())
                            value = new TimeInterval(t.Start.Time, t.End.Time);
                    }
                    else
                    {
                        value = null;
                    }
                    break;

                //用Record指定的
                case RecordParams.MaxParitalLoopDur:
                    // The main mode is the first usable Tissue2D, then Tissue3D, then Doppler. Its
                    // raw input answers the query, or the value is 0 when no such mode exists.
                    var mg = FindModeRecord(ModeType.Tissue2D, 0);
                    var mgf = FindModeRecord(ModeType.Flow2D, 0);
                    if (mg == null)
                        mg = FindModeRecord(ModeType.Tissue3D, 0);
                    if (mg == null)
                    {
                        mg = FindModeRecord(ModeType.Doppler, 0);
                    }
                    if (mg != null && mg.RawInput != null)
                        fullHandled = mg.RawInput.OnGetParameter(name, input, out value, TimeStamp.LastTime);
                    else
                        value = 0;

                    // A Flow2D mode is asked separately, and its answer replaces the main value
                    // when that query reports handled and the number is larger.
                    object v2 = 0;
                    if (mgf != null && mgf.RawInput != null)
                        fullHandled = mgf.RawInput.OnGetParameter(name, null, out v2, TimeStamp.LastTime);

                    var onlyFlow2DFilled = false;
                    if (fullHandled && Convert.ToDouble(v2) > Convert.ToDouble(value) || onlyFlow2DFilled)
                        value = v2;
                    break;
                case RecordParams.IMT:
                    // IMT is taken from the first usable Doppler, then TissueM, then Tissue2D
                    // mode, and that mode's result is returned as is. With none of them the method
                    // returns true with a null value.
                    var m = FindModeRecord(ModeType.Doppler, 0);
                    if (m == null) m = FindModeRecord(ModeType.TissueM, 0);
                    if (m == null) m = FindModeRecord(ModeType.Tissue2D, 0);
                    if (m != null && m.RawInput != null)
                        return m.RawInput.OnGetParameter(name, input, out value, time);
                    break;
                case RecordParams.NotFound:
                    fullHandled = false;
                    break;
                case RecordParams.BadType:
                    return true;
                default:
                    break;
            }
            if (fullHandled == false)
            {
                var NameStr = VName.ToDesc(name);
                if (NameStr == "MMode" || NameStr == N.FM || NameStr == "B" ||
                    NameStr == N.CFI || NameStr == "Flow" || NameStr == N.PWD ||
                    NameStr == N.CWD || NameStr == "Doppler" || NameStr == N.Trace)
                {
                    value = 0;
                    foreach (var rr in GetAllRenderRecords())
                    {
                        object acc = null;
                        rr.OnGetParameter(name, null, out acc, TimeStamp.LastTime);
                        if (VarParam.TryConvert(acc, out int iacc))
                        {
                            value = (int)(value) + iacc;
                        }
                    }
                    fullHandled = true;
                }
            }
            if (fullHandled)
                return true;

            return false;
        }

        /// <summary>
        /// `Xmin` and `Xmax` are handled here and return `Ok` without reaching the base store. All
        /// other names go to the base class first and then to the type check.
        /// </summary>
        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {
            var first = ParameterAccessStatus.Ok;
            ParameterAccessStatus status;
            // The value must convert to a double time; `SetCineLoop` clamps it against the other
            // bound before both are stored.
            if (name == RecordParams.Xmin)
            {
                var t = new TimeStamp(Convert.ToDouble(value));
                SetCineLoop(t, true);
            }
            else if (name == RecordParams.Xmax)
            {
                var t = new TimeStamp(Convert.ToDouble(value));
                SetCineLoop(t, false);
            }
            else
            {
                first = ParameterAccessStatus.NotFound;
            }

            if (first == ParameterAccessStatus.Ok)
                return ParameterAccessStatus.Ok;

            status = base.OnSetParameter(name, value, time);

            // Because `&&` binds tighter than `||`, `ProbeApplication` is copied to every render
            // record whatever the base status. `GestureIntention` and `ProbeSpatialMatrix` are
            // copied only when the base stored them with `Ok`.
            if ((name == RecordParams.GestureIntention || name == RecordParams.ProbeSpatialMatrix) && status == ParameterAccessStatus.Ok ||
                name == RecordParams.ProbeApplication)
            {
                //对于直接存到Record的参数，需要广播一次到RenderRecord
                foreach (var renderRecord in GetAllRenderRecords())
                {
                    renderRecord.SetParameter(name, value, time);
                }
            }

            if (status != ParameterAccessStatus.NotFound)
                return status;

            status = ParameterAccessStatus.Ok;

            // Reached only when the base class did not know the name. A recognized Record name is
            // reported `ReadOnly`, because its value comes from the record's data, such as
            // `FirstTime`.
            RecordParams newName = ParamTypes.VerifyType(ParamTypes.Record, name, value);


            switch (newName)
            {
                case RecordParams.BadType:
                    return ParameterAccessStatus.WrongType;

                //禁写
                case RecordParams.IsLiveRecord:
                    return ParameterAccessStatus.ReadOnly;

                case RecordParams.NotFound:
                    status = ParameterAccessStatus.NotFound;
                    break;

                default:
                    return ParameterAccessStatus.ReadOnly;
            }
            if (status != ParameterAccessStatus.NotFound)
                return status;

            return ParameterAccessStatus.NotFound;
        }
        #endregion
        /// <summary>
        /// Stores the current UTC date and time as long date and long time strings, formatted by
        /// the current culture; the argument does not change what is written.
        /// </summary>
        protected void SetStartTime(bool updateStartTime)
        {
            DateTime utc = DateTime.UtcNow;

            SetDirectValue(RecordParams.StartTimeFromMidnight, utc.ToLongDateString() + " " + utc.ToLongTimeString());
        }

        public ModeRecord FindModeRecord(ModeTypeBase type, int index)
        {
            // Each candidate's `ActivateLock` and `ModeEnable` are read at `TimeStamp.LastTime`.
            var list = new List<ModeRecord>();
            foreach (var modei in Modes)
            {
                if (modei.Kind() == type)
                {
                    // 这里开始搜索是否有ActivateLock
                    bool locked;
                    var foundParam = modei.TryGetParameter(RecordParams.ActivateLock, out locked, TimeStamp.LastTime);
                    if (foundParam && locked)
                    {
                        continue;
                    }
                    // 这个是最老代码模式是否可用的判断方式，应该被新方式取代，先保留。
                    foundParam = modei.TryGetParameter(RecordParams.ModeEnable, out bool enable, TimeStamp.LastTime);
                    if (foundParam && !enable)
                    {
                        continue;
                    }
                    // 这里结束搜索是否有ActivateLock和ModeEnable
                    list.Add(modei);
                }
            }

            // Modes whose ActivateLock parameter is found and true, or whose ModeEnable parameter
            // is found and false, are skipped, so index counts only the remaining modes of this
            // kind in list order. An index out of range returns null.
            return index >= 0 && index < list.Count ? list[index] : null;
        }
        /// <summary>
        /// Forwards to each distinct render record; `CopyRecord` calls this on a fresh copy after
        /// its parameters are in place.
        /// </summary>
        internal void ParamRestoreComplete()
        {
            foreach (var renderRecord in GetAllRenderRecords())
            {
                renderRecord.ParamRestoreComplete();
            }
        }

        /// <summary>
        /// read record from a file and invoke Record.ReadFromFileFinished
        /// then will startup
        /// </summary>
        internal void ReadFromFileFinished(string filePath, bool onlyDataLoad)
        {
            // Unless only data is being loaded, pending broadcast updates are cleared and the
            // callback cache is built for the whole time axis before any mode hears that loading
            // finished.
            bool needUpdateAndCallback = !onlyDataLoad;
            if (needUpdateAndCallback)
            {
                ClearUpdate(BroadCastTypeEnum.BroadCast);
                MakeCallbackCache(TimeInterval.WholeTimeAxis);
            }

            foreach (var mode in Modes)
            {
                mode.ReadFromFileFinished(onlyDataLoad);
            }

            // Only for the log line: missing parameters fall back to 0, the literal build text and
            // "Unknown".
            var version = GetDirectValue(RecordParams.Version, 0);
            var buildNumber = GetDirectValue(RecordParams.BuildNumber, "<= 7702");
            var productValue = GetDirectValue(RecordParams.Product, "Unknown");

            Logger.ForceWriteLine("Record read from file {0}. BuildNumber:<{1}>, DataVersion:<{2}>, Product:<{3}>", filePath, buildNumber, version,
                productValue);
        }
        #region IRecord API
        /// <summary>
        /// Builds a new record holding the `dt` part of this one, with the new record write-locked
        /// for the whole copy. It returns null when a locked mode cannot be copied or when no mode
        /// is copied.
        /// </summary>
        internal Record CopyInterval(TimeInterval dt, bool shallow, int auxObjectMask)
        {
            var record = new Record();

            using (WaitFor.Create(record.GetLock(), WaitKindEnum.WaitWrite))
            {
                record.CopyParameters(this, dt);

                // `Version` and `BuildNumber` are copied on their own after `CopyParameters`.
                record.SetDirectValue(RecordParams.Version, GetDirectValue(RecordParams.Version, 0));
                record.SetDirectValue(RecordParams.BuildNumber, GetDirectValue(RecordParams.BuildNumber, ""));

                record._startTimeFromMidNight = _startTimeFromMidNight + dt.Start.Time;

                // These maps make a render record shared by several modes get copied only once,
                // and let each trace find the copy of its own mode.
                var renderRecords = new Dictionary<RenderRecord, RenderRecord>();
                var modes = new Dictionary<ModeRecord, ModeRecord>();

                foreach (var modRecord in Modes)
                {
                    RenderRecord renderRecordCopied;
                    if (!renderRecords.TryGetValue(modRecord.RenderRecord, out renderRecordCopied))
                    {
                        renderRecordCopied = modRecord.RenderRecord.CopyInterval(dt, record, shallow, auxObjectMask);
                        record.AddRenderRecord(renderRecordCopied);
                        renderRecords.Add(modRecord.RenderRecord, renderRecordCopied);
                    }
                    var modeRecordCopied = modRecord.CopyInterval(dt, renderRecordCopied, shallow, auxObjectMask);

                    // A mode that returns no copy is skipped, unless its `ActivateLock` is true.
                    // In that case the copy is abandoned: the render record just copied is
                    // disposed and null is returned.
                    if (modeRecordCopied != null)
                    {
                        record._modes.Add(modeRecordCopied);
                        modes.Add(modRecord, modeRecordCopied);
                    }
                    // modeRecordCopied == null
                    else if (modRecord.TryGetParameter(RecordParams.ActivateLock, out bool activateIsLocked, TimeStamp.LastTime) && activateIsLocked)
                    {
                        Logger.WriteLineWarning("Failed to copy from mode record {0}",modRecord);
                        renderRecordCopied.Dispose();
                        return null;
                    }
                }

                foreach (TraceRecord tracei in TraceRecords)
                {
                    // The lookup needs the trace's mode to have a copy in `modes`; the Dictionary
                    // indexer throws `KeyNotFoundException` otherwise. Traces that return no copy
                    // are left out.
                    var trc = tracei.CopyInterval(dt, modes[tracei.GetModeRecord()], shallow);

                    if (trc != null)
                    {
                        record._traceRecords.Add(trc);
                    }
                }

                // A copy without any mode is disposed and null is returned, which `CopyRecord`
                // turns into an exception.
                if (record.Modes.Count == 0)
                {
                    record.Dispose();
                    return null;
                }

                return record;
            }
        }

        /// <summary>
        /// Current time is always 0 here. First and last are gathered from the distinct render
        /// records, as a union or an intersection chosen by `iType`.
        /// </summary>
        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType iType = TimeIntervalType.Union)
        {
            if ((flag & GetTimeFlag.Current) != 0)
            {
                current = 0;
            }

            if ((flag & GetTimeFlag.FirstLast) != 0)
            {
                bool getFirst = (flag & GetTimeFlag.First) != 0;
                bool getLast = (flag & GetTimeFlag.Last) != 0;

                // The starting values are the opposite extremes, so a record with no render
                // records keeps them. Last is then set to 0 below, while first stays `LastTime`.
                if (getFirst)
                    first = TimeStamp.LastTime;

                if (getLast)
                    last = TimeStamp.FirstTime;

                TimeStamp tempFirst = TimeStamp.Dummy;
                TimeStamp tempLast = TimeStamp.Dummy;

                var rrList = GetAllRenderRecords();

                foreach (var renderRecord in rrList)
                {
                    renderRecord.GetTime(ref tempFirst, ref tempLast, ref TimeStamp.Dummy, flag & GetTimeFlag.FirstLast, iType);

                    // The first render record sets the values outright; each later one widens them
                    // (union) or narrows them (intersect).
                    if (renderRecord == rrList[0])
                    {
                        if (getFirst)
                            first = tempFirst;
                        if (getLast)
                            last = tempLast;
                    }
                    else
                    {
                        // Example with render records [2,10] and [1,8]: union gives [1,10] and
                        // intersect gives [2,8]. For intersect, a render record whose own first is
                        // `LastTime` or whose last is `FirstTime` does not narrow the result.
                        if (iType == TimeIntervalType.Union)
                        {
                            if (getFirst)
                                first.DecreaseTo(tempFirst);
                            if (getLast)
                                last.IncreaseTo(tempLast);
                        }
                        else
                        {
                            // Intersect
                            if (getFirst && !tempFirst.IsLast() && first < tempFirst)
                                first = tempFirst;
                            if (getLast && !tempLast.IsFirst() && last > tempLast)
                                last = tempLast;
                        }
                    }
                }
            }

            if ((flag & GetTimeFlag.Last) != 0 && last.IsFirst())
                last = 0;
        }

        /// <summary>
        /// Replaces one bound of the Xmin/Xmax selection and reads the other from storage,
        /// defaulting to -1e21 or 1e21 when it is unset. It also marks `IsCineLoopsFinish` false.
        /// </summary>
        void SetCineLoop(TimeStamp cineTime, bool isCineStart)
        {
            SetDirectValue(RecordParams.IsCineLoopsFinish, false);

            TimeStamp xmin = TimeStamp.ErrorTime;
            TimeStamp xmax = TimeStamp.ErrorTime;

            if (isCineStart)
            {
                xmin = cineTime;
            }
            else
            {
                xmin = new TimeStamp(GetDirectValue(RecordParams.Xmin, -1e21));
            }

            if (!isCineStart)
            {
                xmax = cineTime;
            }
            else
            {
                xmax = new TimeStamp(GetDirectValue(RecordParams.Xmax, 1e21));
            }

            // A bound at the `FirstTime` or `LastTime` sentinel becomes the record's actual first
            // or last time; a bound in error takes the other bound's value.
            if (xmin.IsFirst())
                xmin = FirstTime;

            if (xmax.IsLast())
                xmax = LastTime;

            if (xmin.IsError())
                xmin = xmax;

            if (xmax.IsError())
                xmax = xmin;

            // If the bounds cross, the stored bound moves to meet the one being set. Example:
            // stored Xmax 5, new Xmin 7 gives [7,7]; stored Xmin 3, new Xmax 1 gives [1,1].
            if (isCineStart && xmax < xmin)
                xmax = xmin;

            if (!isCineStart && xmax < xmin)
                xmin = xmax;

            SetDirectValue(RecordParams.Xmin, xmin.Time);
            SetDirectValue(RecordParams.Xmax, xmax.Time);
        }

        /// <summary>
        /// A loop is accepted when its length is between 0.2 and 3.0 inclusive and, if the trace's
        /// mode has a frame buffer, its discontinuity check accepts it. Example: length 0.8 can
        /// pass, 3.5 never does.
        /// </summary>
        bool AcceptCineLoop(TimeInterval loop, TraceRecord trace)
        {
            var len = loop.Length();
            bool accept = false;

            if (len <= 3.0 && len >= 0.2)
            {
                ProcessingCache cache = trace.GetModeRecord().RawInput;
                var frameBuffer = cache.GetFrameBuffer();
                accept = true;
                if (frameBuffer != null)
                {
                    accept = frameBuffer.Discontinue.Accept(loop);
                }
            }

            return accept;
        }

        /// <summary>
        /// Collects trigger points of the "ECG" trace within `trigInterval` and walks adjacent
        /// pairs from the end of the list toward index 0. Depending on `action`, it finds the pair
        /// containing `t`, counts accepted pairs, or picks the `cineNo`-th accepted pair.
        /// </summary>
        static bool AnalyzeCineLoop(Record record, ActionTypeEnum action, int cineNo, TimeStamp t, TimeInterval trigInterval, out int outInt, ref TimeInterval outInterval)
        {
            outInt = 0;

            var trace = record.GetTrace("ECG");

            var cycleTimes = new List<TimeStamp>(30);

            if (trace == null ||
                !trace.GetTrigPoints(cycleTimes, trigInterval, false) ||
                cycleTimes.Count < 2)
            {
                // For NoOfCine outInt stays 0 and true is returned when there is no ECG trace or
                // fewer than two trigger points.
                if (action == ActionTypeEnum.NoOfCine)
                {
                    return true;
                }
            }
            else
            {
                int currIndex = cycleTimes.Count - 1;
                int nextIndex = currIndex - 1;

                // 从最近的周期开始
                if (action == ActionTypeEnum.CineFromTime)
                {
                    while (currIndex != 0)
                    {
                        // Example with four points: the pairs tried are (3,2), (2,1) and (1,0).
                        // Only the first pair that contains `t` is judged; if `AcceptCineLoop`
                        // rejects it, false is returned without trying further pairs.
                        if (!new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]).Contains(t))
                        {
                            currIndex = nextIndex--;
                            continue;
                        }

                        if (!record.AcceptCineLoop(new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]), trace))
                        {
                            outInterval = default(TimeInterval);
                            return false;
                        }

                        outInterval = new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]);
                        return true;
                    }
                }
                else if (action == ActionTypeEnum.NoOfCine)
                {
                    // Counts the cycles that AcceptCineLoop accepts, the ones CineFromInt numbers.
                    for (; currIndex != 0; currIndex = nextIndex--)
                    {
                        if (record.AcceptCineLoop(new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]), trace))
                            outInt++;
                    }
                    return true;
                }
                else if (action == ActionTypeEnum.CineFromInt)
                {
                    // `cineNo` counts only accepted pairs. Example: if (3,2) is rejected, `cineNo`
                    // 0 gives (2,1), 1 gives (1,0), and 2 walks to index 0 and returns false.
                    while (currIndex != 0)
                    {
                        if (record.AcceptCineLoop(new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]), trace))
                        {
                            if (cineNo == 0)
                            {
                                break;
                            }
                            cineNo--;
                        }

                        currIndex = nextIndex--;
                    }

                    if (currIndex != 0) // 在Image上应该不会失败
                    {
                        outInterval = new TimeInterval(cycleTimes[currIndex], cycleTimes[nextIndex]);
                        return true;
                    }
                }
            }
            // Reached when nothing matched, and for `CineFromTime` or `CineFromInt` when there is
            // no usable ECG data. `outInterval` is left as the caller set it.
            return false;
        }

        /// <summary>
        /// Returns the accepted loop containing `t`, searching trigger points from the first time
        /// up to `PauseTime`, or an empty interval when there is none.
        /// </summary>
        internal TimeInterval GetCineLoop(TimeStamp t)
        {
            TimeInterval outInterval = TimeInterval.EmptyTimeInterval;
            TimeInterval trigInterval = new TimeInterval(TimeStamp.FirstTime, PauseTime());

            int loopN;

            AnalyzeCineLoop(this, ActionTypeEnum.CineFromTime, -1, t, trigInterval, out loopN, ref outInterval);

            return outInterval;
        }

        /// <summary>
        /// Returns the `cineNo`-th accepted loop, counting from the end of the trigger list, or an
        /// empty interval.
        /// </summary>
        private TimeInterval GetCineLoop(int cineNo)
        {
            TimeInterval outInterval = TimeInterval.EmptyTimeInterval;
            TimeInterval trigInterval = new TimeInterval(TimeStamp.FirstTime, PauseTime());

            int loopN;

            AnalyzeCineLoop(this, ActionTypeEnum.CineFromInt, cineNo, TimeStamp.ErrorTime, trigInterval, out loopN, ref outInterval);

            return outInterval;
        }

        /// <summary>
        /// The trigger search window is narrowed to `interval`. With no ECG trace, or fewer than
        /// two trigger points, the count is 0.
        /// </summary>
        private int NoOfCineLoops(TimeInterval interval)
        {
            TimeInterval trigInterval = new TimeInterval(TimeStamp.FirstTime, PauseTime());
            trigInterval = trigInterval.Intersect(interval);

            int noof = 0;
            TimeInterval outInterval = TimeInterval.EmptyTimeInterval;

            AnalyzeCineLoop(this, ActionTypeEnum.NoOfCine, -1, TimeStamp.ErrorTime, trigInterval, out noof, ref outInterval);

            return noof;
        }

        /// <summary>
        /// Adds each distinct render record to the broadcaster and goes on into that render record
        /// only when `InsertItem` reports true. It always returns true.
        /// </summary>
        internal override bool GetBroadCastor(DataModelBase.BroadCastor p)
        {
            foreach (var renderRecord in GetAllRenderRecords())
            {
                if (InsertItem(p, renderRecord))
                    renderRecord.GetBroadCastor(p);
            }
            return true;
        }

        internal override Update GetUpdate(RecordParams parameterName)
        {
            Update update;
            if (!_updateMap.TryGetValue(parameterName, out update))
            {
                update = new Update(UpdateIdEnum.ParamChanged, null);
            }

            return update;
        }

        /// <summary>
        /// `LastTime` stands for the current transaction time; a null transaction returns false
        /// without touching anything.
        /// </summary>
        protected override bool DoTransaction(Transaction transaction, TimeStamp time)
        {
            if (time.IsLast())
                time = TransactionTime;
            if (transaction == null)
            {
                return false;
            }

            return FinishTransaction(transaction, time);
        }

        /// <summary>
        /// For this record and each render record, moves `TransactionTime` forward to that model's
        /// `LastTime` plus 2e-6 when the result is valid, positive and later. Example: `LastTime`
        /// 5.0 with `TransactionTime` 4.0 gives 5.000002, while a `TransactionTime` of 6 is kept.
        /// </summary>
        protected void UpdateTransactionTime()
        {
            var list = new List<DataModelBase>();
            list.Add(this);

            foreach (var rr in GetAllRenderRecords())
            {
                list.Add(rr);
            }

            foreach (var dataModelBase in list)
            {
                TimeStamp t = dataModelBase.LastTime;
                if (!t.IsError())
                    t += 2e-6;
                if (!t.IsError() && t > 0 && dataModelBase.TransactionTime.Time < t.Time)
                {
                    dataModelBase.TransactionTime = t;
                }
            }
        }

        internal void FlushMemory()
        {
            OnSetParameter(RecordParams.FlushMemory, true, TimeStamp.LastTime);
        }

        /// <summary>
        /// Fills in the ends of the data, trace and frame intervals for saving. `FirstTime` and
        /// `LastTime` ends become the record's union bounds, and the trace and frame intervals are
        /// replaced only when the caller passed `TimeInterval.Error` for them.
        /// </summary>
        private void UpdateTimeIntervals(ref TimeInterval dataInterval, ref TimeInterval traceInterval, ref TimeInterval framesInterval)
        {
            var dt = dataInterval;
            TimeStamp first = dt.Start;
            TimeStamp last = dt.End;

            TimeInterval recordInterval = GetTimeInterval(TimeIntervalType.Union);

            if (first == TimeStamp.FirstTime)
                first = recordInterval.Start;
            if (last == TimeStamp.LastTime)
                last = recordInterval.End;

            TimeInterval dataI = new TimeInterval(first, last);
            TimeInterval traceI = new TimeInterval(first, last);
            TimeInterval framesI = new TimeInterval(first, last);

            // A data interval shorter than 0.01 is treated as a single moment. The trace interval
            // becomes the cine loop at its start, or else one unit wider on each side; for example
            // [7,7] with no loop gives [6,8].
            if (dt.Length() < 0.01)
            {
                var loop = GetCineLoop(dt.Start);

                if (!loop.IsEmpty())
                    traceI.Set(loop.Start, loop.End);
                else
                    // TraceInterval that is too small will cause issues, and
                    // the intervals overlap checking won't be as strict if executed
                    traceI.Set(first - 1, last + 1);
            }

            if (traceInterval != TimeInterval.Error)
                traceI = traceInterval;

            if (framesInterval != TimeInterval.Error)
                framesI = framesInterval;

            dataInterval = dataI;
            traceInterval = traceI;
            framesInterval = framesI;
        }

        /// <summary>
        /// Runs under the file I/O lock. `saveOptions` must be an `object[]` or an
        /// `ArgumentException` is thrown; entries 1 and 2, when they are TimeIntervals, set the
        /// trace and frame intervals, and entry 0 is not read here.
        /// </summary>
        public IAsyncWriter WriteToFile(String fileName, TimeInterval interval, string format, object saveOptions)
        {
            using (FileIOLock.CreateLock())
            {
                TimeInterval dataI = interval;
                TimeInterval traceI = TimeInterval.Error;
                TimeInterval framesI = TimeInterval.Error;

                object[] opt = saveOptions as object[];

                if (opt != null)
                {
                    if (opt.Length > 1 && opt[1] is TimeInterval)
                        traceI = (TimeInterval)opt[1];
                    if (opt.Length > 2 && opt[2] is TimeInterval)
                        framesI =(TimeInterval) opt[2];
                }
                else
                {
                    throw new ArgumentException("save option error format");
                }
                UpdateTimeIntervals(ref dataI, ref traceI, ref framesI);

                TimeInterval[] objToPass = new TimeInterval[] { dataI, traceI, framesI };
                // Clients get `BeginSave` with the data, trace and frame intervals in that order.
                // `EndSave` follows in a `finally`, even if `Write` throws.
                UpdateClients(UpdateIdEnum.BeginSave, objToPass);

                IReadWrite readwrite = ReadWriteManager.Get(format);
                IAsyncWriter writer = null;
                if (readwrite != null)
                {
                    try
                    {
                        writer = readwrite.Write(fileName, this, dataI, framesI, traceI);
                    }
                    finally { UpdateClients(UpdateIdEnum.EndSave, null); }
                }

                // Null when no reader/writer is registered for `format`.
                return writer;
                
            }


        }

        /// <summary>
        /// Same interval resolution as `WriteToFile`, but it writes into an in-memory store
        /// bracketed by `BeginSaveToData` and `EndSaveToData`, without taking the file I/O lock.
        /// </summary>
        public void WriteToData(TimeInterval dataInterval, TimeInterval traceInterval, TimeInterval framesInterval, string format, 
            out IStoreRecordData recordData)
        {
            UpdateTimeIntervals(ref dataInterval, ref traceInterval, ref framesInterval);
            var objToPass = new TimeInterval[] { dataInterval, traceInterval, framesInterval };
            UpdateClients(UpdateIdEnum.BeginSaveToData, objToPass);

            recordData = DoWriteToData(dataInterval, traceInterval, framesInterval, format);

            UpdateClients(UpdateIdEnum.EndSaveToData, null);
        }

        /// <summary>
        /// Null when no reader/writer exists for `format`; otherwise the store it produced, cast to
        /// `IStoreRecordData`.
        /// </summary>
        IStoreRecordData DoWriteToData(TimeInterval dataInterval, TimeInterval traceInterval, TimeInterval framesInterval, string format)
        {
            IReadWrite readwrite = ReadWriteManager.Get(format);
            if (readwrite != null)
            {
                readwrite.WriteToData(this, dataInterval, framesInterval, traceInterval, out IStoreRecord recordData2);
                return (IStoreRecordData)recordData2;
            }

            return null;
        }

        /// <summary>
        /// Writes an already-built store to disk. A null store, or an empty path or format, throws
        /// before the lock is taken.
        /// </summary>
        public static void WriteDataToFile(IStoreRecordData recordData, string filePath, string format)
        {
            if (recordData == null)
                throw new ArgumentNullException(nameof(recordData));
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (string.IsNullOrEmpty(format))
                throw new ArgumentNullException(nameof(format));

            using (FileIOLock.CreateLock())
            {
                IReadWrite readwrite = ReadWriteManager.Get(format);
                if (readwrite != null)
                {
                    try
                    {
                        // `FileMode.Create` replaces an existing file, and the stream gets a 64 KB
                        // buffer. Any failure is logged and rethrown, and nothing is written when
                        // the format has no reader/writer.
                        using (Stream filestream = new AlsarenFileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.None))
                        {
                            readwrite.Write((IStoreRecord)recordData, filestream);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError("Write failed, ex:{0}", e);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The version read from the file selects the matching reader; an unknown format or a
        /// failed read returns null.
        /// </summary>
        public static Record ReadFromFile(string filePath, string format, object clientId)
        {
            using (FileIOLock.CreateLock())
            {
                var version = ReadWriteManager.GetFileVersion(filePath, format);
                IReadWrite readwrite = ReadWriteManager.Get(format, version);
                if (readwrite != null)
                {
                    Record record;
                    if (readwrite.Read(filePath, clientId, out record))
                    {
                        return record;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// `recordData` must also implement `IStoreRecord`, because the cast below throws
        /// `InvalidCastException` otherwise. An unknown format returns null.
        /// </summary>
        public static Record ReadFromData(IStoreRecordData recordData, string format, bool only4Snapshot)
        {
            if (recordData == null)
                throw new ArgumentNullException(nameof(recordData));

            IReadWrite readwrite = ReadWriteManager.Get(format);
            if (readwrite != null)
            {
                IStoreRecord storeRecord = (IStoreRecord)recordData;
                readwrite.ReadFromData(storeRecord, out var record, only4Snapshot);
                return record;
            }

            return null;
        }

        /// <summary>
        /// Copies the interval through `CopyInterval` with `BeginSave` and `EndSave` around it. It
        /// throws `CallApiException` for a null record, a negative increment, a reversed interval,
        /// or when the copy fails.
        /// </summary>
        public static Record CopyRecord(Record record, TimeInterval interval, string options, double timeIncrement)
        {
            TimeStamp time = new TimeStamp(timeIncrement);
            if (record == null || time < 0 || interval.End < interval.Start)
            {
                throw new CallApiException("CopyRecord({0},{1},{2},{3})", record, interval, options, timeIncrement);
            }

            // A start value equal to 1e21 turns the interval into a single point at the source
            // record's `LastTime`.
            if (1e21 == (double)interval.Start)
            {
                TimeStamp t = record.LastTime;
                interval.Set(t, t);
            }

            // The copy is shallow when options contain "MoveData". options must not be null,
            // because Contains throws on null.
            bool shallow = options.Contains("MoveData");
            int mask = 0;

            record.UpdateClients(UpdateIdEnum.BeginSave, interval);
            var newRecord = record.CopyInterval(interval, shallow, mask);

            if (newRecord != null)
                newRecord.ParamRestoreComplete();

            record.UpdateClients(UpdateIdEnum.EndSave, interval);

            if (newRecord == null)
            {
                throw new CallApiException("CopyRecord({0},{1},{2},{3})", record, interval, options, timeIncrement);
            }

            return newRecord;
        }

        public ISharedMemory Allocator
        {
            get { return _sharedMemory; }
        }

        /// <summary>
        /// Initializes `ImagePP` again with the given probe family, type and native id, replacing
        /// the empty values from the constructor.
        /// </summary>
        public void SetProbeApp(string familyName, string typeInfo, string nativeId)
        {
            Logger.ForceWriteLine("Record.SetProbeApp({0},{1},{2})", familyName, typeInfo, nativeId);
            ImagePP.Initial(familyName, typeInfo, nativeId);
        }

        #region Trace

        /// <summary>
        /// Returns the first trace, in list order, whose type equals `name`, or null when none
        /// matches.
        /// </summary>
        public TraceRecord GetTrace(string name)
        {
            foreach (TraceRecord t in _traceRecords)
            {
                //waveform type: 111=MMode, 112=ECG, 113=PCG 114=Custom 116=APV
                if (t.Type() == name || (name == "ECG" && t.Type() == 112.ToString()))
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Indexes `_traceRecords` directly in its current order.
        /// </summary>
        public TraceRecord GetTrace(int traceNumber)
        {
            return _traceRecords[traceNumber];
        }
        #endregion

        #region Internal Implementation

        /// <summary>
        /// Needs a mode of kind Trace, or throws `InvalidOperationException`. The new trace goes
        /// into `_traceRecords` through `ListEx.Insert` before its component is added.
        /// </summary>
        internal TraceRecord addTrace(int channel, string name)
        {
            ModeRecord mr = Modes.FirstOrDefault(x => x.Kind() == ModeType.Trace);
            if (mr == null)
            {
                throw new InvalidOperationException("Can't find trace mode.");
            }

            var r = new TraceRecord(mr);
            ListEx.Insert(_traceRecords, r);
            r.AddTraceComponent(channel, name);

            return r;
        }

        /// <summary>
        /// Reads the transaction's entries in order as a small state machine. An "Add" value picks
        /// the current trace id, `TraceComponentType` adds a channel to the trace for that id
        /// (creating it when needed), and the trigger and packet entries configure the last trace
        /// touched.
        /// </summary>
        internal bool SetupTraces(Transaction transaction)
        {
            string trace_id = "None";
            TraceRecord traceGroup = null;

            if (transaction != null)
            {
                foreach (var tr in transaction.Entries)
                {
                    RecordParams name = tr.Name;

                    // `TraceComponents` entries are handled exactly like `TraceDefaultTrigger`.
                    if (name == RecordParams.TraceComponents)
                        name = RecordParams.TraceDefaultTrigger;

                    object value = tr.Value;
                    bool toreview = true;

                    if (VarParam.Is<string>(value) && (string)value == "Add")
                    {
                        // a.k.a SetTrace(channel,name)
                        if (name == RecordParams.TraceECG)
                            trace_id = "ECG";
                        else if (name == RecordParams.TraceCardia)
                            trace_id = "CardiacSounds";
                        else if (name == RecordParams.TracePulse)
                            trace_id = "PulseTrace";
                        else
                        {
                            Logger.WriteLineError("SetupTraces: RecordParams enumeration can't be converted to a string by VName.ToDesc, because it will get the value of RecordParams in Embedd. e.g. it will return 115 to do VName.ToDesc(RecordParams.CardiacSounds)");
                            trace_id = VName.ToDesc(name);
                        }
                    }
                    else if (name == RecordParams.TraceComponentType)
                    {
                        // The value must be an int channel. Nothing is added while no "Add" entry
                        // has set a trace id yet.
                        int channel = (int)value;

                        if (trace_id != "None")
                        {
                            traceGroup = GetTrace(trace_id);

                            if (traceGroup == null)
                            {
                                ModeRecord mr = Modes.FirstOrDefault(x => x.Kind() == ModeType.Trace);
                                if (mr == null)
                                {
                                    throw new InvalidOperationException("Can't find trace mode.");
                                }

                                traceGroup = new TraceRecord(mr);
                                ListEx.Insert(_traceRecords, traceGroup);
                                FlushUpdate(new Update(UpdateIdEnum.Initialize, traceGroup), BroadCastTypeEnum.NoBroadCast);
                            }
                            traceGroup.AddTraceComponent(channel, trace_id);
                        }
                    }
                    else if (name == RecordParams.TraceFrameTrigger)
                    {
                        // This entry and the two that follow need an earlier `TraceComponentType`
                        // entry in the same transaction to have set `traceGroup`.
                        traceGroup.SetTrigBit((int)value, "Frame");
                    }
                    else if (name == RecordParams.TraceDefaultTrigger)
                    {
                        traceGroup.SetTrigBit((int)value, "Default");
                    }
                    else if (name == RecordParams.TracePointsPerPacket)
                    {
                        traceGroup.SetNoOfBits((int)value);
                    }
                    else
                    {
                        toreview = false;
                    }

                    // Only entries handled here are marked done; any other entry is left for other
                    // handlers.
                    if (toreview)
                        tr.SetDone();
                }

                // True when the record has at least one trace afterwards, whether or not this
                // transaction added it. A null transaction returns false.
                return _traceRecords.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// MR: some mode record could have the same render record share
        /// MR: should provide a way inside RenderRecord to get all mode records, so that, to gather all mode records
        /// </summary>
        /// <returns>real render record list</returns>
        [Obsolete("Render record is supposed to be removed from data manager object hierarchy.")]
        internal IReadableList<RenderRecord> GetAllRenderRecords()
        {
            // A new list is built on every call: the render record of each mode, in mode order,
            // with shared render records listed once.
            var renderRecords = new NotificationList<RenderRecord>();
            foreach (var modeRecord in Modes)
            {
                if (!renderRecords.Contains(modeRecord.RenderRecord))
                {
                    renderRecords.Add(modeRecord.RenderRecord);
                }
            }
            return renderRecords;
        }
        #endregion

        #endregion
    }
}
