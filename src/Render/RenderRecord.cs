/*
 * Holds the render-side parameters of one Record and links its render caches into processing. A
 * static table of built-in parameter metadata is handed to the base model, and the constructor
 * seeds defaults before SetRecord attaches the owning Record and copies its fast-scanner and 3D
 * settings. Parameter reads first try this object's own values. For a fixed list of names they
 * then try the record's ECG trace, and after that each mode of the owning record that points back
 * here. Time ranges are merged from those same modes. ConnectRenderCache reuses or creates caches,
 * and Release or OnDestroy tears them down before detaching from the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FileIO;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Modes.Trace;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Times;
using static Alsaren.DataManager.ParamCategoryEnum;
using static Alsaren.DataManager.Infrastructure.RecordParams;

namespace Alsaren.DataManager.Render
{
    public class RenderRecord : DataModelBase
    {
        /// <summary>
        /// Metadata for the built-in parameters, filled by the static constructor and passed to the
        /// base constructor of every instance.
        /// </summary>
        internal static ParameterMeta[] BuiltIns;
        /// <summary>
        /// Parameter names whose reads are tried on the owning record's "ECG" trace before the
        /// reference modes are asked.
        /// </summary>
        private static readonly List<RecordParams> _routeToTrace;
        /// <summary>
        /// Count of constructed minus destroyed instances, used only in the lifecycle log lines.
        /// </summary>
        private static volatile int _totalRenderRecords;
        /// <summary>
        /// Caches owned by this object: created by ConnectRenderCache, removed by RemoveRendering
        /// and destroyed in OnDestroy.
        /// </summary>
        private readonly List<RenderCache> _renderCaches = new List<RenderCache>();
        /// <summary>
        /// Owning record, null until SetRecord runs; GetTime, both OnGetParameter overloads and
        /// GetReferenceModes use it, so SetRecord has to run before them.
        /// </summary>
        private Record _record;

        public Boolean IsSlave
        {
            get
            {
                // Read from the static Property parameter; false when it has not been set.
                if (TryGetStaticParameter(Property, OtherPropertyIsSlave, out Object value))
                    return (Boolean)value;
                return false;
            }
        }

        public IntRect ViewPort { get; set; }

        internal RenderRecord(Boolean recallMode = false)
            : base(BuiltIns)
        {
            _totalRenderRecords++;
            // These two defaults are set in every mode. The enable flags below are skipped in
            // recall mode, which CopyInterval uses before CopyParameters supplies values from the
            // source.
            SetDirectValue( WindowLevel, 0.5d );
            SetDirectValue( IrregularMap, false );
            if (!recallMode)
            {
                SetDirectValue( EnableDFM, false );
                SetDirectValue( EnableVFlow, false );
                SetDirectValue( EnablePWD, false );
                SetDirectValue( EnableCWD, false );
            }
            Logger.WriteLineInfoIf( DebugCondition.DebugRenderRecordLifeCycle, "RenderRecord {0} created. total:{1}", this, _totalRenderRecords );
        }

        static RenderRecord()
        {
            _routeToTrace = new List<RecordParams>();
            // Each entry pairs a RecordParams name with its value type, and all are created with
            // the same two true flags.
            BuiltIns = new[]
            {
                ParameterMeta.Create<Byte[]>( RegionBuffer, true, true ),
                ParameterMeta.Create<Double>( WindowLevel, true, true ),
                ParameterMeta.Create<Byte[]>( EdgeBuffer, true, true ),
                ParameterMeta.Create<Double>( EdgeEnhance, true, true ),
                ParameterMeta.Create<Byte[]>( ColorMapBuffer, true, true ),
                ParameterMeta.Create<String>( ColorMapFileName, true, true ),
                ParameterMeta.Create<String>( ColorPaletteType, true, true ),
                ParameterMeta.Create<Double>( Smoothing, true, true ),
                ParameterMeta.Create<String>( DynamicRange, true, true ),
                ParameterMeta.Create<String>( ResultAnatomyConstruct, true, true ),
                ParameterMeta.Create<String>( ResultXmlFileName, true, true ),
                ParameterMeta.Create<Double>( RenderGainOffset, true, true ),
                ParameterMeta.Create<String>( RenderGainSentence, true, true ),
                ParameterMeta.Create<Double>( BiopsyLineThickness, true, true ),
                ParameterMeta.Create<Byte[]>( BiopsyLineBuffer, true, true ),
                ParameterMeta.Create<String>( ReferenceImageRange, true, true ),
                ParameterMeta.Create<Double>( ReferenceImageRangeStart, true, true ),
                ParameterMeta.Create<Double>( ReferenceImageRangeStop, true, true ),
                ParameterMeta.Create<Double>( ReferenceImageRangeMarkerOffset, true, true ),
                ParameterMeta.Create<Int32>( TgcLimit, true, true ),
                ParameterMeta.Create<Boolean>( AdjustEdgeEnhance, true, true ),
                ParameterMeta.Create<Byte[]>( EqualizationBuffer, true, true ),
                ParameterMeta.Create<Double>( ISPFPreferenceScore, true, true ),
                ParameterMeta.Create<Double>( ISPFPreferenceScoreGpu, true, true ),
                ParameterMeta.Create<Boolean>( IrregularMap, true, true ),
                ParameterMeta.Create<Boolean>( EnableDFM, true, true ),
                ParameterMeta.Create<Double>( BaselineShift, true, true ),
                ParameterMeta.Create<Boolean>( EnableVFlow, true, true ),
                ParameterMeta.Create<Double>( VFRangeH, true, true ),
                ParameterMeta.Create<Double>( VFRangeL, true, true ),
                ParameterMeta.Create<Boolean>( EnableCWD, true, true ),
                ParameterMeta.Create<Double>( CWDMaxVelocity, true, true ),
                ParameterMeta.Create<Double>( CWDMinVelocity, true, true ),
                ParameterMeta.Create<Double>( TraceLUTRangeH, true, true ),
                ParameterMeta.Create<Double>( TraceLUTRangeL, true, true ),
                ParameterMeta.Create<String>( PowerGainSentence, true, true ),
                ParameterMeta.Create<Double>( BaseLineShiftCalibOffset, true, true ),
                ParameterMeta.Create<Double>( FrameRateCalibCoef, true, true ),
                ParameterMeta.Create<Byte[]>( FmColorMapBuffer, true, true ),
                ParameterMeta.Create<Double>( FrameRateCalibOffset, true, true ),
                ParameterMeta.Create<Boolean>( EnablePWD, true, true ),
                ParameterMeta.Create<Boolean>( RecordParams.BFastScannerStatus, true, true ),
                ParameterMeta.Create<IVector3D>( Processing3DParam, true, true )
            };
            // ECG marker, offset, wave, LUT and timestamp-color reads go to the ECG trace first in
            // OnGetParameter.
            _routeToTrace.Add( PwdECGMarkerPos );
            _routeToTrace.Add( PwdECGOffset );
            _routeToTrace.Add( MModeECGMarkerPos );
            _routeToTrace.Add( MModeECGOffset );
            _routeToTrace.Add( WaveFileData );
            _routeToTrace.Add( TraceLUTBuffer );
            _routeToTrace.Add( TimestampFlagColor );
        }

        private RenderCache CreateRenderCache()
        {
            // The cache is added to the owned list and then updated once before being returned.
            var rc = new RenderCache( this );
            _renderCaches.Add( rc );
            rc.Update();
            return rc;
        }

        public IProcessUnit ConnectRenderCache(RenderUnitNode node, Boolean isSlave, Boolean isZoom = false)
        {
            // Reuses the first cache whose Match accepts the node name and slave flag, re-linking
            // it to its existing process unit; null slots are skipped.
            for (var i = 0; i < TotalRenderCaches(); i++)
            {
                var rc = GetRenderCache( i );
                if (rc == null)
                    continue;
                if (rc.Match( node.Name, isSlave ))
                {
                    var puObj = rc.ProcessUnit;
                    puObj.SetLinkParam( ProcessorCmdEnum.RenderCache, rc );
                    return puObj;
                }
            }
            // With no match, a new cache gets a process module generated from the node for the
            // owning record, and the unit is linked back to the cache as in the reuse path.
            var rcache = CreateRenderCache();
            var pu = node.GenerateProcessModule( GetRecord() );
            rcache.UpdateProcessUnit( node.Name, pu, isSlave );
            pu.SetLinkParam( ProcessorCmdEnum.RenderCache, rcache );
            return pu;
        }

        public override Record GetRecord()
        {
            return _record;
        }

        public RenderCache GetRenderCache(Int32 index)
        {
            // An index at or past the count gives null instead of an entry.
            return index >= _renderCaches.Count ? null : _renderCaches[index];
        }

        public Int32 TotalRenderCaches()
        {
            return _renderCaches.Count;
        }

        protected override void OnDestroy()
        {
            // Teardown order: the owning record is told first without broadcast, then this
            // object's Destroyed update is broadcast, then it is detached from the record and its
            // caches destroyed before the base cleanup.
            _totalRenderRecords--;
            Logger.WriteLineInfoIf( DebugCondition.DebugRenderRecordLifeCycle, "RenderRecord {0} destroyed. total:{1}", this, _totalRenderRecords );
            _record?.FlushUpdate( new Update( UpdateIdEnum.Destroyed, this, BroadCastTypeEnum.BroadCast ), BroadCastTypeEnum.NoBroadCast );
            FlushUpdate( UpdateIdEnum.Destroyed, BroadCastTypeEnum.BroadCast );
            _record?.RemoveRenderRecord( this );
            DestroyList( _renderCaches );
            base.OnDestroy();
        }

        internal void SetRecord(Record record)
        {
            _record = record;
            // The fast-scanner status and 3D processing parameter are copied from the record,
            // defaulting to false and IVector3D.Zero when the record has none.
            var fastMode = _record.GetDirectValue<Boolean>( RecordParams.BFastScannerStatus, false );
            SetDirectValue( RecordParams.BFastScannerStatus, fastMode );
            SetDirectValue( Processing3DParam, _record.GetDirectValue<IVector3D>( Processing3DParam, IVector3D.Zero ) );
        }

        internal RenderRecord CopyInterval(TimeInterval dt, Record mg, Boolean shallow, Int32 auxObjectMask)
        {
            // Built in recall mode, so the enable flags come only from CopyParameters for the
            // interval dt; SetRecord then overwrites the fast-scanner and 3D values with those of
            // mg.
            var record = new RenderRecord( true );
            record.CopyParameters( this, dt );
            record.SetRecord( mg );
            return record;
        }

        internal void ParamRestoreComplete()
        {
            // Runs after parameters are restored, handing both the owning record and this object
            // to ColorMapAdapter.Upgrade.
            ColorMapAdapter.Upgrade( GetRecord(), this );
        }

        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType iType = TimeIntervalType.Union)
        {
            // Each requested bound is filled independently; the current time comes from the owning
            // record, not from the modes.
            var isFirst = ( flag & GetTimeFlag.First ) != 0;
            var isLast = ( flag & GetTimeFlag.Last ) != 0;
            var isCurrent = ( flag & GetTimeFlag.Current ) != 0;
            if (isCurrent)
                _record.GetTime( ref TimeStamp.Dummy, ref TimeStamp.Dummy, ref current, GetTimeFlag.Current );
            var isFirstMode = true;

            if (isFirst || isLast)
            {
                // Seeded with the opposite extremes; if there is no reference mode these sentinels
                // are returned unchanged.
                if (isFirst)
                    first = TimeStamp.LastTime;
                if (isLast)
                    last = TimeStamp.FirstTime;
                var tmpStart = TimeStamp.Dummy;
                var tmpEnd = TimeStamp.Dummy;

                foreach (var d in GetReferenceModes())
                {
                    d.GetTime( ref tmpStart, ref tmpEnd, ref TimeStamp.Dummy, flag & GetTimeFlag.FirstLast );
                    // The first mode's bounds are taken as they are; later modes are merged
                    // through DecreaseTo/IncreaseTo for Union, or narrowed for any other interval
                    // type.
                    if (isFirstMode)
                    {
                        isFirstMode = false;
                        if (isFirst)
                            first = tmpStart;
                        if (isLast)
                            last = tmpEnd;
                    }
                    else if (iType == TimeIntervalType.Union)
                    {
                        if (isFirst)
                            first.DecreaseTo( tmpStart );
                        if (isLast)
                            last.IncreaseTo( tmpEnd );
                    }
                    else
                    {
                        // Intersection example: for modes spanning 10–50 and 20–40, first rises
                        // from 10 to 20 and last falls from 50 to 40; a start that IsLast or an
                        // end that IsFirst is skipped.
                        if (isFirst && !tmpStart.IsLast() && first < tmpStart)
                            first = tmpStart;
                        if (isLast && !tmpEnd.IsFirst() && last > tmpEnd)
                            last = tmpEnd;
                    }
                }
            }
        }

        internal override Boolean OnGetParameter(RecordParams name, out Object value, TimeStamp time)
        {
            // When isDebugBreak is true the name counts as answered here, and the method returns
            // true with whatever value the base call left or the branches below assigned.
            var isDebugBreak = true;

            if (base.OnGetParameter( name, out value, time ))
                return true;
            // Mode is not resolved on this object. When the DebugBreaks/DMCriticalError resource
            // is true the error is logged and the debugger breaks, and the call still returns
            // true.
            if (name == RecordParams.Mode)
            {
                if (ResourceManager.GetValue<Boolean>( "DebugBreaks", "DMCriticalError", false ))
                {
                    Logger.WriteLineError( "DebugBreak. Not support to get Mode from RenderRecord." );
                    System.Diagnostics.Debugger.Break();
                }
            }
            else if (name == RecordParams.FirstTime || name == RecordParams.LastTime)
            {
                // Only Mode counts in RenderRecord's time range.
                if (name == RecordParams.FirstTime)
                    value = FirstTime.Time;
                else if (name == RecordParams.LastTime)
                    value = LastTime.Time;
            }
            else
            {
                // Strips the suffix only when its first occurrence ends the description, so a
                // mode-type name followed by the suffix is reduced to that name before the
                // comparison.
                var s = name.ToDesc();
                var suffix = N.ModeRecord;
                var indexOf = s.IndexOf( suffix, StringComparison.Ordinal );
                if (indexOf >= 0 && indexOf == s.Length - suffix.Length)
                {
                    s = s.Substring( 0, indexOf );
                }
                // Names that denote a mode type are answered here with true, after an optional
                // debug break, instead of being looked up.
                isDebugBreak = s == "MMode" || s == N.FM || s == "B" || s == N.CFI || s == "Flow" || s == N.PWD || s == N.CWD || s == "Doppler" || s == N.Trace;
                if (isDebugBreak)
                {
                    if (ResourceManager.GetValue<Boolean>( "DebugBreaks", "DMCriticalError", false ))
                    {
                        Logger.WriteLineError( "DebugBreak. Not support to check mode type by name on RenderRecord." );
                        System.Diagnostics.Debugger.Break();
                    }
                }
            }
            if (isDebugBreak)
                return true;

            // Listed ECG names are tried on the ECG trace first; if the trace is missing or
            // doesn't supply the value, lookup continues with the reference modes.
            if (_routeToTrace.Contains( name ))
            {
                var record = _record.GetTrace( "ECG" );
                if (record != null && record.OnGetParameter(name, out value, time))
                {
                    return true;
                }
            }
            // The first reference mode that answers wins; false means that neither this object,
            // the trace nor any mode had the name.
            foreach (var mode in GetReferenceModes())
            {
                if (mode.OnGetParameter(name, out value, time))
                {
                    return true;
                }
            }
            return false;
        }

        internal override Boolean OnGetParameter(RecordParams name, Object input, out Object value, TimeStamp time)
        {
            var isDebugBreak = true;

            if (base.OnGetParameter( name, input, out value, time ))
                return true;

            // In this overload these two names go only to the ECG trace, and its result is
            // returned even when false, without trying the modes.
            if (name == MModeECGOffset || name == MModeECGMarkerPos)
            {
                var record = _record.GetTrace( "ECG" );
                return record != null && record.OnGetParameter( name, input, out value, time );
            }

            // Uses the same mode-type screening as the overload without input, but Mode, FirstTime
            // and LastTime get no special handling here.
            var s = name.ToDesc();
            var suffix = N.ModeRecord;
            var indexOf = s.IndexOf( suffix, StringComparison.Ordinal );
            if (indexOf >= 0 && indexOf == s.Length - suffix.Length)
            {
                s = s.Substring( 0, indexOf );
            }
            isDebugBreak = s == "MMode" || s == N.FM || s == "B" || s == N.CFI || s == "Flow" || s == N.PWD || s == N.CWD || s == "Doppler" || s == N.Trace;
            if (isDebugBreak)
            {
                if (ResourceManager.GetValue<Boolean>( "DebugBreaks", "DMCriticalError", false ))
                {
                    Logger.WriteLineError( "DebugBreak. Not support to check mode type by name on RenderRecord." );
                    System.Diagnostics.Debugger.Break();
                }
            }
            if (isDebugBreak)
                return true;

            if (_routeToTrace.Contains( name ))
            {
                var record = _record.GetTrace( "ECG" );
                if (record != null && record.OnGetParameter(name, input, out value, time))
                {
                    return true;
                }
            }
            foreach (var mode in GetReferenceModes())
            {
                if (mode.OnGetParameter(name, input, out value, time))
                {
                    return true;
                }
            }
            return false;
        }

        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, Object value, TimeStamp time)
        {
            var accessState = base.OnSetParameter( name, value, time );
            // && binds tighter than ||, so RenderView is forwarded to every cache whatever the
            // base status. The fast-scanner and 3D parameters are forwarded only when the base
            // accepted them.
            if (name == RenderView || ( name == RecordParams.BFastScannerStatus || name == Processing3DParam ) && accessState == ParameterAccessStatus.Ok)
            {
                foreach (var p in _renderCaches)
                {
                    p.SetParameter( name, value, time );
                }
            }

            // Either branch yields the base call's status.
            return accessState == ParameterAccessStatus.NotFound ? ParameterAccessStatus.NotFound : accessState;
        }

        internal void RemoveRendering(RenderCache p)
        {
            // Only unlinks the cache from the owned list; it is not destroyed here.
            _renderCaches.Remove( p );
        }

        internal override Boolean GetBroadCastor(BroadCastor p)
        {
            // Each cache and then each reference mode is offered to the broadcaster, and its own
            // GetBroadCastor runs only when InsertItem returns true.
            foreach (var renderCache in _renderCaches)
            {
                if (InsertItem( p, renderCache ))
                {
                    renderCache.GetBroadCastor( p );
                }
            }
            foreach (var mode in GetReferenceModes())
            {
                if (InsertItem( p, mode ))
                {
                    mode.GetBroadCastor( p );
                }
            }
            return true;
        }

        public void Release()
        {
            var rec = GetRecord();
            // Iterates a copy, so disposing a cache may change _renderCaches without breaking the
            // loop; caches for which GivingCallback is true are left alone.
            foreach (var rc in _renderCaches.ToList())
            {
                if (!rc.GivingCallback())
                {
                    rc.Dispose();
                }
            }
            // For a live record this object disposes itself unless GivingCallback is true, and
            // ExecuteRelease is skipped; any other record goes through ExecuteRelease.
            if (rec is LiveRecord)
            {
                if (!GivingCallback())
                {
                    Dispose();
                }
                return;
            }
            ExecuteRelease();
        }

        [Obsolete( "Render record is supposed to be removed from data manager object hierarchy." )]
        public IReadableList<ModeRecord> GetReferenceModes()
        {
            // Builds a new list on each call from the owning record's modes whose RenderRecord is
            // this object, without duplicates, so callers get a snapshot rather than a live view.
            var ll = new NotificationList<ModeRecord>( null, 4 );
            foreach (var mr in _record.Modes)
            {
                if (mr.RenderRecord == this)
                {
                    if (!ll.Contains( mr ))
                    {
                        ll.Add( mr );
                    }
                }
            }
            return ll;
        }

        internal void FastRestoreParams(List<IStoreParameter> storeParams)
        {
            // Stored values go straight into the built-in category, each mapped by name with
            // MapOrNew and inserted at its stored time with the RemoveEqual rule. This bypasses
            // OnSetParameter, so nothing is forwarded to the caches.
            var category = ((ParameterCollection)Collection).GetCategory( ParamCategoryEnum.BuiltIn );
            foreach (var s in storeParams)
            {
                var param = category.MapOrNew( s.Name );
                param.InsertValue( s.Param, s.Time, ValueInsertRuleEnum.RemoveEqual );
            }
        }
    }
}
