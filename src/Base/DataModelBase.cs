/*
 * Keeps a model's parameters and turns parameter changes into callbacks. Built-in parameters are
 * either one value ("simple") or a time series, and other parameters live in a categorized
 * ParameterCollection. Reads and writes in the default category go first to the virtual
 * OnGetParameter/OnSetParameter and fall back to the collection when the name is not claimed. Each
 * successful write merges its Update bits into _overallUpdate. FlushUpdate later turns those bits
 * into TriggerCallbackEvent messages, can forward them to peer models, and then resets the bits.
 * When enabled, an update cache records time-stamped masks so callbacks for a past interval can be
 * rebuilt, and a keeper model can own that cache for others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using Alsaren.Collections;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Threads;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Base
{
    /// <summary>
    /// Subclasses must override GetTime, because the base version throws and CurrentTime,
    /// FirstTime, LastTime and GetTimeInterval all call it. Overriding GetUpdate, GetBroadCastor,
    /// IsTimeMaster and the OnGet/OnSet hooks changes how updates are classified, who receives
    /// broadcasts and which names are served directly.
    /// </summary>
    public abstract class DataModelBase : ObjectBase, IDisposable
    {
        /// <summary>
        /// Holds UpdateEntry time/mask pairs used to rebuild callbacks for a time interval.
        /// UpdateClients trims it from the front by time, and it is cleared by FlushParameters,
        /// OnDestroy and ClearUpdateCache.
        /// </summary>
        private UpdateCache _updateCache;
        /// <summary>
        /// When false, UpdateClients records nothing in the cache. AddToUpdateCache and
        /// MakeCallbackCache do not check this flag.
        /// </summary>
        private bool _useUpdateCache;
        /// <summary>
        /// When set, cache writes, cache removals, mask queries and interval callback lookups are
        /// all forwarded to this model. This model's own _updateCache is then left unused.
        /// </summary>
        private DataModelBase _updateCacheKeeper;
        /// <summary>
        /// Managed thread id of the thread currently inside UpdateClients, or 0 when none. The
        /// previous value is restored on exit, so nested callback rounds unwind correctly, and a
        /// non-zero value blocks disposal in PerformRelease.
        /// </summary>
        private int _givingCallbackThread;
        private ParameterCollection _collection;
        private static int _updates;
        private static bool _debugCallbacksFromInterval;
        /// <summary>
        /// Empty collection handed out by Parameters when _collection is null, so callers never
        /// have to null-check.
        /// </summary>
        private static readonly ParameterCollection Dummy;

        #region system parameters

        public const int Create = -1;
        internal const int NoObject = -2;
        #endregion

        /// <summary>
        /// Exposed through TransactionTime. Nothing in this class reads it.
        /// </summary>
        protected TimeStamp _transactionTime = TimeStamp.Dummy;

        /// <summary>
        /// Accumulates the bits of every successful default-category set and every AddUpdate call
        /// until FlushUpdate or ClearUpdate resets it.
        /// </summary>
        internal Update _overallUpdate = new Update(UpdateIdEnum.None, null);
        /// <summary>
        /// Time attached to the pending bits. AddUpdate sets it only for non-error times, and
        /// UpdateClients falls back to CurrentTime when it equals NoRecord.
        /// </summary>
        private TimeStamp _overallUpdateTime = TimeStamp.ErrorTime;
        /// <summary>
        /// Set to all bits (-1) by the constructor. SetTransaction broadcasts only when the pending
        /// masks pass a Contains check against it.
        /// </summary>
        internal UpdateBits _doBroadcastMask = new UpdateBits();
        /// <summary>
        /// Built once in the static constructor. An update mask must pass Contains against it to be
        /// cached, and only its bits are stored.
        /// </summary>
        private static UpdateBits _cacheMask;
        private bool _saveData = true;
        /// <summary>
        /// One entry per meta given to the constructor, looked up by RecordParams name. Simple
        /// entries hold a single Value, and the rest hold time-stamped elements.
        /// </summary>
        private NamedList<RecordParams, BuiltInParameter> _builtInParameters = new NamedList<RecordParams, BuiltInParameter>(null, 4);
        /// <summary>
        /// Turns on the verbose log line at the start of UpdateClients.
        /// </summary>
        internal static bool DebugClientCallback;
        /// <summary>
        /// Enables the error logs in AddUpdate (timing mismatch) and ClearUpdate (broadcaster
        /// lookup failure).
        /// </summary>
        internal static bool DebugUpdator;
        private static bool _debugRelease = false;
        /// <summary>
        /// Enables the error logs in GetTimeInterval(string[]).
        /// </summary>
        private static bool DebugApi;

        /// <summary>
        /// The cache mask is the complement of five lifecycle and selection ids. Setting those five
        /// bits and flipping every bit with ~ leaves all other update ids cacheable, so create,
        /// delete, selection and activation events are never replayed from the cache.
        /// </summary>
        static DataModelBase()
        {
            _updates = 0;
            Dummy = new ParameterCollection();
            DebugClientCallback = false;
            _debugRelease = false;
            UpdateBits uncached = new UpdateBits();
            uncached[UpdateIdEnum.Create] = true;
            uncached[UpdateIdEnum.Delete] = true;
            uncached[UpdateIdEnum.Selection] = true;
            uncached[UpdateIdEnum.Activate] = true;
            uncached[UpdateIdEnum.Deactivate] = true;
            _cacheMask = new UpdateBits(~uncached.Data);
        }

        /// <summary>
        /// Every meta becomes a BuiltInParameter. Series parameters also take their
        /// remove-all-on-flush flag from the meta, and Flush() later uses it in FlushParameters.
        /// The default category is added before use, and the update cache starts disabled with
        /// capacity 0.
        /// </summary>
        internal DataModelBase(ParameterMeta[] simpleMetas)
        {
            _updateCache = new UpdateCache(this, 0);
            _collection = new ParameterCollection(this);
            if (simpleMetas == null) throw new ArgumentNullException("simpleMetas");
            _doBroadcastMask = new UpdateBits(-1);
            foreach (ParameterMeta meta in simpleMetas)
            {
                BuiltInParameter p = new BuiltInParameter(meta);
                if (!meta.IsSimple)
                {
                    p.SetRemoveAllOnFlush(meta.RemoveAllOnFlush());
                }
                _builtInParameters.Add(p);
            }
            _collection.AddDefaultCategory();
            UseUpdateCache(false);
        }

        /// <summary>
        /// Passing null makes the model use its own cache again. RemoveParamsAfter also switches to
        /// the keeper's GetUpdate mapping while a keeper is set.
        /// </summary>
        protected void SetUpdateCacheKeeper(DataModelBase keeper)
        {
            _updateCacheKeeper = keeper;
        }

        /// <summary>
        /// DoDestroy checks _beeingFreed, so repeated Dispose calls run OnDestroy only once.
        /// </summary>
        public void Dispose()
        {
            DoDestroy();
        }

        /// <summary>
        /// A destroy during a callback round is only logged, and teardown goes ahead. Simple
        /// parameters are left as they are, and only series parameters are freed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (GivingCallback())
            {
                Logger.WriteLineError("Disposing when still working.");
            }
            if (_collection != null)
            {
                _collection.Dispose();
            }
            for (int i = 0; i < _builtInParameters.Count; ++i)
            {
                if (!_builtInParameters[i].IsSimple)
                {
                    _builtInParameters[i].Free();
                }
            }
            if (_updateCache != null)
            {
                _updateCache.Clear();
            }
        }

        /// <summary>
        /// Enumerates a ToArray snapshot, so a Dispose that removes the item from the same list
        /// cannot break the loop. Items that are not IDisposable are just dropped by the final
        /// Clear.
        /// </summary>
        internal static void DestroyList<T>(IList<T> list)
        {
            foreach (T item in list.ToArray())
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            list.Clear();
        }

        /// <summary>
        /// Uses reference equality, so a model that overrides Equals cannot be mistaken for another
        /// one. Returns false and adds nothing when the instance is already present, which keeps a
        /// broadcast from reaching the same peer twice.
        /// </summary>
        internal static bool InsertItem(BroadCastor broadCastor, DataModelBase dataModelBase)
        {
            if (broadCastor == null) throw new ArgumentNullException("broadCastor");
            if (dataModelBase == null) throw new ArgumentNullException("dataModelBase");
            if (broadCastor.Exists(x => ReferenceEquals(x, dataModelBase)))
            {
                return false;
            }
            broadCastor.Add(dataModelBase);
            return true;
        }

        /// <summary>
        /// Reads a simple built-in parameter straight from storage, skipping OnGetParameter
        /// overrides and the collection. The stored value is returned only when its VarParam type
        /// equals the default's type. For example, a stored int 5 with default 0 gives 5, but with
        /// default 0.0 the types differ and 0.0 is returned. The default cannot be null because its
        /// type drives the comparison.
        /// </summary>
        public T GetDirectValue<T>(RecordParams paramName, T defaultValue, bool warnOnEmpty = true)
        {
            if (defaultValue == null) throw new ArgumentNullException("defaultValue");

            object value = defaultValue;
            var p = _builtInParameters.TryGetItem(paramName);
            if (p != null &&
                p.IsSimple && p.Value != null &&
                VarParam.VType(p.Value) == VarParam.VType(defaultValue)
                )
            {
                value = p.Value;
                Logger.WriteLineInfoIf(DebugCondition.DebugGetParam, "{0}.GetSimpleValue({1}, {2}). returns={3}", GetType().Name, paramName, defaultValue, value);
            }
            else
            {
                if (warnOnEmpty)
                    Logger.WriteLineWarning("GetSimpleValue:{0} does not exist or type is not matched. value:{1}. Def:{2}", paramName, p != null ? p.Value : null, defaultValue);
            }

            return (T)value;
        }

        /// <summary>
        /// Converts the value to the meta's type unless that type is EmptyType, which accepts
        /// anything as is. No update is recorded, so no callbacks follow. Returns false for series
        /// parameters or failed conversions. Exceptions are logged and rethrown.
        /// </summary>
        internal bool SetDirectValue(RecordParams param, object value)
        {
            try
            {
                var p = _builtInParameters[param];
                Type type = p.Meta.Type;
                if (p.IsSimple && (type == EmptyType.Type || VarParam.TryConvert(ref value, type)))
                {
                    p.Value = value;
                    return true;
                }
                else
                {
                    Logger.WriteLineError("Invalid data format. Name:{0}, currentValue{1}{2}: newValue:{3}{4}",
                        param, type, p, VarParam.VType(value), value);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("{0}.SetSimpleValue({1}, {2}) failed.\r\n:{3}", GetType().Name, param, value, ex);
                throw;
            }
        }

        #region generic parameter access

        /// <summary>
        /// Series-only counterpart of the simple getter. It reads the element p.Get returns for
        /// time and keeps it only when its VarParam type matches the default. Missing names, simple
        /// parameters, empty series and type mismatches all give back the default.
        /// </summary>
        public T GetDirectValue<T>(RecordParams paramName, TimeStamp time, T defaultValue, bool warnOnEmpty = true)
        {
            if (defaultValue == null) throw new ArgumentNullException("defaultValue");

            var p = _builtInParameters.TryGetItem(paramName);
            TimeElement<object> element = null;
            object result = defaultValue;
            bool got = false;
            if (p != null && !p.IsSimple && p.Size() > 0)
            {
                element = p.Get(time);
                if (element != null &&
                     VarParam.VType(element.Element) == VarParam.VType(defaultValue))
                {
                    got = true;
                    result = element.Element;
                    Logger.WriteLineInfoIf(DebugCondition.DebugSetParam,
                        "{0}.GetDirectValue(name={1}, time={2}, def={3}). returns={4}",
                        GetType().Name, VName.ToDebug(paramName), time, defaultValue, result);
                }
            }

            // The mismatch warning is also gated by DebugSetParam, so warnOnEmpty alone does not
            // produce it.
            if (!got && warnOnEmpty)
                Logger.WriteLineWarningIf(DebugCondition.DebugSetParam, "GetDirectValue. param {0} not matched. value:{1}. Def:{2}", VName.ToDebug(paramName), element != null ? element.Element : null, defaultValue);
            return (T)result;
        }

        /// <summary>
        /// Inserts into a series under insertRule (RemoveEqual by default) without recording an
        /// update. Returns false when the name is unknown or simple. Exceptions are logged and
        /// rethrown.
        /// </summary>
        internal bool SetDirectValue(RecordParams paramName, TimeStamp time, object value, ValueInsertRuleEnum insertRule = ValueInsertRuleEnum.RemoveEqual)
        {
            try
            {
                BuiltInParameter p = _builtInParameters.TryGetItem(paramName);
                if (p != null && !p.IsSimple)
                {
                    return p.InsertValue(value, time, insertRule);
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("{0}.SetDirectValue({1}, {2}) failed.\r\n:{3}",
                                      GetType().Name, VName.ToDebug(paramName), value, ex);
                throw;
            }
        }
        #endregion

        public T GetParameter<T>(RecordParams paramName)
        {
            // Reads the latest value in the default category, giving default(T) when the lookup or
            // conversion fails.
            return GetParameter<T>(paramName, TimeStamp.LastTime);
        }

        /// <summary>
        /// Same as the single-argument form, but returns defaultValue instead of default(T) on
        /// failure.
        /// </summary>
        public T GetParameter<T>(RecordParams name, T defaultValue)
        {
            T value;
            bool got = TryGetParameter(name, out value, TimeStamp.LastTime);
            return got ? value : defaultValue;
        }

        public T GetParameter<T>(ParamCategoryEnum category, RecordParams paramName)
        {
            T value;
            bool got = TryGetParameter(paramName, out value, TimeStamp.LastTime, category);
            return got ? value : default(T);
        }
        public T GetParameter<T>(ParamCategoryEnum category, RecordParams paramName, T defaultValue)
        {
            T value;
            bool got = TryGetParameter(paramName, out value, TimeStamp.LastTime, category);
            return got ? value : defaultValue;
        }


        public T GetParameter<T>(RecordParams name, TimeStamp time, ParamCategoryEnum category = ParamCategoryEnum.Default)
        {
            T value;
            bool got = TryGetParameter(name, out value, time, category);

            return got ? value : default(T);
        }

        /// <summary>
        /// inputOrDefault does two jobs: it is the input passed to the lookup, such as the
        /// parameter id for a change-times query, and it is the fallback result. A registered
        /// ConverterManager&lt;T&gt;.Convert wins over a plain cast. Conversion errors are logged,
        /// and inputOrDefault is returned.
        /// </summary>
        public T GetParameter<T>(RecordParams name, T inputOrDefault, TimeStamp time, ParamCategoryEnum category = ParamCategoryEnum.Default)
        {
            try
            {
                object oValue;
                if (TryGetParameter(category, name, inputOrDefault, out oValue, time))
                {
                    if (ConverterManager<T>.Convert != null)
                    {
                        return ConverterManager<T>.Convert(oValue);
                    }
                    return (T)oValue;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("GetParameter {0} type:{1} Error error:{2}",
                                      VName.ToDesc(name),
                                      typeof(T),
                                      ex.Message);
            }
            return inputOrDefault;
        }

        public bool TryGetParameter<T>(ParamCategoryEnum category, RecordParams name, out T defaultValue)
        {
            return TryGetParameter(name, out defaultValue, TimeStamp.LastTime, category);
        }


        /// <summary>
        /// value is reset to default(T) first, so a failed cast or conversion leaves it at default
        /// while returning false. The error is logged, not thrown.
        /// </summary>
        public bool TryGetParameter<T>(RecordParams name, out T value, TimeStamp time, ParamCategoryEnum category = ParamCategoryEnum.Default)
        {
            value = default(T);
            object o = null;
            if (TryGetParameter(category, name, out o, time))
            {
                try
                {
                    if (ConverterManager<T>.Convert != null)
                    {
                        value = ConverterManager<T>.Convert(o);
                    }
                    else
                    {
                        value = (T)o;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Convert Error {0}  Convert Type {1}", ex.Message, typeof(T));
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the default category can succeed, because the interval lookup never falls back to
        /// the collection.
        /// </summary>
        public bool TryGetParameter<T>(
            RecordParams name, out IReadableList<TimeElement<T>> value, TimeInterval timeInterval, ParamCategoryEnum category = ParamCategoryEnum.Default)
        {
            if (TryGetParameter(category, name, out value, timeInterval))
            {
                return true;
            }
            return false;
        }

        public bool TryGetParameter<T>(RecordParams name, object inputValue, out T value, TimeStamp time, ParamCategoryEnum category = ParamCategoryEnum.Default)
        {
            value = default(T);
            object o;
            if (TryGetParameter(category, name, inputValue, out o, time))
            {
                try
                {
                    if (ConverterManager<T>.Convert != null)
                    {
                        value = ConverterManager<T>.Convert(o);
                    }
                    else
                    {
                        value = (T)o;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError("Convert Error {0}  Convert Type {1}", ex.Message, typeof(T));
                    return false;
                }
            }
            return false;
        }

        public bool TryGetParameter(RecordParams paramName, out object value)
        {
            return TryGetParameter(ParamCategoryEnum.Default, paramName, out value, TimeStamp.LastTime);
        }
        public bool TryGetParameter(RecordParams paramName, object input, out object value)
        {
            return TryGetParameter(ParamCategoryEnum.Default, paramName, input, out value, TimeStamp.LastTime);
        }

        /// <summary>
        /// A time that is an error time is read as LastTime. For the default category the virtual
        /// OnGetParameter goes first. Once it claims the name, its answer is final and the
        /// collection is not asked. If that answer is the Empty VarParam, the call returns false.
        /// Exceptions are logged and give false.
        /// </summary>
        protected bool TryGetParameter(ParamCategoryEnum category, RecordParams name, out object value, TimeStamp time)
        {
            value = null;

            if (time.IsError())
            {
                time = TimeStamp.LastTime;
            }

            string l = string.Empty;
            // The verbose prefix string is only formatted when the debug condition and log level
            // both allow it, which avoids the formatting cost on every read.
            if (DebugCondition.DebugGetParam && Logger.LogLevel >= LogLevelEnum.Verbose)
            {
                l = string.Format("{4}.GetParameter({0},{1},val ={2},t={3})", category, name, value,
                                    time, GetType().Name);
            }

            bool succeeded = false;

            bool specificDone = false;
            try
            {
                if (ParameterCollection.IsDefaultCategory(category) &&
                    OnGetParameter(name, out value, time))
                {
                    succeeded = !VarParam.Is(value, VarParamType.Empty);
                    specificDone = true;
                }

                if (!specificDone)
                {
                    succeeded = _collection != null && _collection.GetParameter(category, name, ref value, time);
                }

                Logger.WriteLineInfoIf(DebugCondition.DebugGetParam, "{0}. value = {1}", l, value);
            }
            catch (Exception ex)
            {
                string l1 = string.Format("{4}.GetParameter({0},{1},val ={2},t={3})", category, name, value,
                                              time, GetType().Name);
                Logger.WriteLineError("{0} failed. ex:\r\n{1}", l1, ex);
            }

            return succeeded;
        }

        /// <summary>
        /// Any category other than the default returns false with values null, since only
        /// OnGetParameterValues is consulted. An Empty result also counts as failure.
        /// </summary>
        protected bool TryGetParameter<T>(
            ParamCategoryEnum category, RecordParams name, out IReadableList<TimeElement<T>> values, TimeInterval timeInterval)
        {
            values = null;

            bool succeeded = false;

            try
            {
                if (ParameterCollection.IsDefaultCategory(category)
                    &&
                    OnGetParameterValues(name, out values, timeInterval))
                {
                    succeeded = !VarParam.Is(values, VarParamType.Empty);
                }
            }
            catch (Exception ex)
            {
                string l = string.Format("{4}.GetParameter({0},{1},val ={2},t={3})", category, name, values, timeInterval, GetType().Name);
                Logger.WriteLineError("{0} failed. ex:\r\n{1}", l, ex);
            }
            return succeeded;
        }

        /// <summary>
        /// Works like the plain core lookup, but the input goes to the collection by reference, and
        /// the collection may overwrite it with the result. value takes whatever _input ends as,
        /// even when the lookup fails, so callers have to check the return value.
        /// </summary>
        protected bool TryGetParameter(ParamCategoryEnum category, RecordParams name, object input, out object value, TimeStamp time)
        {
            if (time.IsError())
            {
                time = TimeStamp.LastTime;
            }
            value = null;
            string l = string.Empty;
            if (DebugCondition.DebugGetParam && Logger.LogLevel >= LogLevelEnum.Verbose)
            {
                l = string.Format("{4}.GetParameter({0},{1},val ={2},t={3})", category, name, input,
                                    time, GetType().Name);
            }

            bool succeeded = false;
            bool specificDone = false;
            try
            {
                if (ParameterCollection.IsDefaultCategory(category)
                    &&
                    OnGetParameter(name, input, out value, time))
                {
                    succeeded = !VarParam.Is(value, VarParamType.Empty);
                    specificDone = true;
                }

                if (!specificDone)
                {
                    object _input = input;
                    succeeded = _collection != null && _collection.GetParameter(category, name, ref _input, time);
                    value = _input;
                }

                Logger.WriteLineInfoIf(DebugCondition.DebugGetParam,
                                       "{0}. value = {1}", l, value);
            }
            catch (Exception ex)
            {
                string l1
                    = string.Format("{4}.GetParameter({0},{1},val ={2},t={3})", category, name, value,
                                      time, GetType().Name);

                Logger.WriteLineError("{0} failed. ex:\r\n{1}", l1, ex);
            }
            return succeeded;
        }

        public bool SetParameter<T>(RecordParams paramName, T value)
        {
            // ErrorTime is passed as the time. InnerSetParameter then attaches no time to the
            // recorded update unless it runs inside a transaction.
            return SetParameter(ParamCategoryEnum.Default, paramName, value, TimeStamp.ErrorTime);
        }

        public bool SetParameter(RecordParams name, object value, TimeStamp time)
        {
            return SetParameter(ParamCategoryEnum.Default, name, value, time);
        }

        public bool SetParameter(ParamCategoryEnum category, RecordParams name, object value)
        {
            return SetParameter(category, name, value, TimeStamp.ErrorTime);
        }
        public bool SetParameter(ParamCategoryEnum category, RecordParams name, object value, TimeStamp time)
        {
            // NoChange counts as success here, so setting a value equal to the current one returns
            // true but raises no callback.
            return Succeeded(InnerSetParameter(category, name, value, time));
        }


        #region debug code
        /// <summary>
        /// Debug output for a series: every element whose VarParam type matches T's is written in
        /// one forced log line. For array types only the time and array length are written, and the
        /// value parentheses stay empty.
        /// </summary>
        public void Dump<T>(RecordParams paramName)
        {
            BuiltInParameter p = _builtInParameters.TryGetItem(paramName);
            if (p != null && !p.IsSimple && p.Size() > 0)
            {
                Type destType = typeof(T);
                var results = p.Get<T>(new TimeInterval(TimeStamp.FirstTime, TimeStamp.LastTime));

                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("[avery] Dumping param:{0},ValCount:{1}******Val:", paramName, results.Count));

                foreach (var current in results)
                {
                    if (current != null &&
                        VarParam.VType(current.Element) == VarParam.VType(destType))
                    {
                        if (destType.IsArray)
                        {
                            StringBuilder s = new StringBuilder();
                            object o = current.Element;
                            Array array = (Array)o;
                            s.Append(string.Format("t:({0}),Count:({1})*****Value:(", current.Time, array.Length));

                            s.Append(")");
                            s.AppendLine();
                            sb.Append(s);
                        }
                        else
                        {
                            sb.Append(string.Format("t:({0})*****Value:({1})", current.Time, current.Element));
                        }

                    }

                }
                Logger.ForceWriteLine(sb.ToString());
            }
        }
        #endregion

        /// <summary>
        /// May be null after construction has failed. Parameters substitutes the empty Dummy
        /// instead.
        /// </summary>
        public IParameterCollection Collection { get { return _collection; } }

        protected internal INamedList<RecordParams, BuiltInParameter> BuiltInParams
        {
            get { return _builtInParameters; }
        }

        internal ParameterCollection Parameters
        {
            get
            {
                if (_collection == null)
                {
                    return Dummy;
                }
                return _collection;
            }
        }

        /// <summary>
        /// ErrorTime is turned into LastTime by the core lookup, so this reads the latest value of
        /// the category.
        /// </summary>
        public bool TryGetStaticParameter(ParamCategoryEnum category, RecordParams name, out object value)
        {
            value = null;
            return TryGetParameter(category, name, out value, TimeStamp.ErrorTime);
        }

        /// <summary>
        /// The delete is expressed as a set of the special name SpecificParameterDelete with the
        /// target name as value. It bypasses InnerSetParameter, so no update or callback is
        /// recorded, and a failure is only logged.
        /// </summary>
        public void RemoveParameter(ParamCategoryEnum category, RecordParams name)
        {
            if (! Succeeded(_collection.SetParameter(category, RecordParams.SpecificParameterDelete, name, TimeStamp.ErrorTime)))
            {
                Logger.WriteLineWarning("DataModelBase.RemoveParameter Failed. {0}-{1}", category, name);
            }
        }

        /// <summary>
        /// Reads the LastTime parameter as a double, which is 0 when it is absent, and removes the
        /// named parameter's entries earlier than that time from the category.
        /// </summary>
        public void RemoveTimeoutParameter(ParamCategoryEnum category, RecordParams name)
        {
            double lastTime = GetParameter<double>(RecordParams.LastTime);
            _collection.RemoveBefore(category, name, new TimeStamp(lastTime));
        }



        /// <summary>
        /// The two change-time names are refused with Error before any lookup. The Update is worked
        /// out before the write, because only default-category names map to update ids, and other
        /// categories use None. Only Ok, not NoChange, records the update, so unchanged writes
        /// raise nothing. Outside a transaction the update carries ErrorTime and leaves
        /// _overallUpdateTime alone. Inside one, the transaction time is recorded.
        /// </summary>
        protected internal ParameterAccessStatus InnerSetParameter(
            ParamCategoryEnum category, RecordParams name, object value, TimeStamp time, bool inDoTransaction = false
        )
        {
            try
            {
                Logger.WriteLineInfoIf(DebugCondition.DebugSetParam, "{5}.SetParameter({0},{1},{2},{3}),trans={4}",
                                                         category, name, value, time, inDoTransaction, GetType().Name);

                if (name == RecordParams.SetParamChangeTimes)
                {
                    return ParameterAccessStatus.Error;
                }
                if (name == RecordParams.SetParamChangeTimesLast)
                {
                    return ParameterAccessStatus.Error;
                }

                bool isDefaultCategory = ParameterCollection.IsDefaultCategory(category);

                Update update
                    = isDefaultCategory
                          ? GetUpdate(name)
                          : new Update(UpdateIdEnum.None, null);

                ParameterAccessStatus status = ParameterAccessStatus.NotFound;
                if (isDefaultCategory)
                    status = OnSetParameter(name, value, time);

                // NotFound from the built-in handler means the name is not built in, so the
                // collection gets the write. For non-default categories status starts as NotFound
                // and always ends up here.
                if (status == ParameterAccessStatus.NotFound)
                    status = _collection.SetParameter(category, name, value, time);

                if (isDefaultCategory
                    &&
                    status == ParameterAccessStatus.Ok)
                {
                    AddUpdate(update, inDoTransaction ? time : TimeStamp.ErrorTime);
                }
                return status;
            }
            catch (Exception ex)
            {
                // Logged only under DebugSetException, but always rethrown. OnSetParameter's
                // ArgumentException for a bad type reaches the caller this way.
                Logger.WriteLineErrorIf(DebugCondition.DebugSetException, "SetParameter({0}:{1}:{2}) failed. ex:\r\n{3}",
                                                          category, name, value, ex);
                throw;
            }
        }

        /// <summary>
        /// Order: the collection is flushed, the update cache is emptied, each series flushes by
        /// its own remove-all rule, and last the SpecificFlush hook runs. Simple values are not
        /// touched.
        /// </summary>
        internal void FlushParameters()
        {
            _collection.FlushParameters();
            _updateCache.Clear();
            for (int i = 0; i < _builtInParameters.Count; ++i)
            {
                if (!_builtInParameters[i].IsSimple)
                {
                    _builtInParameters[i].Flush();
                }
            }
            SpecificFlush();
        }

        /// <summary>
        /// Parameters are paired by index, so both models are assumed to hold the same metas in the
        /// same order. When the counts differ, only the update cache is copied. Series are freed
        /// before copying the interval, so no old elements stay mixed in.
        /// </summary>
        public void CopyParameters(DataModelBase from, TimeInterval interval)
        {
            if (from._builtInParameters.Count == _builtInParameters.Count)
            {
                for (int i = 0; i < _builtInParameters.Count; ++i)
                {
                    if (_builtInParameters[i].IsSimple)
                    {
                        _builtInParameters[i].Value = from._builtInParameters[i].Value;
                    }
                    else
                    {
                        _builtInParameters[i].Free();
                        _builtInParameters[i].CopyFrom(from._builtInParameters[i], interval);
                    }
                }
                _collection.CopyFrom(from._collection, interval);
            }
            _updateCache.CopyFrom(from._updateCache, interval);
        }

        /// <summary>
        /// Asks the source for ParamChangeTimes with fromName as an int input, which yields a
        /// double[] of change times. Each time is then read from the source and written to the
        /// target. For example, change times {1.0, 2.5} give two reads and two InnerSetParameter
        /// calls at those times, and each successful default-category write records an update.
        /// </summary>
        protected void CopyParameter(ParamCategoryEnum toCat, RecordParams toName,
                                     ParamCategoryEnum fromCat, RecordParams fromName)
        {
            object value = (int)fromName;
            if (TryGetParameter(fromCat, RecordParams.ParamChangeTimes, value, out value, TimeStamp.LastTime)
                &&
                VarParam.Is<double[]>(value))
            {
                double[] values = (double[])value;
                for (int i = 0; i < values.Length; ++i)
                {
                    object val = null;
                    TryGetParameter(fromCat, fromName, out val, new TimeStamp(values[i]));
                    InnerSetParameter(toCat, toName, val, new TimeStamp(values[i]));
                }
            }
        }

        #region public operations
        protected static bool Contains<T>(IList<T> a, T b)
        {
            return a.Contains(b);
        }
        #endregion

        /// <summary>
        /// The keeper's GetUpdate mapping decides which series match the mask. Only those series
        /// lose elements after changeTime. Cache entries are removed only when keepLast is false
        /// and this model owns its cache.
        /// </summary>
        internal void RemoveParamsAfter(TimeStamp changeTime, UpdateIdEnum mask, bool keepLast)
        {
            DataModelBase db = _updateCacheKeeper != null ? _updateCacheKeeper : this;
            for (int i = 0; i < _builtInParameters.Count; ++i)
            {
                if (!_builtInParameters[i].IsSimple)
                {
                    if ((db.GetUpdate(_builtInParameters[i].Meta.Name).Masks.Contains(mask)))
                    {
                        _builtInParameters[i].FlushAfter(changeTime, keepLast);
                    }
                }
            }
            if (!keepLast && _updateCacheKeeper == null)
                RemoveUpdateEntriesAfter(UpdateIdEnum.Parameter, changeTime);
        }

        /// <summary>
        /// Simple parameters report StaticTime as their only change. For a series with onlyLast, an
        /// empty series gives FirstTime, a last element with an error time gives StaticTime, and
        /// otherwise the last element's time is returned. Without onlyLast, an array sized to the
        /// series is filled with each element's time in order. Unknown names return false and leave
        /// value unchanged.
        /// </summary>
        internal virtual bool GetParamChangeTimes(RecordParams name, ref object value, bool onlyLast)
        {
            BuiltInParameter p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                if (p.IsSimple)
                {
                    if (onlyLast)
                        value = TimeStamp.StaticTime;
                    else
                    {
                        double[] dst = VarParam.AsArray(ref value, 1);
                        dst[0] = TimeStamp.StaticTime.Time;
                    }
                }
                else
                {
                    if (onlyLast)
                    {
                        if (p.Size() == 0)
                            value = TimeStamp.FirstTime;
                        else if (p.Back().Time.IsError())
                            value = TimeStamp.StaticTime;
                        else
                            value = p.Back().Time;
                    }
                    else
                    {
                        double[] dst = VarParam.AsArray(ref value, p.Size());
                        for (int i = 0; i < p.Size(); ++i)
                        {
                            dst[i] = p.At(i).Time.Time;
                        }
                    }
                }
                return true;
            }
            return false;

        }

        /// <summary>
        /// Clears a simple value to null or frees a whole series. No update is recorded.
        /// </summary>
        internal ParameterAccessStatus SpecificParameterDelete(RecordParams name)
        {
            BuiltInParameter p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                if (p.IsSimple)
                {
                    p.Value = null;
                }
                else
                {
                    p.Free();
                }
                return ParameterAccessStatus.Ok;
            }
            return ParameterAccessStatus.NotFound;
        }

        /// <summary>
        /// Callbacks are flushed only when the transaction asks for them and every entry finished.
        /// The broadcast goes out only when the pending masks pass Contains against
        /// _doBroadcastMask. When nothing is flushed, the recorded bits stay pending for a later
        /// FlushUpdate or ClearUpdate.
        /// </summary>
        public ParameterAccessStatus SetTransaction(Transaction transaction, TimeStamp time)
        {
            if (transaction == null)
            {
                return ParameterAccessStatus.Error;
            }
            bool succ = DoTransaction(transaction, time);
            bool send = transaction.SendCallbacks();

            bool needCall = send && succ;

            if (needCall)
            {
                BroadCastTypeEnum bc = BroadCastTypeEnum.BroadCast;
                if(! _overallUpdate.Masks.Contains(_doBroadcastMask))
                    bc = BroadCastTypeEnum.NoBroadCast;
                FlushUpdate(UpdateIdEnum.None, bc);
            }

            return succ ? ParameterAccessStatus.Ok : ParameterAccessStatus.Error;
        }


        /// <summary>
        /// Hook for subclasses that need extra steps around applying the entries. The base simply
        /// applies them.
        /// </summary>
        protected virtual bool DoTransaction(Transaction transaction, TimeStamp time)
        {
            return FinishTransaction(transaction, time);
        }


        /// <summary>
        /// Entries already marked done are skipped, so a repeated call only retries the ones that
        /// failed. Each pending set entry is first offered to SetParameterInAcqTransaction, then
        /// written with inDoTransaction true so the update carries the transaction time. One failed
        /// entry does not stop the others, but allDone becomes false. An exception wraps the entry
        /// in InvalidOperationException and abandons the remaining entries.
        /// </summary>
        protected bool FinishTransaction(Transaction transaction, TimeStamp time)
        {
            if (transaction == null) return false;
            bool allDone = true;
            foreach (Transaction.Entry entry in transaction.Entries)
            {
                try
                {
                    if (!entry.GetDone())
                    {
                        if (entry.IsSetParameter())
                        {
                            if (SetParameterInAcqTransaction(entry.Name, entry.Value))
                            {
                                entry.SetDone();
                            }

                            else if (Succeeded(InnerSetParameter(entry.Category, entry.Name, entry.Value, time, true)))
                                entry.SetDone();
                        }
                        else
                        {
                            Debugger.Break();
                        }
                        allDone = entry.GetDone() && allDone;
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Finish transaction on entry {0} failed.", entry), ex);
                }
            }
            return allDone;
        }

        /// <summary>
        /// Base returns false, so every entry goes through InnerSetParameter.
        /// </summary>
        protected virtual bool SetParameterInAcqTransaction(RecordParams name, object value)
        { return false; }

        /// <summary>
        /// Only Ok and NoChange count as success. Error, NotFound and WrongType do not.
        /// </summary>
        internal static bool Succeeded(ParameterAccessStatus s)
        {
            return s == ParameterAccessStatus.Ok || s == ParameterAccessStatus.NoChange;
        }

        /// <summary>
        /// The value is converted to the parameter's type unless that type is EmptyType, and a
        /// failed conversion throws ArgumentException. A simple parameter compares with
        /// VarParam.AreEqual. For example, int 3 set to 3 is NoChange, while 3 set to 4 is Ok. A
        /// series inserts under RemoveEqual, and the changed flag picks Ok or NoChange. Unknown
        /// names return NotFound so the collection is tried.
        /// </summary>
        protected internal virtual ParameterAccessStatus OnSetParameter(
            RecordParams name, object value, TimeStamp time)
        {
            bool changed = false;
            var p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                if (p.Type != EmptyType.Type && !VarParam.TryConvert(ref value, p.Type))
                {
                    throw new ArgumentException(
                        string.Format("Invalid type. ({0}:{1}:{2}). expect type:{3}", name, value, VarParam.VType(value), p.Type));
                }
                if (p.IsSimple)
                {
                    changed = !VarParam.AreEqual(p.Value, value);
                    if (changed)
                    {
                        // When the old and new values are byte arrays of the same length, the new
                        // bytes are copied into the existing buffer. The stored array instance
                        // stays the same, and no new buffer is rented.
                        byte[] currentBytes = p.Value as byte[];
                        byte[] newBytes = value as byte[];
                        if (currentBytes != null && newBytes != null && currentBytes.Length == newBytes.Length)
                        {
                            newBytes.CopyTo(currentBytes, 0);
                        }
                        else
                        {
                            p.Value = BuiltInParameter.RentIf(value);
                        }
                        return ParameterAccessStatus.Ok;
                    }
                }
                else
                {
                    // A LastTime write to a series is stamped with CurrentTime, and FirstTime
                    // becomes Zero. For example, writing with LastTime while CurrentTime is
                    // FirstTime stores the element at Zero.
                    if (time.IsLast())
                    {
                        TimeStamp current = CurrentTime;
                        if (current.IsFirst())
                        {
                            current = TimeStamp.Zero;
                        }
                        time = current;
                    }
                    p.InsertValue(value, time, ValueInsertRuleEnum.RemoveEqual, true, ref changed, true);
                }
                return changed ? ParameterAccessStatus.Ok : ParameterAccessStatus.NoChange;
            }
            return ParameterAccessStatus.NotFound;
        }

        /// <summary>
        /// Accepts a boxed int as well as a boxed UpdateIdEnum, so callers can pass raw numbers.
        /// </summary>
        private bool IsCallbackId(object value)
        {
            return value is int || value is UpdateIdEnum;
        }

        /// <summary>
        /// Input forms: null flushes everything with a broadcast, a bare id raises that id, and a
        /// two-element object[] {id, data} raises the id with data. For example, Raise(id, 7)
        /// arrives as {id, 7}. OnPreUpdate can veto with NoChange. Pending bits are flushed first
        /// when cbid is at or below None. Any other shape gives WrongType.
        /// </summary>
        private ParameterAccessStatus OnUpdate(object value)
        {
            if (value == null)
            {
                FlushUpdate(new Update(UpdateIdEnum.None, null), BroadCastTypeEnum.BroadCast);
                return ParameterAccessStatus.Ok;
            }

            UpdateIdEnum cbid;
            object data = null;
            if (IsCallbackId(value))
            {
                cbid = (UpdateIdEnum)Convert.ToInt32(value);
            }
            else if (VarParam.Is<object[]>(value))
            {
                object[] array = (object[])value;
                if (array.Length != 2 || !IsCallbackId(array[0]))
                {
                    return ParameterAccessStatus.WrongType;
                }
                cbid = (UpdateIdEnum)Convert.ToInt32(array[0]);
                data = array[1];
            }
            else
            {
                return ParameterAccessStatus.WrongType;
            }

            if (!OnPreUpdate(cbid, data))
            {
                return ParameterAccessStatus.NoChange;
            }

            Update update = new Update(UpdateIdEnum.ParameterChange, null);

            if (_overallUpdate.Masks.Data != 0 && cbid <= UpdateIdEnum.None)
            {
                FlushUpdate(update, update.BroadCastType);
            }

            if (update.Masks.Is(UpdateIdEnum.ParameterChange))
            {
                UpdateClients(cbid, data);
            }
            return ParameterAccessStatus.Ok;
        }

        /// <summary>
        /// Returning false suppresses the raised update, and OnUpdate reports NoChange.
        /// </summary>
        protected virtual bool OnPreUpdate(UpdateIdEnum updateName, object updateValue)
        {
            return true;
        }

        #region public operations
        /// <summary>
        /// Base reports 0 for every mode type.
        /// </summary>
        public virtual int Exists(ModeType myName)
        {
            return 0;
        }

        #endregion

        /// <summary>
        /// Built-in names take precedence, and a series is read at time, with an error time read as
        /// LastTime. The two change-time names expect input to hold the target parameter id as an
        /// integer. value starts as input, so GetParamChangeTimes can fill or replace it, and the
        /// Last variant sets onlyLast.
        /// </summary>
        internal virtual bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            var p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                if (p.IsSimple)
                {
                    value = p.Value;
                }
                else
                {
                    value = p.Get(time.IsError() ? TimeStamp.LastTime : time).Element;
                }
                return true;
            }
            if (name == RecordParams.ParamChangeTimes
                || name == RecordParams.ParamChangeTimesLast)
            {
                RecordParams paramName = (RecordParams)Convert.ToInt32(input);
                value = input;
                return GetParamChangeTimes(paramName, ref value, name == RecordParams.ParamChangeTimesLast);
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Same lookup without the change-time queries. Unknown names give false with value null,
        /// which lets the caller fall back to the collection.
        /// </summary>
        internal virtual bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            value = null;
            var p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                if (p.IsSimple)
                {
                    value = p.Value;
                }
                else
                {
                    value = p.Get(time.IsError() ? TimeStamp.LastTime : time).Element;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// values is never left null: unknown names return false with an empty VList. Built-in
        /// names return the elements p.Get&lt;T&gt; yields for the interval.
        /// </summary>
        internal virtual bool OnGetParameterValues<T>(RecordParams name, out IReadableList<TimeElement<T>> values, TimeInterval timeInterval)
        {
            values = new VList<TimeElement<T>>();
            BuiltInParameter p = _builtInParameters.TryGetItem(name);
            if (p != null)
            {
                values = p.Get<T>(timeInterval);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Base maps every parameter to ParameterChange. InnerSetParameter, RemoveParamsAfter and
        /// MakeCallbackCache all classify parameters through this method.
        /// </summary>
        internal virtual Update GetUpdate(RecordParams parameterName)
        {
            return new Update(UpdateIdEnum.ParameterChange, null);
        }

        /// <summary>
        /// Base leaves the list empty and reports success, so broadcasts reach no peers unless a
        /// subclass fills the list.
        /// </summary>
        internal virtual bool GetBroadCastor(BroadCastor p)
        {
            return true;
        }

        internal bool GivingCallback()
        {
            return _givingCallbackThread != 0;
        }

        /// <summary>
        /// Pairs a time (First) with the update bits recorded at that time (Second). ITimeMark
        /// exposes First as the entry's time. Two entries are equal when their times and raw bit
        /// data match.
        /// </summary>
        internal class UpdateEntry : ITimeMark
        {
            TimeStamp ITimeMark.Time { get { return First; } }

            public TimeStamp First { get; private set; }
            public UpdateBits Second { get; private set; }

            internal UpdateEntry(TimeStamp t, UpdateBits updateMask)
            {
                First = t;
                Second = updateMask;
            }

            internal UpdateEntry(TimeStamp t, UpdateIdEnum updateMask)
                : this(t, new UpdateBits(updateMask))
            {
            }

            protected bool Equals(UpdateEntry other)
            {
                return First.Equals(other.First) && Second.Data == other.Second.Data;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((UpdateEntry)obj);
            }

            /// <summary>
            /// Multiplies the time hash by 397 and XORs the bit data. unchecked lets the product
            /// wrap instead of throwing on overflow.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return (First.GetHashCode() * 397) ^ Second.Data;
                }
            }

            public override string ToString()
            {
                return string.Format("update entry. time:{0}, mask:<{1}>", First, Second);
            }

            /// <summary>
            /// Merges more bits into the entry, replacing the UpdateBits value rather than editing
            /// it in place.
            /// </summary>
            public void Or(UpdateBits other)
            {
                Second = new UpdateBits(Second.Data | other.Data);
            }
        }

        /// <summary>
        /// The delegate is copied to a local first, so a handler removed by another thread between
        /// the null check and the call cannot cause a null invocation. Handler exceptions propagate
        /// to the caller.
        /// </summary>
        private void DoTriggerCallback(DataManageMessage message)
        {
            EventHandler<DataManageMessage> copy = TriggerCallbackEvent;
            if (copy != null) copy.Invoke(this, message);
        }

        internal void AddUpdate(UpdateIdEnum mask, TimeStamp time)
        {
            AddUpdate(new Update(mask, null), time);
        }

        /// <summary>
        /// The bits are always merged. A time is stored only when it is not an error time, and the
        /// newest one wins. For example, pending time 1.0 followed by 2.0 stores 2.0 and, when the
        /// cache is in use and DebugUpdator is on, logs the mismatch.
        /// </summary>
        internal void AddUpdate(Update update, TimeStamp time)
        {
            _overallUpdate.Add(update);
            if (!time.IsError())
            {
                if (_overallUpdateTime != ObjectBase.NoRecord && _overallUpdateTime != time)
                {
                    if (_useUpdateCache)
                        Logger.WriteLineErrorIf(DebugUpdator, "Inconsistent timing when AddUpdate. old<{0}>. new<{1}>, overall Update: {2}",
                                                _overallUpdateTime, time, _overallUpdate);
                }
                _overallUpdateTime = time;
            }
        }

        #region Update operations

        /// <summary>
        /// Drops pending bits without raising callbacks. With BroadCast, each peer is cleared with
        /// NoBroadCast so the clearing does not bounce back. If the peer list cannot be obtained,
        /// only the local state has been reset.
        /// </summary>
        internal void ClearUpdate(BroadCastTypeEnum broadCastType)
        {
            _overallUpdate.Reset();
            _overallUpdateTime = TimeStamp.ErrorTime;
            if (broadCastType == BroadCastTypeEnum.BroadCast)
            {
                BroadCastor p = new BroadCastor(32);
                if (!GetBroadCastor(p))
                {
                    Logger.WriteLineErrorIf(DebugUpdator, "Failed to get BroadCastor");
                    return;
                }
                for (int i = 0; i < p.Count; ++i)
                {
                    DataModelBase dm = p.Get(i);
                    if (dm != null)
                    {
                        dm.ClearUpdate(BroadCastTypeEnum.NoBroadCast);
                    }
                }
            }
        }

        internal void FlushUpdate(UpdateIdEnum updateMask, BroadCastTypeEnum broadCastType, object value = null)
        {
            FlushUpdate(new Update(updateMask, null), broadCastType, value);
        }
        /// <summary>
        /// BroadCastMsg marks a call that came from a peer's broadcast. It is downgraded to
        /// NoBroadCast so the peer's flush never re-broadcasts, which prevents A-&gt;B-&gt;A loops.
        /// Steps: merge the update, run the Update() hook, raise callbacks for all pending bits,
        /// then pick the source. A Delete during destruction uses this model as the source. Peers
        /// get the BroadCastor list as the message value, and pending state resets last.
        /// </summary>
        internal void FlushUpdate(Update update, BroadCastTypeEnum broadCastType, object value = null)
        {
            if (broadCastType == BroadCastTypeEnum.BroadCastMsg)
            {
                broadCastType = BroadCastTypeEnum.NoBroadCast;
            }
            AddUpdate(update, TimeStamp.ErrorTime);
            Update();
            UpdateClients(UpdateIdEnum.None, value);

            ObjectBase source = _overallUpdate.GetSource();

            if ((_overallUpdate.Reason(UpdateIdEnum.Delete) && BeeingFreed()))
            {
                source = this;
            }

            Update newUpdate = new Update(_overallUpdate.Masks, source);
            if (broadCastType == BroadCastTypeEnum.BroadCast)
            {
                BroadCastor p = new BroadCastor(32);
                GetBroadCastor(p);
                for (int i = 0; i < p.Count; ++i)
                {
                    DataModelBase dm = p.Get(i);
                    if (dm != null)
                    {
                        dm.FlushUpdate(newUpdate, BroadCastTypeEnum.BroadCastMsg, p);
                    }
                }
            }
            _overallUpdate.Reset();
            _overallUpdateTime = TimeStamp.ErrorTime;
        }

        protected void ClearUpdateCache()
        {
            _updateCache.Clear();
        }

        /// <summary>
        /// Runs inside FlushUpdate after the incoming update is merged and before any callbacks, so
        /// subclasses can add bits that will still be reported.
        /// </summary>
        internal virtual void Update()
        {
        }

        /// <summary>
        /// Expands an update into callback ids in a fixed order: Create first, then ids 0 to 31
        /// except Create and Delete, then Delete last. Listeners therefore see creation before any
        /// change and deletion after them. With skipAddDelete both lifecycle ids are omitted. For
        /// example, pending Create plus ParameterChange gives [Create, ParameterChange].
        /// </summary>
        private static void ScanUpdateMask(Update update, IList<UpdateIdEnum> callbackIds, bool skipAddDelete = false)
        {
            if (update.Reason(UpdateIdEnum.Create))
            {
                if(!skipAddDelete)
                    callbackIds.Add(UpdateIdEnum.Create);
            }
            for (int i = 0; i < 32; ++i)
            {
                var idName = (UpdateIdEnum)i;

                Update commingReason = new Update(idName, null);
                if (update.Reason(idName)
                    &&
                    !commingReason.Reason(UpdateIdEnum.Delete)
                    &&
                    !commingReason.Reason(UpdateIdEnum.Create))
                {

                    callbackIds.Add(idName);
                }
            }
            if (update.Reason(UpdateIdEnum.Delete))
            {
                if(!skipAddDelete)
                    callbackIds.Add(UpdateIdEnum.Delete);
            }
        }

        /// <summary>
        /// With callbackId above None only that id is raised. Otherwise every pending bit is
        /// expanded by ScanUpdateMask. The message source is sourceObject if given, else the
        /// update's source, else this model. _givingCallbackThread marks the round so
        /// GivingCallback and PerformRelease can detect it.
        /// </summary>
        internal virtual void UpdateClients(UpdateIdEnum callbackId, object value = null,
            DataModelBase sourceObject = null)
        {
            Logger.WriteLineVerboseIf(DebugClientCallback, "Update clients. this:{0}, reason = {1}", GetType().Name, _overallUpdate);

            var currentOverallUpdate = _overallUpdate;

            if (_useUpdateCache
                && callbackId == UpdateIdEnum.None)
            {
                // Cache entries older than the time master's FirstTime are dropped under the
                // cache's SyncRoot before the new entry is added. The entry's time is the pending
                // update time, or CurrentTime when that equals NoRecord.
                if (currentOverallUpdate.Masks.Contains(_cacheMask))
                {
                    TimeStamp first = IsTimeMaster().FirstTime;
                    if (!first.IsError())
                    {
                        lock (_updateCache.SyncRoot)
                        {
                            while (_updateCache.Count > 0 && _updateCache[0].First < first)
                                _updateCache.RemoveFirst();
                        }
                    }
                    TimeStamp time = _overallUpdateTime;
                    if (time == ObjectBase.NoRecord)
                        time = CurrentTime;

                    AddToUpdateCache(time, _overallUpdate.Masks);

                }
            }

            int previousCallbackThread = _givingCallbackThread;
            _givingCallbackThread = Thread.CurrentThread.ManagedThreadId;
            List<UpdateIdEnum> cbids = new List<UpdateIdEnum>(12);

            ObjectBase useSource;
            if (sourceObject != null)
            {
                useSource = sourceObject;
            }
            else if (currentOverallUpdate.GetSource() != null)
            {
                useSource = currentOverallUpdate.GetSource();
            }
            else
                useSource = this;

            if (callbackId > UpdateIdEnum.None)
            {
                cbids.Add(callbackId);
            }
            else
            {
                ScanUpdateMask(currentOverallUpdate, cbids, false);
            }

            if (cbids.Count > 0 && cbids[0] == UpdateIdEnum.Create)
            {
                if (useSource == null)
                {
                    useSource = this;
                }
            }

            IWaitFor w = null;
            bool writtableLock = true;
            var locker = Locker;

            // When this thread holds the writer lock, it is popped once before the first handler
            // runs, so handlers are called without the write lock held. w stays null when there is
            // nothing to pop.
            bool pop = locker != null && locker.WriterTakenInThisThread();
            try
            {
                foreach (UpdateIdEnum currentCbid in cbids)
                {

                    DataManageMessage dm
                        = new DataManageMessage(useSource,
                                                currentCbid, value);

                    if (writtableLock)
                    {
                        writtableLock = false;
                        w = pop ? locker.PopWrite() : null;
                    }
                    DoTriggerCallback(dm);
                }
            }
            finally
            {
                // Also when a handler throws: the lock goes back and the marker is restored.
                if (locker != null && w != null)
                {
                    locker.PushWrite(w);
                }
                _givingCallbackThread = previousCallbackThread;
            }
        }

        /// <summary>
        /// Raises one message directly, without touching pending bits or the cache. Handler
        /// exceptions are logged as warnings and rethrown.
        /// </summary>
        public void DoTriggerCallback(UpdateIdEnum msg, ObjectBase src, object tag = null)
        {
            try
            {
                DoTriggerCallback(new DataManageMessage(src, msg, tag));
            }
            catch (Exception e)
            {
                Logger.WriteLineWarning("Callback failed. {0}, ex:{1}", msg, e);
                throw;
            }
        }
        /// <summary>
        /// Enabling sets the cache capacity to 50. Disabling only stops new recording, and existing
        /// entries and capacity stay as they are.
        /// </summary>
        protected internal void UseUpdateCache(bool use)
        {
            if (use)
            {
                _updateCache.Capacity = 50;
            }
            _useUpdateCache = use;
        }

        /// <summary>
        /// Rebuilds cache entries from stored data instead of live updates. Each series element
        /// from index 1 onward that falls inside interval adds an entry with that parameter's
        /// update mask, so the first stored element of a series adds none. Collection parameters
        /// add ParameterChange entries for every element from index 1, with no interval check.
        /// </summary>
        internal virtual void MakeCallbackCache(TimeInterval interval)
        {
            for (int i = 0; i < _builtInParameters.Count; ++i)
            {
                BuiltInParameter p = _builtInParameters[i];
                if (!p.IsSimple)
                {
                    Update u = GetUpdate(p.Meta.Name);
                    for (int j = 1; j < p.Size(); ++j)
                    {
                        TimeElement<object> te = p.At(j);
                        if (interval.Contains(te.Time))
                        {
                            AddToUpdateCache(te.Time, u.Masks);
                        }
                    }
                }
            }
            for (int i = 0; i < _collection.TotalCategories(); ++i)
            {
                foreach (var bip in _collection.GetCategory(i).GetAllParams())
                {
                    for (int j = 1; j < bip.Size(); ++j)
                    {
                        AddToUpdateCache(bip.At(j).Time, new UpdateBits(UpdateIdEnum.ParameterChange));
                    }
                }
            }
        }

        /// <summary>
        /// Masks failing the Contains check against _cacheMask are dropped. Otherwise only the
        /// cacheable bits are stored, in the keeper's cache when one is set.
        /// </summary>
        public void AddToUpdateCache(TimeStamp t, UpdateBits mask)
        {
            if (!mask.Contains(_cacheMask))
                return;
            if (_updateCacheKeeper != null)
            {
                _updateCacheKeeper.AddToUpdateCache(t, mask);
            }
            else
            {
                var e = new UpdateEntry(t, mask.BitAnd(_cacheMask));
                _updateCache.AddToCache(e);
            }
        }

        /// <summary>
        /// Forwards to the keeper when set, so removals hit the same cache the entries were written
        /// to.
        /// </summary>
        internal void RemoveUpdateEntriesAfter(UpdateIdEnum mask, TimeStamp changeTime)
        {
            if (_updateCacheKeeper != null)
            {
                _updateCacheKeeper.RemoveUpdateEntriesAfter(mask, changeTime);
            }
            else
                _updateCache.RemoveUpdateEntriesAfter(mask, changeTime);
        }

        /// <summary>
        /// Returns Count when nothing fits. It looks for the nearest entry at or before t whose
        /// mask contains the given mask, and falls back to searching forward.
        /// </summary>
        internal int FindUpdateEntry(UpdateCache updateCache, TimeStamp t, UpdateIdEnum mask)
        {
            // When Find yields an index whose entry lies after t, there is no earlier candidate,
            // so the search goes forward. Otherwise it walks backward. For example, with entries
            // at 1, 2, 3 holding masks A, B, A, t = 2.5, mask A and Find giving 1, index 1 fails
            // the mask and index 0 is returned.
            int i = updateCache.Find(t);
            if (i == updateCache.Count)
                return updateCache.Count;

            if (updateCache[i].First > t)
            {
                return FindUpdateEntryAfter(updateCache, t, mask);
            }
            else
            {
                while (i >= 0)
                {
                    if (updateCache[i].Second.Contains(mask))
                        return i;
                    --i;
                }
                return FindUpdateEntryAfter(updateCache, t, mask);
            }
        }

        /// <summary>
        /// Searches strictly after t: an entry at or before t is stepped over first, then the first
        /// later entry containing mask wins. Returns Count when none matches.
        /// </summary>
        internal static int FindUpdateEntryAfter(UpdateCache updateCache, TimeStamp t, UpdateIdEnum mask)
        {
            int i = updateCache.Find(t);
            if (i == updateCache.Count)
            {
                return updateCache.Count;
            }
            if (updateCache[i].First <= t)
            {
                ++i;
            }
            while (i < updateCache.Count)
            {
                if (updateCache[i].Second.Contains(mask))
                    return i;
                ++i;
            }

            return i;
        }

        /// <summary>
        /// Starts at curr inclusive, so callers pass the previous hit plus one to iterate over
        /// matches.
        /// </summary>
        internal static int FindNextUpdateEntry(UpdateCache updateCache, int curr, UpdateIdEnum mask)
        {
            int i = curr;
            while (i < updateCache.Count)
            {
                if (updateCache[i].Second.Contains(mask))
                    return i;
                ++i;
            }

            return i;
        }

        /// <summary>
        /// Scans from the newest entry backward. Stopping at index 0 keeps the index from going
        /// below zero. An empty cache or no match gives Count.
        /// </summary>
        internal static int FindLastUpdateEntry(UpdateCache updateCache, UpdateIdEnum mask)
        {
            if (updateCache.Count == 0)
            {
                return updateCache.Count;
            }
            int i = updateCache.Count - 1;
            while (true)
            {
                if (updateCache[i].Second.Contains(mask))
                {
                    return i;
                }
                if (i == 0)
                {
                    return updateCache.Count;
                }
                --i;
            }
        }

        /// <summary>
        /// Reversed bounds are swapped, so the order of the two times does not matter.
        /// </summary>
        public UpdateBits GetUpdateMask(TimeStamp firstTime, TimeStamp lastTime)
        {
            if (_updateCacheKeeper != null)
            {
                return _updateCacheKeeper.GetUpdateMask(firstTime, lastTime);
            }
            if (firstTime > lastTime)
                return _updateCache.GetUpdateMask(lastTime, firstTime);

            return _updateCache.GetUpdateMask(firstTime, lastTime);
        }

        
        /// <summary>
        /// Returns the cache that actually holds this model's entries, following the keeper when
        /// one is set.
        /// </summary>
        internal UpdateCache GetUpdateCache()
        {
            return _updateCacheKeeper != null ? _updateCacheKeeper.GetUpdateCache() : _updateCache;
        }


        /// <summary>
        /// Reversed bounds are swapped before the mask is read. Returns null, not an empty list,
        /// when no cached bits fall in the interval. Messages follow ScanUpdateMask order without
        /// Create and Delete, carry the given source and have a null value.
        /// </summary>
        internal List<DataManageMessage> GetCallbacksFromIntervalMessages(DataModelBase source, TimeInterval interval)
        {
            if (_updateCacheKeeper != null)
            {
                return _updateCacheKeeper.GetCallbacksFromIntervalMessages(source, interval);
            }
            if (interval.Start > interval.End)
            {
                TimeStamp swap = interval.Start;
                interval.Start = interval.End;
                interval.End = swap;
            }

            UpdateBits mask = GetUpdateMask(interval.Start, interval.End);


            if (mask.Data == 0)
                return null;

            List<DataManageMessage> messages = new List<DataManageMessage>();
            List<UpdateIdEnum> cbids = new List<UpdateIdEnum>();
            ScanUpdateMask(new Update(mask, null), cbids, true);
            for (int i = 0; i < cbids.Count; ++i)
            {
                DataManageMessage dm = new DataManageMessage(source, cbids[i], null);
                messages.Add(dm);

                if (_debugCallbacksFromInterval)
                {
                    Logger.WriteLineVerbose("TriggerCallback: type:{0}, Interval:{1}, message:{2}",
                                              GetType().Name, interval, dm.Description);
                }
            }

            return messages;
        }

        #endregion

        /// <summary>
        /// The base GetTime throws, so this works only on subclasses. An error current time is
        /// reported as Zero.
        /// </summary>
        internal TimeStamp CurrentTime
        {
            get
            {
                TimeStamp[] times = new TimeStamp[3];
                GetTime(ref times[0], ref times[1], ref times[2], GetTimeFlag.Current);
                if (times[2].IsError())
                    times[2] = TimeStamp.Zero;

                return times[2];
            }
        }

        /// <summary>
        /// Unlike CurrentTime, an error value from GetTime is passed through unchanged.
        /// </summary>
        protected internal TimeStamp FirstTime
        {
            get
            {
                TimeStamp[] times = new TimeStamp[3];
                GetTime(ref times[0], ref times[1], ref times[2], GetTimeFlag.First);
                return times[0];
            }
        }

        protected internal TimeStamp LastTime
        {
            get
            {
                TimeStamp[] times = new TimeStamp[3];
                GetTime(ref times[0], ref times[1], ref times[2], GetTimeFlag.Last);
                return times[1];
            }
        }

        /// <summary>
        /// iType selects whether the subclass combines its sources by union or by intersection.
        /// </summary>
        protected internal TimeInterval GetTimeInterval(TimeIntervalType iType = TimeIntervalType.Union)
        {
            TimeStamp[] times = new TimeStamp[3];
            GetTime(ref times[0], ref times[1], ref times[2], GetTimeFlag.FirstLast, iType);
            return new TimeInterval(times[0], times[1]);
        }

        protected internal virtual void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag,
            TimeIntervalType iType = TimeIntervalType.Union)
        {
            throw new InvalidOperationException();
        }

        internal TimeStamp TransactionTime { get { return _transactionTime; } set { _transactionTime = value; } }

        /// <summary>
        /// UpdateClients uses the returned model's FirstTime as the cutoff when trimming old cache
        /// entries.
        /// </summary>
        internal virtual DataModelBase IsTimeMaster()
        {
            return this;
        }

        /// <summary>
        /// True from the moment DoDestroy starts, including while OnDestroy is still running.
        /// </summary>
        internal bool InDestructor()
        {
            return _beeingFreed;
        }

        #region data threads

        public ReadWriteLock Locker
        {
            get { return OnGetLocker(); }
        }

        /// <summary>
        /// Uses the record's lock. When there is no record it logs and returns null, and
        /// UpdateClients copes with a null locker.
        /// </summary>
        protected virtual ReadWriteLock OnGetLocker()
        {
            Record r = GetRecord();
            if (r != null)
            {
                return r.GetLock();
            }
            Logger.WriteLineError("{0}.OnGetLocker return null", this);
            return null;
        }
        #endregion

        /// <summary>
        /// Runs last in FlushParameters, after the base parameters and cache are cleared.
        /// </summary>
        protected virtual void SpecificFlush()
        {
        }

        /// <summary>
        /// The flag is set before OnDestroy runs, so a Dispose triggered from inside OnDestroy does
        /// not start a second teardown.
        /// </summary>
        protected void DoDestroy()
        {
            if (!_beeingFreed)
            {
                _beeingFreed = true;
                OnDestroy();
            }
        }
        /// <summary>
        /// A null or empty string becomes an empty option list, which selects the model's whole
        /// time interval.
        /// </summary>
        public TimeInterval GetTimeInterval(string options)
        {
            string[] opts = new string[] { };
            if (!string.IsNullOrEmpty(options))
            {
                opts = new[] { options };
            }

            return GetTimeInterval(opts);
        }

        /// <summary>
        /// Failures are only logged under DebugApi and come back as TimeInterval.Error.
        /// </summary>
        public TimeInterval GetTimeInterval(string[] options)
        {
            try
            {
                TimeInterval ti;
                if (ActualGetTimeInterval(this, options, out ti))
                    return ti;
                Logger.WriteLineErrorIf(DebugApi, "Failed to GetTimeInterval: NoDataArrived.");
            }
            catch (Exception ex)
            {
                Logger.WriteLineErrorIf(DebugApi, "Failed to GetTimeInterval, error:{0}.", ex);
            }

            return TimeInterval.Error;
        }

        /// <summary>
        /// Succeeds only when both ends are valid and differ. For example, start = end = 3 returns
        /// false, so a zero-length interval counts as failure.
        /// </summary>
        public bool GetTimeInterval(string options, out double start, out double end)
        {
            var interval = GetTimeInterval(options);
            start = interval.Start;
            end = interval.End;
            if (start != TimeStamp.ErrorTime && end != TimeStamp.ErrorTime && start != end)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses whose interval to use by model kind, in order: Record, then RenderRecord, then
        /// ModeRecord, then DataCache. A TraceRecord is first mapped to its mode record. Options
        /// are matched as whole strings, except the Cycle prefix and the Cycles= count. Returns
        /// false with an empty interval when nothing matched.
        /// </summary>
        private static bool ActualGetTimeInterval(DataModelBase dataModel, string[] options, out TimeInterval interval)
        {
            double start = NoRecord;
            double end = NoRecord;


            ModeRecord modeRecord = dataModel as ModeRecord;
            RenderRecord renderRecord = dataModel as RenderRecord;
            TraceRecord traceRecord = dataModel as TraceRecord;
            DataCache dataCache = dataModel as DataCache;
            Record record = null;

            if (traceRecord != null)
                modeRecord = traceRecord.GetModeRecord();

            record = dataModel as Record;

            interval = TimeInterval.EmptyTimeInterval;

            bool isTrace = options.Contains(N.Trace) || options.Contains("Ecg");
            bool isBMode = options.Contains(N.B);
            bool isFrame     = options.Contains("Frame");
            bool isMMode = options.Contains("MMode");
            bool isDoppler = options.Contains(N.PWD) || options.Contains(N.CWD) || options.Contains("Doppler");
            bool isTimeMotion = options.Contains("TimeMotion");
            // Any mode option makes the request "bound": the whole-record fallback is then
            // skipped, so unmatched modes give an empty interval.
            bool isBinding = isTrace || isBMode || isMMode || isDoppler || isTimeMotion||isFrame;

            // Any option starting with Cycle forces intersection. When Union is also present,
            // union wins.
            bool isCycle = options.Any(x => x.StartsWith("Cycle", StringComparison.Ordinal));
            var intersection = options.Contains("Intersection") || isCycle;
            var union = options.Contains("Union");

            if (intersection && union)
            {
                intersection = false;
            }

            TimeIntervalType tt = intersection ? TimeIntervalType.Intersection : TimeIntervalType.Union;

            // Each render record with reference modes is matched on its mode kinds and on the
            // frame option, which needs at least two dimensions. The first match takes its
            // interval with tt, and later matches are combined with their Union intervals. For
            // example, [0,10] and [5,15] give [5,10] under intersection and [0,15] under union.
            // PwvTm kinds always match.
            if (record != null)
            {
                if (options.Length > 0)
                {
                    var freezeUnboundTrace = record.GetParameter<bool>(ParamCategoryEnum.Default, RecordParams.FreezeUnBoundTrace);

                    bool first = true;
                    foreach (var rc in record.GetAllRenderRecords())
                    {
                        var modes = rc.GetReferenceModes();
                        if (modes.Count == 0)
                            continue;

                        var dim = modes[0].Dimensions();

                        var kinds = modes
                            .Select(x => x.Kind())
                            .Distinct()
                            .ToList();

                        bool matched = (kinds.Contains(ModeType.TissueM) && (isMMode || isTimeMotion))
                                       || (kinds.Contains(ModeType.Tissue2D) && isBMode)
                                       || (kinds.Contains(ModeType.Doppler) && (isDoppler || isTimeMotion))
                                       || (dim >= 2 && isFrame)
                                       || (kinds.Contains(ModeType.Trace) && isTrace)
                                       || (kinds.Contains(ModeType.Tissue2D) && freezeUnboundTrace)
                                       || kinds.Contains(ModeType.PwvTm);
                        if (!matched) continue;

                        if (first)
                        {
                            interval = rc.GetTimeInterval(tt);
                            first = false;
                        }
                        else
                        {
                            if (intersection)
                                interval = interval.Intersect(rc.GetTimeInterval(TimeIntervalType.Union));
                            else
                                interval = interval.CoveringInterval(rc.GetTimeInterval(TimeIntervalType.Union));
                        }
                    }
                }
                // The whole record is used only when no mode option was given and nothing matched.
                if (!isBinding && interval.IsEmpty())
                {
                    interval = record.GetTimeInterval(tt);
                }
            }
            else if (renderRecord != null)
            {
                interval = renderRecord.GetTimeInterval(tt);
            }
            else if (modeRecord != null)
            {
                interval = modeRecord.GetTimeInterval(tt);
            }
            else if (dataCache != null)
            {
                interval = dataCache.GetTimeInterval(tt);
            }

            start = interval.Start;
            end = interval.End;

            double[] dTriggerPoints = null;
            if (!interval.IsEmpty())
            {
                // Cycle options read the trigger points at the interval start and keep the last N
                // cycles. For example, points {1,2,3,4} with Cycles=2 give start index 4-1-2 = 1,
                // so [2,4]. Cycles=10 is clamped to 3, giving [1,4]. Plain Cycle means one cycle.
                // Fewer than two points only logs a warning and keeps the interval.
                if (isCycle)
                {
                    object va = null;
                    if (!traceRecord.OnGetParameter(RecordParams.cyclePoint, out va, interval.Start))
                    {
                        Logger.WriteLineWarning("No trigger points");
                    }
                    else
                    {
                        dTriggerPoints = (double[])va;
                        if (dTriggerPoints.Length < 2)
                        {
                            Logger.WriteLineWarning("Invalid trigger points. option:{0}, size of trigger points:{1}",
                                                      options, dTriggerPoints.Length);
                            
                        }
                        else
                        {
                            string cyclesOption = options.FirstOrDefault(x => x.StartsWith("Cycles=", StringComparison.Ordinal));
                            int cycles = 1;

                            if (cyclesOption != null)
                            {
                                // Substring(7) skips the seven characters of the Cycles= prefix,
                                // so the rest must be an integer or Convert throws.
                                cycles = Convert.ToInt32(cyclesOption.Substring(7));
                            }
                            if (cycles >= dTriggerPoints.Length)
                                cycles = dTriggerPoints.Length - 1;

                            start = dTriggerPoints[dTriggerPoints.Length - 1 - cycles];
                            end = dTriggerPoints[dTriggerPoints.Length - 1];
                        }
                    }
                }
                // A negative start is moved to 0 unless it equals one of the NoRecord or NoMode
                // marker values, which are passed through unchanged.
                if (start < 0)
                {
                    if (start != NoRecord && start != NoMode)
                    {
                        start = 0;
                    }
                }

                interval = new TimeInterval(start, end);
                return true;
            }
            return false;
        }

        #region test
        /// <summary>
        /// Targets the Options category, not the default one.
        /// </summary>
        public void RemoveParameter(RecordParams paramName)
        {
            RemoveParameter(ParamCategoryEnum.Options, paramName);
        }

        public void SetTemporary(RecordParams paramName)
        {
            SetTemporary(ParamCategoryEnum.Options, paramName);
        }

        /// <summary>
        /// Expressed as a set of the special name SpecificParameterPersistent with the target name
        /// as value. A non-default category goes straight to the collection and records no update.
        /// </summary>
        public void SetTemporary(ParamCategoryEnum category, RecordParams paramName)
        {
            SetParameter(category, RecordParams.SpecificParameterPersistent, paramName);
        }

        /// <summary>
        /// The cached callbacks for [t1, t2] are gathered under a read lock. The result is true
        /// when any message's Description equals callbackName. A null result, meaning no cached
        /// bits, counts as not found.
        /// </summary>
        public bool HasCallbacksInInterval(UpdateIdEnum callbackName, double t1, double t2)
        {
            CallbackInfo c;
            c.callbackName = callbackName;
            c.found = false;
            using (WaitFor.Create(Locker, WaitKindEnum.Read))
            {
                List<DataManageMessage> messages = GetCallbacksFromIntervalMessages(this,
                    new TimeInterval { Start = new TimeStamp(t1), End = new TimeStamp(t2) });
                c.found = messages != null && messages.Exists(m => m.Description == c.callbackName);

            }

            return c.found;
        }

        /// <summary>
        /// A bare id takes OnUpdate's single-id path. The two-argument form packs {id, value} so
        /// the value reaches listeners.
        /// </summary>
        public void Raise(UpdateIdEnum message)
        {
            OnUpdate(message);
        }

        public void Raise(UpdateIdEnum message, object value)
        {
            OnUpdate(new object[] { message, value });
        }

        /// <summary>
        /// Reads the cache without taking Locker, unlike TriggerCallback.
        /// </summary>
        public List<DataManageMessage> CallbacksFromInterval(TimeStamp timeOld, TimeStamp timeNew)
        {
            TimeInterval i = new TimeInterval { Start = timeOld, End = timeNew };
            return GetCallbacksFromIntervalMessages(this, i);
        }

        /// <summary>
        /// Only builds the message list under a read lock. No event is raised, so callers dispatch
        /// the messages themselves.
        /// </summary>
        public List<DataManageMessage> TriggerCallback(TimeInterval interval)
        {
            using (WaitFor.Create(Locker, WaitKindEnum.Read))
            {
                return GetCallbacksFromIntervalMessages(this, interval);
            }
        }
        #endregion


        /// <summary>
        /// Raised once per callback id in UpdateClients, and by the public DoTriggerCallback.
        /// </summary>
        public event EventHandler<DataManageMessage> TriggerCallbackEvent;

        /// <summary>
        /// Frames are released only when their buffer auto-deletes and they are not already being
        /// freed. The frame is removed from the buffer first, and a frame missing from the buffer
        /// is logged and still released. Other DataModelBase objects go through ExecuteRelease.
        /// Other types are only dropped. The caller's reference is always set to null and true is
        /// returned.
        /// </summary>
        public static bool Release<T>(ref T objectBase)
            where T : ObjectBase
        {
            if (objectBase != null)
            {
                Frame frame = objectBase as Frame;
                if (frame != null)
                {
                    bool autoDelete = false;
                    if (frame.FrameBuffer != null)
                    {
                        autoDelete = frame.FrameBuffer.AutoDeleteFrames;
                    }

                    if (autoDelete)
                    {
                        if (!frame.BeeingFreed())
                        {
                            if (!frame.FrameBuffer.RemoveFrame(frame))
                            {
                                Logger.WriteLineError("Frame {0} is not in FrameBuffer {1}, release it anyway",
                                                        frame, frame.FrameBuffer);
                            }

                            Frame.Release(frame);
                        }
                    }

                }
                else
                {
                    Logger.WriteLineInfoIf(_debugRelease, "Before {0} Release.", objectBase);
                    DataModelBase dataModel = objectBase as DataModelBase;
                    if (dataModel != null)
                    {
                        dataModel.ExecuteRelease();
                    }
                }
                objectBase = null;
            }
            return true;
        }
        /// <summary>
        /// Release errors are logged, not thrown, so callers cannot observe a failed release.
        /// </summary>
        public void ExecuteRelease()
        {
            try
            {
                PerformRelease(this);
            }
            catch (Exception e)
            {
                Logger.WriteLineError("Failed to release {0}, error:{1}.", this, e);
            }
        }

        /// <summary>
        /// Releasing a live record is logged with its stack trace and may break into the debugger
        /// depending on a resource setting, but the release continues. Dispose happens only when
        /// AutoDelete is true and the model is neither being destroyed nor inside a callback round.
        /// A release requested from an event handler therefore leaves the model alive.
        /// </summary>
        private static void PerformRelease(DataModelBase dataModel)
        {
            Record record = dataModel.GetRecord();

            Record modelAsRecord = dataModel as Record;
            if (modelAsRecord != null
                && modelAsRecord.GetParameter(RecordParams.IsLive, false))
            {
                Logger.WriteLineError(
                    "DataManagerImpl.Release, release Record while still in scanning mode. CallStack:{0}.",
                    new StackTrace(true));
                if (ResourceManager.GetValue<bool>("DebugBreaks", "DMCriticalError", false))
                {
                    Debugger.Break();
                }
            }

            bool deleteObject = dataModel.AutoDelete();

            if (deleteObject)
            {
                if (!dataModel.InDestructor() && !dataModel.GivingCallback())
                {
                    dataModel.Dispose();
                }
            }
        }

        /// <summary>
        /// Peer list filled by GetBroadCastor and walked by FlushUpdate and ClearUpdate.
        /// FlushUpdate also passes it to each peer as the message value.
        /// </summary>
        public class BroadCastor : List<DataModelBase>
        {
            internal BroadCastor(int capicity = 32)
                : base(capicity)
            {
            }

            internal DataModelBase Get(int index)
            {
                return this[index];
            }

        }

        /// <summary>
        /// Holds the searched id and the result for HasCallbacksInInterval, whose lambda reads the
        /// id from it.
        /// </summary>
        struct CallbackInfo
        {
            public UpdateIdEnum callbackName;
            public bool found;
        }
    }
}
