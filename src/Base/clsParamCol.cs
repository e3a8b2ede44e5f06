/*
 * Stores a record's parameters as time-stamped values grouped by category, and checks which
 * parameters each record kind accepts and with what type. ParameterCollection routes reads and
 * writes to a Category. For the default category it first asks its owning data model about change
 * times, deletions and built-in parameters, and it reports value changes back to that owner as
 * history updates. Category keeps a locked map from parameter name to BuiltInParameter, plus a
 * lazily built list of its values. Because the alias list is static, Input and Output fold into
 * Internal in every collection once AddDefaultCategory has run in any one of them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager.Base
{
    internal class ParameterCollection : IParameterCollection, IDisposable
    {
        // Temp storage
        static Category _dummyCategory = new Category();
        static BuiltInParameter _dummyParam = new BuiltInParameter(ParameterMeta.Dummy);
        // default is 0 in defaultCategory
        static List<ParamCategoryEnum> _defaultCategoryAliases = new List<ParamCategoryEnum>(2);
        /// <summary>
        /// Null when built with the parameterless constructor; SetParameter then stamps last-time
        /// writes at zero and raises no updates.
        /// </summary>
        DataModelBase _owner;
        /// <summary>
        /// Searched linearly by name in insertion order; GetCategory(int) exposes the same order by
        /// index.
        /// </summary>
        readonly List<Category> _categories = new List<Category>(16);

        internal ParameterCollection(DataModelBase dataModelBase) {
            if (dataModelBase == null) throw new ArgumentNullException("dataModelBase");
            _owner = dataModelBase;
        }

        /// <summary>
        /// Builds a collection with no owning model.
        /// </summary>
        internal ParameterCollection() {
        }

        /// <summary>
        /// Disposes and drops every category, which frees each stored parameter.
        /// </summary>
        public void Dispose() {
            DeleteAllParameters();
        }

        /// <summary>
        /// Returns true when a non-empty value was found. For change-time queries, value also
        /// serves as input: it carries the id of the parameter whose times are wanted. Reading
        /// through GetCategory creates an empty category if none exists yet.
        /// </summary>
        public bool GetParameter(ParamCategoryEnum category, RecordParams name, ref object value,
            TimeStamp time) {
            var cat = GetCategory(category);

            // Stays true when the owner answers a change-time query itself.
            var params_ok = true;
            // inside model default category is category 0 + _defaultCategoryAliases
            if (ReferenceEquals(cat, _dummyCategory))
            {
                params_ok = false;
            }
            else
            {
                // ParamChangeTimes fills an array with the time of every stored entry, while
                // ParamChangeTimesLast returns only the last one.
                if (name == RecordParams.ParamChangeTimes || name == RecordParams.ParamChangeTimesLast)
                {
                    var onlyLast = name == RecordParams.ParamChangeTimesLast;
                    var requested_param = (RecordParams)Convert.ToInt32(value);
                    //record didn't have change time
                    if (!(IsDefaultCategory(category) &&
                        _owner.GetParamChangeTimes(requested_param, ref value, onlyLast)))
                    {
                        // Falls back to the collection's own entries when the category is not the
                        // default one, or when the owner has no change times for the parameter.
                        BuiltInParameter paramHolder;
                        if (!cat.TryGetValue(requested_param, out paramHolder))
                        {
                            params_ok = false;
                        }
                        else
                        {
                            if (onlyLast)
                            {
                                // The last-change query returns the Time of the last stored entry.
                                value = paramHolder.Back().Time;
                            }
                            else
                            {
                                // The array is sized to the entry count; for example, a parameter
                                // with three stored entries yields three times, in At(0), At(1),
                                // At(2) order.
                                var timestamps = VarParam.AsArray(ref value, paramHolder.Size());
                                for (var i = 0; i < timestamps.Length; i++)
                                {
                                    timestamps[i] = paramHolder.At(i).Time.Time;
                                }
                            }
                            params_ok = true;
                        }
                    }
                }
                else
                {
                    BuiltInParameter paramHolder;
                    if (!cat.TryGetValue(name, out paramHolder))
                    {
                        params_ok = false;
                    }
                    else
                    {
                        // Takes the element held at the given time. An empty element counts as not
                        // found, but value has already been overwritten with it.
                        value = paramHolder.Get(time).Element;
                        if (VarParam.Is(value, VarParamType.Empty))
                        {
                            params_ok = false;
                        }
                    }
                }
            }
            return params_ok;
        }

        /// <summary>
        /// Creates the category and the parameter if either is missing, then drops that parameter's
        /// entries before time.
        /// </summary>
        public void RemoveBefore(ParamCategoryEnum categoryEnum, RecordParams key, TimeStamp time)
        {
            GetCategory(categoryEnum).MapOrNew(key).RemoveBefore(time);
        }

        /// <summary>
        /// Inserts value at time and returns Ok, or NoChange when the insert left the visible value
        /// unchanged; the two special commands below return their own statuses.
        /// </summary>
        internal ParameterAccessStatus SetParameter(ParamCategoryEnum category, RecordParams name,
            object value, TimeStamp time) {
            // A last-time stamp means "now": the owner's current time, or zero when there is no
            // owner or its current time is still the first time.
            if (time.IsLast())
            {
                TimeStamp timeSubmit = _owner != null ? _owner.CurrentTime : TimeStamp.Zero;
                if (_owner == null || timeSubmit.IsFirst())
                {
                    timeSubmit = TimeStamp.Zero;
                }
                time = timeSubmit;
            }
            var cat = GetCategory(category);
            var status = ParameterAccessStatus.Ok;
            BuiltInParameter paramHolder = null;

            //SPECIAL CASE
            if (name == RecordParams.SpecificParameterDelete)
            {
                // For the delete command, value carries the id of the parameter to delete rather
                // than a value to store.
                var pName = (RecordParams)Convert.ToInt32(value);
                //check if parameter from model; if so do not delete; model will report status.
                if (IsDefaultCategory(category))
                {
                    // check if parameter true model parameter
                    status = _owner.SpecificParameterDelete(pName);
                    // The owner handles its own parameters. NotFound means the owner does not know
                    // pName, so the collection's copy is removed instead, and Ok is returned even
                    // if nothing was there.
                    if (status != ParameterAccessStatus.NotFound) return status;
                }
                //remove parameter
                DeleteParameter(category, pName);
                return ParameterAccessStatus.Ok;
            }
            // value carries a parameter id; that parameter is marked not persistent, and is
            // created first if needed, so CopyFrom will skip it. Owner built-in parameters in the
            // default category are refused with Error.
            if (name == RecordParams.SpecificParameterPersistent)
            {
                var pName = (RecordParams)Convert.ToInt32(value);
                if (IsDefaultCategory(category) && _owner.BuiltInParams.ContainsKey(pName))
                {
                    return ParameterAccessStatus.Error;
                }
                //create set paramHolder attribute
                paramHolder = cat.MapOrNew(pName);
                paramHolder.Persistent = false;
                return ParameterAccessStatus.Ok;
            }
            // A regular write creates the parameter on first use. A null or IntPtr value clears
            // Persistent, and nothing here sets it back, so such a parameter stays excluded from
            // copies.
            paramHolder = cat.MapOrNew(name);
            //null values are not persistent
            if (value == null || VarParam.Is<IntPtr>(value)) paramHolder.Persistent = false;

            var viewChanged = false;
            // Smart removal is enabled for every parameter except PlaneLocation and
            // BulkVolumeLocation.
            var smartRemove = name != RecordParams.PlaneLocation && name != RecordParams.BulkVolumeLocation;
            // viewChanged reports whether the visible value changed. It drives both the history
            // update and the NoChange status.
            paramHolder.InsertValue(value, time, ValueInsertRuleEnum.RemoveEqual, true, ref viewChanged, smartRemove);

            // Transient changes, and those of a collection without an owner, raise no history
            // update. A cache entry at the time is added only once there are at least two entries
            // to step between.
            if (viewChanged && !(category == ParamCategoryEnum.Transient) && _owner != null)
            {
                if (paramHolder.Size() > 1)
                    _owner.AddToUpdateCache(time, new UpdateBits(UpdateIdEnum.History));
                _owner.AddUpdate(UpdateIdEnum.History, TimeStamp.ErrorTime);
            }
            // Both special commands have already returned, so status is still Ok here and becomes
            // NoChange exactly when viewChanged is false.
            if (status == ParameterAccessStatus.Ok && !viewChanged) status = ParameterAccessStatus.NoChange;
            return status;
        }

        /// <summary>
        /// Copies every entry of value, over the whole time axis, into the named parameter,
        /// creating category and parameter as needed. No history update is raised, and the status
        /// is always Ok.
        /// </summary>
        internal ParameterAccessStatus SetParameter(ParamCategoryEnum cat, RecordParams name, BuiltInParameter value)
        {
            var category = GetCategory(cat);
            var paramHolder = category.MapOrNew(name);
            paramHolder.CopyFrom(value, TimeInterval.WholeTimeAxis);
            return ParameterAccessStatus.Ok;
        }

        /// <summary>
        /// Calls Flush on every parameter of every category, iterating each category's cached value
        /// list.
        /// </summary>
        internal void FlushParameters() {
            foreach (var cat in _categories)
            foreach (var param in cat.GetAllParams())
                param.Flush();
        }

        /// <summary>
        /// Uses FindCategory rather than GetCategory, so deleting from an absent category creates
        /// nothing and returns false.
        /// </summary>
        bool DeleteParameter(ParamCategoryEnum cat, RecordParams name) {
            var c = FindCategory(cat);
            return c != null && c.MapRemove(name);
        }
        /// <summary>
        /// Copies only persistent categories, and within them only qualifying persistent
        /// parameters, for the interval; an empty interval does nothing.
        /// </summary>
        internal void CopyFrom(ParameterCollection from, TimeInterval interval)
        {
            if (interval.IsEmpty()) return;
            foreach (var cat in from._categories)
            {
                if (cat.Persistent)
                {
                    var category = GetCategory(cat.Name);
                    category.CopyFrom(cat, interval);
                }
            }
        }

        /// <summary>
        /// Fills the shared alias list once for all collections, then appends an Internal category.
        /// From then on, Input and Output resolve by name to the first Internal category in every
        /// collection.
        /// </summary>
        internal void AddDefaultCategory() {
            if (_defaultCategoryAliases.Count == 0) {
                _defaultCategoryAliases.Add(ParamCategoryEnum.Input);
                _defaultCategoryAliases.Add(ParamCategoryEnum.Output);
            }
            _categories.Add(new Category());
        }

        internal int TotalCategories() {
            return _categories.Count;
        }

        /// <summary>
        /// Index-based access: an index at or past the count yields the shared dummy category
        /// instead of an error.
        /// </summary>
        internal Category GetCategory(int index) {
            return index < _categories.Count ? _categories[index] : _dummyCategory;
        }

        /// <summary>
        /// Resolves aliases, then returns the first category with that name, appending a new one
        /// when none exists, so the result is never null.
        /// </summary>
        internal Category GetCategory(ParamCategoryEnum catName) {
            var myCategory = CheckCategory(catName);
            var c = _categories.Find(x => x.Name == myCategory);
            if (c == null) {
                c = new Category(myCategory);
                _categories.Add(c);
            }
            return c;
        }

        void DeleteAllParameters() {
            if (_categories.Count > 0) {
                foreach (var c in _categories)
                    c.Dispose();
                _categories.Clear();
            }
        }

        /// <summary>
        /// Lookup only: returns null when the category is absent, and never creates one.
        /// </summary>
        Category FindCategory(ParamCategoryEnum catName) {
            var category = CheckCategory(catName);
            return _categories.Find(x => x.Name == category);
        }

        /// <summary>
        /// Maps Input and Output to Internal once the aliases are registered; Internal and every
        /// other category pass through unchanged.
        /// </summary>
        static ParamCategoryEnum CheckCategory(ParamCategoryEnum category) {
            if (category == ParamCategoryEnum.Internal) return category;
            return _defaultCategoryAliases.Contains(category) ? ParamCategoryEnum.Internal : category;
        }

        /// <summary>
        /// True for Internal, and for Input and Output once the aliases exist; these are the
        /// categories for which the owner is consulted first.
        /// </summary>
        internal static bool IsDefaultCategory(ParamCategoryEnum category)
        {
            return CheckCategory(category) == ParamCategoryEnum.Internal;
        }
    }

    /// <summary>
    /// Holds one category's parameters by name behind a reader-writer lock; Persistent decides
    /// whether ParameterCollection.CopyFrom copies the category at all.
    /// </summary>
    class Category : IDisposable {
        readonly Dictionary<RecordParams, BuiltInParameter> _parameterMap;
        // parameter values are used to make record copies and are cached here
        // property is CLEARED whenever parameter map is modified
        List<BuiltInParameter> _valueCache = null;
        public ParamCategoryEnum Name { get; set; }

        readonly ReaderWriterLockSlim _mapLock = new ReaderWriterLockSlim();


        /// <summary>
        /// Defaults to Internal, the name the default category has after alias mapping, and starts
        /// out persistent.
        /// </summary>
        public Category(ParamCategoryEnum n = ParamCategoryEnum.Internal) {
            Persistent = true;
            Name = n;
            _parameterMap = new Dictionary<RecordParams, BuiltInParameter>();
        }

        public bool Persistent { get; internal set; }

        /// <summary>
        /// A persistent parameter is copied when its last entry's time is the error time, or when
        /// it holds a non-empty value at the interval's end. For example, a parameter that is empty
        /// at interval.End and has a normal last time is skipped.
        /// </summary>
        internal void CopyFrom(Category from, TimeInterval interval)
        {
            if (interval.IsEmpty()) return;
            foreach (var pair in from._parameterMap)
            {
                var param = pair.Value;
                if (param.Persistent)
                {
                    var key = pair.Key;
                    if (param.Back().Time.IsError() || !VarParam.Is(param.Get(interval.End).Element, VarParamType.Empty))
                    {
                        var paramHolder = MapOrNew(key);
                        paramHolder.CopyFrom(param, interval);
                    }
                }
            }
        }

        /// <summary>
        /// Frees every parameter and drops the cache without taking the map lock.
        /// </summary>
        public void Dispose() {
            //free resources
            foreach (var p in _parameterMap.Values)
                p.Free();
            _parameterMap.Clear();
            _valueCache = null;
        }

        public override string ToString()
        {
            return string.Format("{0}, params:{1}", Name, _parameterMap.Count);
        }

        /// <summary>
        /// The upgradeable read lock lets only one thread at a time check for the key and then
        /// insert it, so two callers asking for the same missing key get the same instance.
        /// </summary>
        public BuiltInParameter MapOrNew(RecordParams key) {
            _mapLock.EnterUpgradeableReadLock();
            try
            {
                BuiltInParameter param;
                if (!_parameterMap.TryGetValue(key, out param))
                {
                    // Not found.
                    param = new BuiltInParameter(new ParameterMeta(key, EmptyType.Type, true, true));
                    _mapLock.EnterWriteLock();
                    try
                    {
                        // Invalidate the values cache.
                        _valueCache = null;
                        _parameterMap[key] = param;
                    }
                    finally
                    {
                        _mapLock.ExitWriteLock();
                    }
                }
                return param;
            }
            finally
            {
                _mapLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns whether the key was present. If the parameter's element at the error time is an
        /// ILargeElement, RemoveBefore(TimeStamp.LastTime) is applied to it before the map entry is
        /// dropped.
        /// </summary>
        public bool MapRemove(RecordParams key) {
            _mapLock.EnterUpgradeableReadLock();
            try
            {
                BuiltInParameter param;
                if (_parameterMap.TryGetValue(key, out param) && param.Get(TimeStamp.ErrorTime).Element is ILargeElement)
                    param.RemoveBefore(TimeStamp.LastTime);

                // The write lock is taken even when the key is absent, so the value cache is
                // cleared on every call.
                _mapLock.EnterWriteLock();
                try
                {
                    // Invalidate the values cache.
                    _valueCache = null;
                    return _parameterMap.Remove(key);
                }
                finally
                {
                    _mapLock.ExitWriteLock();
                }
            }
            finally
            {
                _mapLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Plain lookup under the read lock that never creates a parameter.
        /// </summary>
        public bool TryGetValue(RecordParams paramName, out BuiltInParameter builtInParameter)
        {
            _mapLock.EnterReadLock();
            try
            {
                return _parameterMap.TryGetValue(paramName, out builtInParameter);
            }
            finally
            {
                _mapLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Builds the list on the first call after any map change and returns that same list until
        /// the next change. Callers therefore share one list and should treat it as read-only.
        /// </summary>
        public ICollection<BuiltInParameter> GetAllParams() {
            _mapLock.EnterReadLock();
            try
            {
                if (_valueCache == null)
                {
                    _valueCache = new List<BuiltInParameter>(_parameterMap.Values);
                }
                return _valueCache;
            }
            finally
            {
                _mapLock.ExitReadLock();
            }
        }
    }


    /// <summary>
    /// Pairs a parameter name with the value type it expects; the private constructor means
    /// instances come only from the factory methods.
    /// </summary>
    class CommandEntry
    {
         
        CommandEntry(RecordParams name, Type valueType)
        {
            Name = name;
            Type = valueType;
        }

        public static CommandEntry Make<T>(RecordParams name)
        {
            return new CommandEntry(name, typeof (T));
        }
        /// <summary>
        /// Records EmptyType.Type, which VerifyType treats as accepting any value without a
        /// conversion check.
        /// </summary>
        public static CommandEntry Make2(RecordParams name)
        {
            return new CommandEntry(name, EmptyType.Type);
        }
        public RecordParams Name { get; private set; }
        public Type Type { get; private set; }
    }

    /// <summary>
    /// For each record kind, holds the parameters it accepts and the type each one expects. The
    /// maps are built once in the static constructor from the tables below.
    /// </summary>
    internal class ParamTypes
    {
        public static Dictionary<RecordParams, Type> RenderCache { get; private set; }
        public static Dictionary<RecordParams, Type> Buffer { get; private set; }
        public static Dictionary<RecordParams, Type> FrameBuffer { get; private set; }
        public static Dictionary<RecordParams, Type> ModeRecord { get; private set; }
        public static Dictionary<RecordParams, Type> RenderRecord { get; private set; }
        public static Dictionary<RecordParams, Type> Record { get; private set; }
        public static Dictionary<RecordParams, Type> ProcessingCache { get; private set; }

        static CommandEntry[] RenderCacheSpecificParams =
        {
            CommandEntry.Make2(RecordParams.CreationTime),
            CommandEntry.Make<IVector3D>(RecordParams.CopyResolution),
            CommandEntry.Make<string>(RecordParams.ClipType),
            CommandEntry.Make<IVector3D>(RecordParams.ViewSize),
            CommandEntry.Make2(RecordParams.ClipParams),
            CommandEntry.Make<DVector3D[]>(RecordParams.ClipPoints),
            CommandEntry.Make2(RecordParams.ColorMapTable),
            CommandEntry.Make<TimeInterval>(RecordParams.EditTimeSpan),
            CommandEntry.Make<IVector3D>(RecordParams.ThreeDViewport),
            CommandEntry.Make<DVector3D>(RecordParams.VolViewPoint),
            CommandEntry.Make<DVector3D>(RecordParams.VolViewPlane),
            CommandEntry.Make<DVector3D>(RecordParams.VolViewUp),
            CommandEntry.Make<DVector3D>(RecordParams.VolPlanes),
            CommandEntry.Make<DVector3D>(RecordParams.VolViewPoints),
            CommandEntry.Make<IVector3D>(RecordParams.CompSize),
            CommandEntry.Make<bool>(RecordParams.IsSelection),
            CommandEntry.Make<IVector3D>(RecordParams.BulkVolumeSize),
            CommandEntry.Make<double>(RecordParams.UserLightStrength),
            CommandEntry.Make2(RecordParams.RenderModel),
            CommandEntry.Make2(RecordParams.TrueSpaceToBeamSpace),
            CommandEntry.Make2(RecordParams.Crop_TrueLevelToBeamLevel),
            CommandEntry.Make<IVector3D>(RecordParams.Grid_Out_Size),
            CommandEntry.Make<IVector3D>(RecordParams.Fit_GridOutSize),
            CommandEntry.Make2(RecordParams.Fit_TrueSpaceWindowFromMode),
            CommandEntry.Make2(RecordParams.ScanTransformOrigo),
            CommandEntry.Make2(RecordParams.ScanTransformXDir),
            CommandEntry.Make2(RecordParams.ScanTransformYDir),
            CommandEntry.Make2(RecordParams.ScanCoordMaxValues),
            CommandEntry.Make2(RecordParams.Fit_DopplerSpeedInterval),
        };

        static CommandEntry[] BufferSpecificParams =
        {
            CommandEntry.Make<bool>(RecordParams.Render3d),
            CommandEntry.Make2(RecordParams.SuperRes3DOffAxis),
            CommandEntry.Make2(RecordParams.LateralResolution),
            CommandEntry.Make2(RecordParams.ElevationalResolution),
            CommandEntry.Make<int>(RecordParams.FilterType),
        };

        static CommandEntry[] FrameBufferSpecificParams =
        {
            CommandEntry.Make<int>(RecordParams.FrameIndex),
            CommandEntry.Make<double>(RecordParams.FrameAngle),
            CommandEntry.Make<DVector3D[]>(RecordParams.TransducerCorners),
            CommandEntry.Make<int>(RecordParams.ImagingCentreIndex),
            CommandEntry.Make<int>(RecordParams.FilterType),
            CommandEntry.Make<int>(RecordParams.FrameSteeringAngle),
            CommandEntry.Make<int>(RecordParams.NumberOfFrames),
            CommandEntry.Make<int>(RecordParams.CurrentFrameNo),
            CommandEntry.Make<int>(RecordParams.FrameNoList)
        };

        static CommandEntry[] ModeRecordSpecificParams =
        {
            CommandEntry.Make<double>(RecordParams.TimeStampExtend),
            CommandEntry.Make2(RecordParams.CreationTime),
            CommandEntry.Make<double>(RecordParams.PreAcqStrainPercent),
            CommandEntry.Make<double>(RecordParams.PreAcqLeadTime),
            CommandEntry.Make<double>(RecordParams.PreAcqFrameAngle),
            CommandEntry.Make<double>(RecordParams.ImagingReferenceDepth),
            CommandEntry.Make<double>(RecordParams.PreAcqLineDensity),
            CommandEntry.Make<int>(RecordParams.PreAcqStrainMode),
            CommandEntry.Make<string>(RecordParams.ClipType),
            CommandEntry.Make<int>(RecordParams.ImagingCentreIndex),
            CommandEntry.Make2(RecordParams.ColorMapTable),
            CommandEntry.Make<double>(RecordParams.MBFactorRequest),
            CommandEntry.Make<string>(RecordParams.MBFilterModeRequest),
            CommandEntry.Make<TimeInterval>(RecordParams.EditTimeSpan),
            CommandEntry.Make<TimeInterval>(RecordParams.UsedVolumeSpan),
            CommandEntry.Make<double>(RecordParams.AngleSegmentOffset),
            CommandEntry.Make<int>(RecordParams.FrameIndex),
            CommandEntry.Make<double>(RecordParams.FrameAngle),
            CommandEntry.Make2(RecordParams.FrameCorners),
            CommandEntry.Make2(RecordParams.RenderModel),
            CommandEntry.Make2(RecordParams.Mode),
            CommandEntry.Make2(RecordParams.ModeTypeName),
            CommandEntry.Make2(RecordParams.Range),
            CommandEntry.Make2(RecordParams.AmbiguousPosition),
            CommandEntry.Make2(RecordParams.AcqSeq),
            CommandEntry.Make2(RecordParams.ProcessSeq)
        };

        static CommandEntry[] RenderRecordSpecificParams =
        {
            CommandEntry.Make2(RecordParams.ClipType),
            CommandEntry.Make2(RecordParams.CIPMethod),
            CommandEntry.Make2(RecordParams.CIPMethodQuality),
            CommandEntry.Make2(RecordParams.PreAcqLeadTime),
            CommandEntry.Make2(RecordParams.ImagingReferenceDepth),
            CommandEntry.Make2(RecordParams.LateralResolution),
            CommandEntry.Make2(RecordParams.ElevationalResolution)
        };

        static CommandEntry[] RecordSpecificParams =
        {
            CommandEntry.Make2(RecordParams.MediaUID),
            CommandEntry.Make<double>(RecordParams.ImagingFrameRate),
            CommandEntry.Make<string>(RecordParams.RepositoryUID),
            CommandEntry.Make<double>(RecordParams.PreAcqLeadTime),
            CommandEntry.Make<bool>(RecordParams.Render3d),
            CommandEntry.Make<TimeInterval>(RecordParams.SuperRes3DOffAxis),
            CommandEntry.Make<double>(RecordParams.ImagingReferenceDepth),
            CommandEntry.Make<bool>(RecordParams.TestFlag0),
            CommandEntry.Make<int>(RecordParams.PreAcqStrainMode),
            CommandEntry.Make<double>(RecordParams.TimestampRate),
            CommandEntry.Make<string>(RecordParams.ClipType),
            CommandEntry.Make<int>(RecordParams.ImagingCentreIndex),
            CommandEntry.Make<bool>(RecordParams.IsInterpolated),
            CommandEntry.Make<bool>(RecordParams.TestFlag2),
            CommandEntry.Make<TimeInterval[]>(RecordParams.MBCubeRegion),
            CommandEntry.Make2(RecordParams.FirstTime),
            CommandEntry.Make2(RecordParams.LastTime),
            CommandEntry.Make2(RecordParams.EndTime),
            CommandEntry.Make2(RecordParams.IsLiveRecord),
            CommandEntry.Make2(RecordParams.IsModified),
            CommandEntry.Make2(RecordParams.IsModeActivated),
            CommandEntry.Make2(RecordParams.Pauses),
            CommandEntry.Make2(RecordParams.DeviceType),
            CommandEntry.Make2(RecordParams.NoOfFrames),
            CommandEntry.Make<int>(RecordParams.NoOfCineLoops),
            CommandEntry.Make2(RecordParams.CineLoops)
        };

        static CommandEntry[] ProcessingCacheSpecificParams =
        {
            CommandEntry.Make2(RecordParams.CreationTime),
            CommandEntry.Make<double>(RecordParams.PreAcqFrameAngle),
            CommandEntry.Make<int>(RecordParams.AngleSegmentCount),
            CommandEntry.Make<int>(RecordParams.AngleSegmentIndex),
            CommandEntry.Make<double>(RecordParams.AngleSegmentFrameAngle),
            CommandEntry.Make<double>(RecordParams.AngleSegmentReferenceDepth),
            CommandEntry.Make2(RecordParams.ColorMapTable),
            CommandEntry.Make<string>(RecordParams.AngleSegmentClipType),
            CommandEntry.Make<string>(RecordParams.MBFilterModeRequest),
            CommandEntry.Make<double>(RecordParams.AngleSegmentOffset),
            CommandEntry.Make<IVector3D>(RecordParams.CopyResolution),
            CommandEntry.Make<int>(RecordParams.ImgScanConversionFinalWidth),
            CommandEntry.Make<int>(RecordParams.ImgScanConversionFinalHeight),
            CommandEntry.Make2(RecordParams.RenderModel),
            CommandEntry.Make2(RecordParams.StraightLineTool),
            CommandEntry.Make<int>(RecordParams.RawInput_SampleType),
        };

        /// <summary>
        /// Static field initializers run before this body, so every table is filled before it is
        /// mapped.
        /// </summary>
        static ParamTypes()
        {
            RenderCache = GenerateMap(RenderCacheSpecificParams);
            Buffer = GenerateMap(BufferSpecificParams);
            FrameBuffer = GenerateMap(FrameBufferSpecificParams);
            ModeRecord = GenerateMap(ModeRecordSpecificParams);
            RenderRecord = GenerateMap(RenderRecordSpecificParams);
            Record = GenerateMap(RecordSpecificParams);
            ProcessingCache = GenerateMap(ProcessingCacheSpecificParams);
        }

        /// <summary>
        /// A name that appears twice in a table keeps the type from its last entry.
        /// </summary>
        public static Dictionary<RecordParams, Type> GenerateMap(CommandEntry[] entries)
        {
            var dict = new Dictionary<RecordParams, Type>();
            foreach (var entry in entries)
            {
                dict[entry.Name] = entry.Type;
            }
            return dict;
        }

        /// <summary>
        /// Presence check only: returns the name itself when the kind accepts it, and
        /// RecordParams.NotFound otherwise.
        /// </summary>
        public static RecordParams VerifyType(Dictionary<RecordParams, Type> dict, RecordParams name)
        {
            if (!dict.ContainsKey(name))
            {
                return RecordParams.NotFound;
            }
            return name;
        }

        /// <summary>
        /// Returns NotFound for an unknown name. Returns BadType, after logging, when the value
        /// cannot convert to the expected type, and the name itself otherwise. The conversion works
        /// on the local parameter, so the caller's value is not replaced by the converted one.
        /// </summary>
        public static RecordParams VerifyType(Dictionary<RecordParams, Type> dict, RecordParams name, object value)
        {
            Type type;
            if (!dict.TryGetValue(name, out type))
            {
                return RecordParams.NotFound;
            }
            // Captured before the conversion attempt, so the log shows the type that was passed
            // in.
            var actualType = VarParam.VType(value);
            if (type != EmptyType.Type && !VarParam.TryConvert(ref value, type))
            {
                Logger.WriteLineError("Verify type failed. Name:{0}. value:{1}. Type:{2}, expect:{3}", name, value,
                    actualType, type);
                return RecordParams.BadType;
            }
            return name;
        }
    }
}
