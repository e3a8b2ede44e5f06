/*
 * Keeps the render-side state for one render record and turns the source modes' scan geometry into
 * a true-level geometry that maps image coordinates to the viewport. The constructor copies
 * display flags from the render record into the cache's own parameters. Parameter reads and writes
 * are routed: geometry names go to the TrueLevelGeometry, listed mark and boundary names go to the
 * render record, and unknown names go to the DataCache base. FitToScan rebuilds the geometry from
 * probe extents, an M-mode depth range or a Doppler speed interval. It runs from Update when a
 * geometry or display update is pending and from each non-error-time geometry read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Collections;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Render
{
    public class RenderCache : DataCache, IRenderCache
    {
        /// <summary>
        /// Set when the Name parameter's description equals the 3D display unit name; it makes
        /// Tissue2D sources use Tissue3D beam geometry.
        /// </summary>
        private bool _is3D;
        /// <summary>
        /// Copied from the mode's boundary-keep flag on each GetBcBoundary call;
        /// ResetBcWidthSyncBoundary does nothing until a call has set it true.
        /// </summary>
        private bool _isKeepImageBoundary;
        /// <summary>
        /// True only while ResetBcWidthSyncBoundary runs GetProbeExtents2D, so each beam geometry
        /// built there gets its boundary-adjust flag set.
        /// </summary>
        private bool _isUpdateBcBoundary;
        private object _clientID;
        // Section for ITrueLevelGeometry.
        private IVector3D _tsGridSize; // Does not persist.

        private RenderRecord _renderRecord;
        /// <summary>
        /// Created once in the constructor and changed in place by FitToScan and parameter writes;
        /// every geometry read returns this same instance.
        /// </summary>
        private TrueLevelGeometry _trueSpaceGeometry;
        /// <summary>
        /// Mode kinds of the render record's reference modes; FitToScan checks Tissue2D first, then
        /// TissueM, then Doppler to choose how to fit.
        /// </summary>
        private readonly ModeTypeCollection _type;
        /// <summary>
        /// Shared by all instances and keyed by the dispatcher that created the record; an
        /// unregistered dispatcher means no clipping.
        /// </summary>
        private static readonly Dictionary<IDispatcher, bool> AllowsToClipLinearImages = new Dictionary<IDispatcher, bool>();

        // Built ins.
        internal static ParameterMeta[] BuiltIns =
        {
            ParameterMeta.Create<double>(RecordParams.Fit_MaxZoom, true, true),
            ParameterMeta.Create<DVector3D[]>(RecordParams.TS_Crop_Rectangle, true, true),
            ParameterMeta.Create<double>(RecordParams.BaseLine, true, true),
            ParameterMeta.Create<bool>(RecordParams.UD_Flip, true, true),
            ParameterMeta.Create<bool>(RecordParams.LR_Flip, true, true),
            ParameterMeta.Create<bool>(RecordParams.LR_Sync_Imaging, true, true),
            ParameterMeta.Create<double>(RecordParams.GF_SaveAlgoFlag, true, true),
            ParameterMeta.Create<double>(RecordParams.GF_ZoomFactor, true, true),
            ParameterMeta.Create<bool>(RecordParams.Fit_Can_Zoom, true, true),
            ParameterMeta.Create<double>(RecordParams.GF_ViewCenterPosX, true, true),
            ParameterMeta.Create<double>(RecordParams.GF_ViewCenterPosY, true, true),
            ParameterMeta.Create<double>(RecordParams.GF_ViewCenterZ, true, true),
            ParameterMeta.Create<bool>(RecordParams.TM_Left_Right_Change, true, true), ///M模式左右切换
            ParameterMeta.Create<double>(RecordParams.JointCrop, true, true) //三维切面裁切比例
        };

        /// <summary>
        ///     build a render cache.
        /// </summary>
        internal RenderCache(RenderRecord renderRecord) : base(BuiltIns)
        {
            // Every later step reads the render record, so a null argument is refused before any
            // state is built.
            if (renderRecord == null) throw new ArgumentNullException(nameof(renderRecord));
            _renderRecord = renderRecord;
            _type = new ModeTypeCollection("RenderCache");

            // Seeds the mode set; Update rebuilds it whenever the render record reports at least
            // one reference mode.
            foreach (var x in _renderRecord.GetReferenceModes()) _type.AddMode(x.Kind());

            // A max zoom of 1.0 means FitToScan skips Crop unless a crop rectangle is set.
            SetDirectValue(RecordParams.Fit_MaxZoom, 1.0);
            // With a zero grid, Update does no refit until a grid size is written.
            _tsGridSize = IVector3D.Zero;

            // The baseline is seeded from the render record only when a Doppler mode is present,
            // using the first one found.
            var modeRecord = GetDopplerModeRecord(0);
            if (modeRecord != null)
            {
                var baseLine = _renderRecord.GetDirectValue(RecordParams.UiLineNumber, 0.0, true);
                SetDirectValue(RecordParams.BaseLine, baseLine);
            }

            // Direct values that remain the same as render record (same types and value).
            CopyStatic(RecordParams.UD_Flip, _renderRecord, RecordParams.UD_Flip, false);
            // The source parameter names differ for this flag and the next left/right change flag,
            // so these are renames, not straight copies.
            CopyStatic(RecordParams.LR_Flip, _renderRecord, RecordParams.Display_LeftRightFlip, false);
            CopyStatic(RecordParams.LR_Sync_Imaging, _renderRecord, RecordParams.LR_Sync_Imaging, false);
            CopyStatic(RecordParams.TM_Left_Right_Change, _renderRecord, RecordParams.Display_LeftRightChange, false);

            CopyStatic(RecordParams.Fit_Can_Zoom, _renderRecord, RecordParams.Fit_Can_Zoom, false);

            // Zoom and view-center values are copied only when zooming is allowed, and with a null
            // default, so a disabled zoom leaves the built-in defaults in place.
            if (GetDirectValue(RecordParams.Fit_Can_Zoom, false, true))
            {
                CopyStatic(RecordParams.GF_SaveAlgoFlag, _renderRecord, RecordParams.GF_SaveAlgoFlag);
                CopyStatic(RecordParams.GF_ZoomFactor, _renderRecord, RecordParams.GF_ZoomFactor);
                CopyStatic(RecordParams.GF_ViewCenterPosX, _renderRecord, RecordParams.GF_ViewCenterPosX);
                CopyStatic(RecordParams.GF_ViewCenterPosY, _renderRecord, RecordParams.GF_ViewCenterPosY);
                CopyStatic(RecordParams.GF_ViewCenterZ, _renderRecord, RecordParams.GF_ViewCenterZ);
            }

            // The lambda is evaluated on each call, so a later UpdateLinearImageLayoutSetting for
            // this record's dispatcher takes effect without rebuilding the geometry.
            _trueSpaceGeometry = new TrueLevelGeometry(() => AllowsToClipLinearImage());
            _trueSpaceGeometry.FullScreen = _renderRecord.GetDirectValue(RecordParams.FullScreen, false, true);
            _trueSpaceGeometry.LinearSuperficialImageSize = _renderRecord.GetDirectValue(RecordParams.Linear_Superficial_Image_Size, IVector3D.Zero, false);
        }

        /// <summary>
        /// An opaque tag stored for the caller and returned unchanged by GetClientId.
        /// </summary>
        public void SetClientId(object id)
        {
            _clientID = id;
        }
        public object GetClientId()
        {
            return _clientID;
        }

        /// <summary>
        /// Looks up the clip setting by the dispatcher that created the owning record; it returns
        /// false when the record is missing or its dispatcher was never registered.
        /// </summary>
        private bool AllowsToClipLinearImage()
        {
            var record = GetRecord();
            if (record != null && AllowsToClipLinearImages.TryGetValue(record.CreateBy, out var allows))
            {
                return allows;
            }
            return false;
        }

        /// <summary>
        /// Writes the static table, so it changes the clip behaviour of every render cache whose
        /// record came from this dispatcher.
        /// </summary>
        public static void UpdateLinearImageLayoutSetting(IDispatcher dispatcher, bool canClip)
        {
            AllowsToClipLinearImages[dispatcher] = canClip;
        }
        /// <summary>
        /// Parameter name to the update GetUpdate reports; names not in the map fall back to a full
        /// broadcast update.
        /// </summary>
        static Dictionary<RecordParams, Update> _updateMap = new Dictionary<RecordParams, Update>();
        /// <summary>
        /// Names that OnGetParameter forwards to the render record instead of the base cache: marks
        /// and linear image boundary info.
        /// </summary>
        static List<RecordParams> _routeToRenderCache = new List<RecordParams>();
        /// <summary>
        /// Fills both static tables once. Side flips, zoom permission and grid size map to
        /// EnsureTrueLevelGeometry, and zoom, algorithm flag and some view-center values map to
        /// CompositeDisplayData. GF_ViewCenterPosX has no entry, so it gets the default full
        /// update.
        /// </summary>
        static RenderCache()
        {
            _routeToRenderCache.Add(RecordParams.Marks);
            _routeToRenderCache.Add(RecordParams.sampleVolumeMarkOutSite);
            _routeToRenderCache.Add(RecordParams.touchMarks);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_BodyMark);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Bc_Info);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Radius);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Area_Length_Info);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Area_Width_Info);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Area_Circum_Info);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Area_Correct_Info);
            _routeToRenderCache.Add(RecordParams.Linear_Image_Boundary_Input_Info);
            _updateMap[RecordParams.UiLineNumber] = new Update(UpdateIdEnum.CompositeRenderData, null);
            _updateMap[RecordParams.LR_Sync_Imaging] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.LR_Flip] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.TM_Left_Right_Change] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.Fit_Can_Zoom] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.Fit_GridOutSize] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.Grid_Out_Size] = new Update(UpdateIdEnum.EnsureTrueLevelGeometry, null);
            _updateMap[RecordParams.GF_ZoomFactor] = new Update(UpdateIdEnum.CompositeDisplayData, null);
            _updateMap[RecordParams.GF_SaveAlgoFlag] = new Update(UpdateIdEnum.CompositeDisplayData, null);
            _updateMap[RecordParams.GF_ViewCenterZ] = new Update(UpdateIdEnum.CompositeDisplayData, null);
            _updateMap[RecordParams.GF_ViewCenterPosY] = new Update(UpdateIdEnum.CompositeDisplayData, null);
        }

        /// <summary>
        /// Set once through UpdateProcessUnit and cleared only by OnDestroy, which also releases
        /// it.
        /// </summary>
        public IProcessUnit ProcessUnit { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Parsed from the number after the hyphen in the Name parameter; used to pick the Doppler
        /// mode when several modes are active.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Last known boundary in the layout {top, bottom, left, right}. FitToScan fills it when
        /// boundary width sync is off, and GetBcBoundary reads it back when the image boundary must
        /// be kept.
        /// </summary>
        private double[] _oldBoundaryParams = new double[4];

        /// <summary>
        /// A second association throws until OnDestroy releases the current unit, so at most one
        /// unit is held at a time.
        /// </summary>
        public void UpdateProcessUnit(string name, IProcessUnit unit, bool isSalve)
        {
            if (ProcessUnit != null)
            {
                throw new NotSupportedException("RenderCache.UpdateProcessUnit, can't associate with other process unit module before current module is released.");
            }
            _processUnitName = name;
            ProcessUnit = unit;
            _isSlave = isSalve;
        }
        /// <summary>
        /// True only when a unit is held and both the name and the slave flag equal those given
        /// when it was attached.
        /// </summary>
        public bool Match(string name, bool isSlave)
        {
            return ProcessUnit != null && _processUnitName == name && _isSlave == isSlave;
        }


        private string _processUnitName;
        private bool _isSlave;

        public RenderRecord GetRenderRecord()
        {
            return _renderRecord;
        }

        /// <summary>
        /// Reads the source parameter from the render record and stores it under the destination
        /// name; def is used when the record has no value.
        /// </summary>
        private void CopyStatic(RecordParams destParamEnum, RenderRecord renderRecord
            , RecordParams renderRecordParam, object def = null)
        {
            SetDirectValue(destParamEnum, renderRecord.GetDirectValue(renderRecordParam, def, true));
        }

        /// <summary>
        /// Order matters: the unit is cleared and released first, then a destroy update is
        /// broadcast with this cache as its source, and the cache is removed from the render
        /// record. The record reference is nulled last, so any later Update sees it and returns
        /// early.
        /// </summary>
        protected override void OnDestroy()
        {
            if (ProcessUnit != null)
            {
                _processUnitName = string.Empty;
                ProcessUnit.Clear();
                ProcessUnit.Release();
                ProcessUnit = null;
            }

            if (_renderRecord != null)
            {
                _renderRecord.FlushUpdate(new Update(UpdateIdEnum.DatabaseRecordItemDestroy, this), BroadCastTypeEnum.BroadCast);
                _renderRecord.RemoveRendering(this);
            }
            base.OnDestroy();
            _renderRecord = null;
        }
        /// <summary>
        /// Picks the coordinate spaces for the named transform: crop from true level goes from
        /// BeamLevel to ProbeLevel, and true-space and body-mark transforms go from ProbeLevel to
        /// BeamLevel. Any other name fails with false.
        /// </summary>
        private bool CoordinateTransform(RecordParams nameId, TimeStamp time, DVector3D from, ref DVector3D to)
        {
            switch (nameId)
            {
                case RecordParams.Crop_TrueLevelToBeamLevel:
                    return CoordinateTransform(nameId, CoordTypeEnum.BeamLevel, CoordTypeEnum.ProbeLevel, time, from, ref to);
                case RecordParams.TrueSpaceToBeamSpace:
                case RecordParams.Body_Mark_Out_Site:
                    return CoordinateTransform(nameId, CoordTypeEnum.ProbeLevel, CoordTypeEnum.BeamLevel, time, from, ref to);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks from fromType to toType through ScanLevel, one hop per pass. For ProbeLevel to
        /// BeamLevel it first converts probe space to scan space, then scan space to beam space.
        /// Each hop reads the Tissue2D processing cache, which is fetched once and reused; it
        /// returns false if that cache is missing or any hop fails. Equal types return the input
        /// unchanged apart from the dimension default.
        /// </summary>
        private bool CoordinateTransform(RecordParams nameId, CoordTypeEnum fromType, CoordTypeEnum toType, TimeStamp time, DVector3D from, ref DVector3D to)
        {
            var from2 = from;
            ProcessingCache pcFirst = null;
            // The beam geometry is built for Tissue3D in 3D display, but the processing cache is
            // still the Tissue2D one.
            var kind = ModeType.Tissue2D;
            if (_is3D)
            {
                kind = ModeType.Tissue3D;
            }
            var pc = from;
            // A point with no dimension is treated as 2D before transforming.
            if (pc.Dim == 0) pc.Dim = 2;
            from2 = pc;
            // ProbeLevel and BeamLevel hops always step to ScanLevel, and ScanLevel steps to the
            // target. So the loop ends within two passes for the supported pairs, and it throws
            // for a pair it cannot route.
            while (fromType != toType)
            {
                switch (fromType)
                {
                    case CoordTypeEnum.ScanLevel:
                        if (toType == CoordTypeEnum.BeamLevel)
                        {
                            if (pcFirst == null) pcFirst = GetSourceProcessingCache(ModeType.Tissue2D);
                            if (pcFirst == null)
                            {
                                return false;
                            }
                            var readBl = new BeamLevelGeometry(pcFirst, time, kind);
                            if (TransformResultEnum.Success != readBl.ScanSpaceToBeamSpace(nameId, pc, ref from2))
                            {
                                return false;
                            }
                            fromType = CoordTypeEnum.BeamLevel;
                            pc = from2;
                        }
                        else if (toType == CoordTypeEnum.ProbeLevel)
                        {
                            if (pcFirst == null) pcFirst = GetSourceProcessingCache(ModeType.Tissue2D);
                            if (pcFirst == null)
                            {
                                return false;
                            }

                            var readPl = new ProbeLevelGeometry(pcFirst, time);
                            if (TransformResultEnum.Success != readPl.ScanSpaceToProbeSpace(pc, ref from2))
                            {
                                return false;
                            }
                            fromType = CoordTypeEnum.ProbeLevel;
                            pc = from2;
                        }
                        else
                        {
                            throw new NotSupportedException(string.Format("Not supported by RenderCache.CoordinateTransform 1, from:{0} to:{1}.",
                                fromType, toType));
                        }
                        break;
                    case CoordTypeEnum.BeamLevel:
                        if (pcFirst == null) pcFirst = GetSourceProcessingCache(ModeType.Tissue2D);
                        if (pcFirst == null)
                        {
                            return false;
                        }
                        var readBl2 = new BeamLevelGeometry(pcFirst, time, kind);
                        if (TransformResultEnum.Success != readBl2.BeamSpaceToScanSpace(pc, ref from2))
                        {
                            return false;
                        }
                        fromType = CoordTypeEnum.ScanLevel;
                        pc = from2;
                        break;
                    case CoordTypeEnum.ProbeLevel:
                        if (pcFirst == null) pcFirst = GetSourceProcessingCache(ModeType.Tissue2D);
                        if (pcFirst == null)
                        {
                            return false;
                        }
                        var readPl2 = new ProbeLevelGeometry(pcFirst, time);
                        if (TransformResultEnum.Success != readPl2.ProbeSpaceToScanSpace(pc, ref from2))
                        {
                            return false;
                        }
                        fromType = CoordTypeEnum.ScanLevel;
                        pc = from2;
                        break;
                    default:
                        throw new NotSupportedException(string.Format("Not supported by RenderCache.CoordinateTransform 2, from:{0} to:{1}.",
                            fromType, toType));
                }
            }
            // from2 holds the last hop's result, or the dimension-adjusted input when no hop ran.
            to = from2;
            return true;
        }

        /// <summary>
        /// Refreshes the mode set and refits only when a geometry or display update is pending. A
        /// destroy update suppresses the fit when it carries no data mask or came from this cache,
        /// and so does an unknown grid size.
        /// </summary>
        internal override void Update()
        {
            // Returns early when the cache or any related record is being torn down, so no fit
            // runs on partly destroyed data.
            if (CalledFromDestructor()) return;

            var list = new List<ModeType>();
            foreach (var x in _renderRecord.GetReferenceModes()) list.Add(x.Kind());
            // An empty mode list keeps the previous mode set rather than clearing it.
            if (list.Count > 0)
            {
                _type.Reset();
                foreach (var x in list) _type.AddMode(x);
            }

            var updateFit = _overallUpdate.Reason(UpdateIdEnum.EnsureTrueLevelGeometry) ||
                                _overallUpdate.Reason(UpdateIdEnum.CompositeDisplayData);

            if (_overallUpdate.Reason(UpdateIdEnum.DatabaseRecordItemDestroy) &&
                (_overallUpdate.Masks.Data == 0 || _overallUpdate.GetSource() == this))
                updateFit = false;

            if (_tsGridSize == IVector3D.Zero)
                updateFit = false;

            // Recalc fit.
            if (updateFit) FitToScan(TimeStamp.LastTime);
        }

        /// <summary>
        /// Fills the given beam geometry from the processing cache and, when zoom is allowed,
        /// applies this cache's zoom. It returns true after any non-null initialization.
        /// </summary>
        private bool GetBeamSpaceGeometry(BeamLevelGeometry beamLevelGeo, ProcessingCache processingCache,
            TimeStamp time, ModeTypeBase kind)
        {
            if (beamLevelGeo == null) throw new ArgumentNullException("beamLevelGeo");
            if (processingCache == null) throw new ArgumentNullException("processingCache");
            beamLevelGeo.Initialize(processingCache, time, kind);
            if (GetDirectValue(RecordParams.Fit_Can_Zoom, false, true))
                beamLevelGeo.ReadZoom(this);
            return true;
        }

        /// <summary>
        /// Resets the geometry and returns false when no reference mode has the requested kind;
        /// otherwise it fills the geometry as above.
        /// </summary>
        private bool GetBeamSpaceGeometry(BeamLevelGeometry beamLevelGeo, ModeTypeBase kind, TimeStamp time)
        {
            var processingCache = GetSourceProcessingCache(kind);
            if (processingCache == null)
            {
                beamLevelGeo.Reset();
                return false;
            }
            return GetBeamSpaceGeometry(beamLevelGeo, processingCache, time, kind);
        }

        /// <summary>
        /// Returns the index-th Doppler reference mode, counting from zero, or null. With index 1
        /// the first Doppler mode only decrements the counter to 0, and the second one matches.
        /// </summary>
        private ModeRecord GetDopplerModeRecord(int index)
        {
            foreach (var x in _renderRecord.GetReferenceModes())
            {
                if (x.Kind().IsDoppler())
                {
                    if (index-- == 0) return x;
                }
            }
            return null;
        }
        /// <summary>
        /// Leaves out audio Doppler modes. When more than one mode remains, Index selects among all
        /// remaining modes of any kind, and an out-of-range index gives null. With one or none
        /// remaining, it falls back to the first Doppler mode.
        /// </summary>
        private ModeRecord GetDopplerActiveModeRecord(int index)
        {
            var modes = _renderRecord.GetReferenceModes().Where(x => x.Kind() != ModeType.DopplerAudio).ToArray();
            if (modes.Length > 1)
            {
                if (index < modes.Length)
                {
                    return modes[index];
                }
                return null;
            }
            return GetDopplerModeRecord(0);
        }
        /// <summary>
        /// Returns the processing output of the first reference mode of that kind, which may itself
        /// be null, or null when no mode matches.
        /// </summary>
        private ProcessingCache GetSourceProcessingCache(ModeTypeBase kind)
        {
            foreach (var modeRecord in _renderRecord.GetReferenceModes())
            {
                if (kind == modeRecord.Kind())
                {
                    return modeRecord.ProcessingOutput;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the render record or owning record is gone, or when either record or any
        /// reference mode reports it is in its destructor.
        /// </summary>
        private bool CalledFromDestructor()
        {
            if (_renderRecord == null || GetRecord() == null) return true;
            if (_renderRecord.InDestructor()) return true;
            if (GetRecord() != null && GetRecord().InDestructor()) return true;
            foreach (var x in _renderRecord.GetReferenceModes())
                if (x.InDestructor())
                    return true;
            return false;
        }
        /// <summary>
        /// Finds the URM mode by name; it counts as unsynced when its MB switch control parameter
        /// is false, and a missing URM mode gives false.
        /// </summary>
        private bool IsUrmAndUnSync(IReadableList<ModeRecord> modeRecords, out ModeRecord urmModeRecord)
        {
            urmModeRecord = modeRecords.FirstOrDefault(x => x.ModeName == N.URM);
            if (urmModeRecord != null)
            {
                var sync = urmModeRecord.Record.GetParameter<bool>(ParamCategoryEnum.Control, RecordParams.URM_MB_Switch);
                return !sync;
            }
            return false;
        }

        /// <summary>
        /// Returns the union of the beam-space extents of the reference modes as a bounding
        /// rectangle. An unsynced URM mode replaces the whole list with itself. Flow modes are
        /// skipped once another mode has been counted. The result is false if any geometry fails or
        /// no mode has processing output.
        /// </summary>
        [Obsolete("Use out param")]
        private bool GetProbeExtents2D(TimeStamp time, ref double left, ref double right, ref double top, ref double bottom)
        {
            // Uses the maximum probe extents over all slices, not their average.
            var count = 0;
            var modes = _renderRecord.GetReferenceModes();
            if (IsUrmAndUnSync(modes, out var urmModeRecord))
            {
                var a = new VList<ModeRecord>();
                a.Add(urmModeRecord);
                modes = a;
            }
            foreach (var x in modes)
            {
                var readPc = x.ProcessingOutput;
                if (count > 0 && readPc != null && readPc.ModeRecord.IsFlow())
                {
                }
                else if (readPc != null)
                {
                    count++;
                    ModeTypeBase type = x.Kind();
                    if (type == ModeType.Tissue2D && _is3D)
                    {
                        type = ModeType.Tissue3D;
                    }
                    var readBl = new BeamLevelGeometry(readPc, time, type);
                    readBl._isAdjustBcBoundary = _isUpdateBcBoundary;
                    if (GetBeamSpaceGeometry(readBl, readPc, time, type))
                    {
                        // The first counted mode writes the extents directly; later modes are
                        // merged by rectangle union. For example, extents 0..10 and 2..12 on one
                        // axis give 0..12.
                        if (count == 1)
                            readBl.GetExtents(ref top, ref bottom, ref left, ref right);
                        else
                        {
                            var t = 0.0;
                            var b = 0.0;
                            var l = 0.0;
                            var r = 0.0;
                            readBl.GetExtents(ref t, ref b, ref l, ref r);
                            var result = new DRect(left, top, right - left, bottom - top);
                            result.Union(new DRect(l, t, r - l, b - t));
                            top = result.Top;
                            bottom = result.Bottom;
                            left = result.Left;
                            right = result.Right;
                        }
                    }
                    else
                        return false;
                }
            }
            return count > 0;
        }

        /// <summary>
        /// Rebuilds the true-level geometry for the current mode set, taking the first of Tissue2D,
        /// TissueM or Doppler that is present. It returns true only when it queued an
        /// EnsureTrueLevelGeometry update; otherwise it returns false.
        /// </summary>
        private bool FitToScan(TimeStamp time)
        {
            // The value read here comes from TM_Left_Right_Change, not Fit_Can_Zoom, and is passed
            // as the upDown argument to the fit and crop calls below.
            var upDown = GetDirectValue(RecordParams.TM_Left_Right_Change, false, true);
            var hadProbeExtents2D = false;
            var prevGeometry = _trueSpaceGeometry;
            // Recalculate fit depending on the source scan.
            // Figure out hint about the interpretation of time = zero vs time = end.
            if (_tsGridSize == IVector3D.Zero)
            {
                // An unknown grid size falls back to the render record's viewport width and
                // height.
                _tsGridSize = new IVector3D(_renderRecord.ViewPort.Width, _renderRecord.ViewPort.Height);//note:Render窗口大小change时 发起G2D加速网格大小的改变
            }
            _trueSpaceGeometry._gridSize = _tsGridSize;

            if (_type.Contains(ModeType.Tissue2D))
            {
                // The display type string decides linear handling: a value starting with "Linear"
                // is linear, and reverseX is set only for non-linear displays.
                var transform = GetRecord().GetDirectValue(RecordParams.Display_Type, string.Empty);
                var linear = transform.StartsWith("Linear");
                var reverseX = !linear; //  Was true for bordo release, and then changed to
                                        // false for all linear due to split superfical depth/angle.
                var flipView = GetDirectValue(RecordParams.LR_Flip, false, true);
                var flipImaging = GetDirectValue(RecordParams.LR_Sync_Imaging, false, true);
                var aspectRatio = _trueSpaceGeometry.aspectRatio(flipImaging);
                var justify = JustificationEnum.Center;
                var geo = new[] { 0.0, 0, 0, 0 };
                // The ref order here is (left, right, top, bottom) into geo[2], geo[3], geo[0],
                // geo[1], so geo ends up as {top, bottom, left, right}; FitToScan and
                // GetBcBoundary both rely on this index layout.
                hadProbeExtents2D = GetProbeExtents2D(time, ref geo[2], ref geo[3], ref geo[0], ref geo[1]);
                if (hadProbeExtents2D)
                {
                    // mono stays true only when every mode of the owning record is Tissue2D or
                    // Flow2D.
                    var mono = true;
                    foreach (var x in GetRecord().Modes)
                    {
                        var kind = x.Kind();
                        if (kind != ModeType.Tissue2D && kind != ModeType.Flow2D)
                        {
                            mono = false;
                        }
                        // With boundary width sync on, the fitted extents are replaced by the kept
                        // or stored boundary. With it off, the current extents are saved so a
                        // later sync can reuse them.
                        if (kind == ModeType.Tissue2D)
                        {
                            var keepBoundary = x.GetParameter<bool>(RecordParams.Tissue21_BoundaryWidthSync, false);
                            if (keepBoundary)
                            {
                                var changeGeo = GetBcBoundary(x, time, linear, geo[0], geo[1], geo[2], geo[3]);
                                geo[0] = changeGeo[0];
                                geo[1] = changeGeo[1];
                                geo[2] = changeGeo[2];
                                geo[3] = changeGeo[3];
                            }
                            else
                            {
                                _oldBoundaryParams[0] = geo[0];
                                _oldBoundaryParams[1] = geo[1];
                                _oldBoundaryParams[2] = geo[2];
                                _oldBoundaryParams[3] = geo[3];
                            }
                        }
                    }
                    _trueSpaceGeometry.FitToScan(geo[0], geo[1], geo[2], geo[3], flipView, upDown, flipImaging, aspectRatio, justify,
                        reverseX, mono, linear);
                }
                // Set defaults from scan geometry if we didn't yet crop.
                if (hadProbeExtents2D)
                {
                    // An explicit crop rectangle with at least two corners wins; otherwise a max
                    // zoom that is not 1.0 crops by that factor.
                    var limits = GetDirectValue(RecordParams.TS_Crop_Rectangle, new DVector3D[] { }, false);
                    if (limits.Length >= 2)
                    {
                        _trueSpaceGeometry.CropToWindow(limits[0], limits[1], flipView, upDown, flipImaging, aspectRatio, justify);
                    }
                    else if (!GetDirectValue(RecordParams.Fit_MaxZoom, 0.0, true).NearlyEqual(1.0))
                    {
                        _trueSpaceGeometry.Crop(GetDirectValue(RecordParams.Fit_MaxZoom, 0.0, true));
                    }
                }
            }
            else if (_type.Contains(ModeType.TissueM))
            {
                // If the TissueM processing cache is missing, the geometry is reset and its depth
                // fields are used as reset.
                var readBl = new BeamLevelGeometry();
                GetBeamSpaceGeometry(readBl, ModeType.TissueM, time);
                // The M-mode axis runs over depth. With the left/right change on, the origin is at
                // the far depth and the direction is -1. For example, depths 0.5 to 10.5 give a
                // range of 10, with origin 10.5 and direction -1.
                _trueSpaceGeometry._origo.Set(
                    GetDirectValue(RecordParams.TM_Left_Right_Change, false, true) ? readBl._depthEnd : readBl._depthStart,
                    0, 0, 1);
                _trueSpaceGeometry._maxValues.Set((readBl._depthEnd - readBl._depthStart), 0, 0, 1);
                _trueSpaceGeometry._xDir = new DVector3D(
                    GetDirectValue(RecordParams.TM_Left_Right_Change, false, true) ? -1.0 : 1.0);
                // The grid shrinks to one dimension, keeping its former Y size.
                _trueSpaceGeometry._gridSize = new IVector3D(_trueSpaceGeometry._gridSize.Y);
            }
            else if (_type.Contains(ModeType.Doppler))
            {
                var modeRecord = GetDopplerActiveModeRecord(Index);
                if (modeRecord == null) return false;
                // A NaN stored baseline falls back to the mode's own baseline at this time.
                var baseLine = GetDirectValue(RecordParams.BaseLine, double.NaN, true);
                if (double.IsNaN(baseLine)) baseLine = modeRecord.DopplerBaseline(time);
                var speedInterval = modeRecord.DopplerSpeedInterval(time, baseLine);

                // Without UD flip the origin is the interval end and the direction is -1; with the
                // flip both signs invert. For example, -50..100 gives a range of 150 and,
                // unflipped, origin 100 with direction -1.
                _trueSpaceGeometry._origo = new DVector3D(GetDirectValue(RecordParams.UD_Flip, false, true) ? -(double)speedInterval.End : (double)speedInterval.End);
                _trueSpaceGeometry._maxValues = new DVector3D((double)(speedInterval.End - speedInterval.Start));
                _trueSpaceGeometry._xDir = new DVector3D(GetDirectValue(RecordParams.UD_Flip, false, true) ? 1.0 : -1.0);
                _trueSpaceGeometry._gridSize = new IVector3D(_trueSpaceGeometry._gridSize.Y);
                // Marked as fitted so the geometry check below runs for Doppler too.
                hadProbeExtents2D = true;
            }

            // A differing geometry after a fit is logged as an error. It breaks into the debugger
            // only when the DMCriticalError debug resource is set, and then queues a geometry
            // update.
            if (hadProbeExtents2D && _trueSpaceGeometry != prevGeometry)
            {
                Logger.WriteLineError("DebugBreak at RenderCache 1");
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {
                    System.Diagnostics.Debugger.Break();
                }
                AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Geometry names are served from a freshly fitted TrueLevelGeometry, and the correct-angle
        /// name reads the left sync value. Other names known to the render cache return true with a
        /// null value. Unknown names go to the render record if routed, else to the base.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            value = null;
            var nameId = ParamTypes.VerifyType(ParamTypes.RenderCache, name);
            switch (nameId)
            {
                case RecordParams.ScanTransformOrigo:
                case RecordParams.ScanTransformXDir:
                case RecordParams.ScanTransformYDir:
                case RecordParams.ScanCoordMaxValues:
                case RecordParams.Fit_Id:
                    return GetTrueLevelGeometry(time).GetParameter(name, ref value);
                case RecordParams.Linear_Superficial_Depth_Sync:
                    return GetTrueLevelGeometry(time).GetParameter(RecordParams.Linear_Superficial_Depth_Sync, ref value);
                case RecordParams.Superficial_Sync_Left:
                case RecordParams.Linear_Probe_Correct_Angle_New:
                    return GetTrueLevelGeometry(time).GetParameter(RecordParams.Superficial_Sync_Left, ref value);
                case RecordParams.Superficial_Sync_Right:
                    return GetTrueLevelGeometry(time).GetParameter(RecordParams.Superficial_Sync_Right, ref value);
                case RecordParams.Superficial_Range_Boost:
                    return GetTrueLevelGeometry(time).GetParameter(RecordParams.Superficial_Range_Boost, ref value);
                case RecordParams.Superficial_Linear_Boost:
                    return GetTrueLevelGeometry(time).GetParameter(RecordParams.Superficial_Linear_Boost, ref value);
                case RecordParams.Fit_TrueSpaceWindowFromMode:
                    {
                        double depthStart = 0;
                        double depthEnd = 0;
                        double angleLeft = 0;
                        double angleRight = 0;
                        // The ref order means the first vector holds the left and top extents and
                        // the second the right and bottom.
                        var res = GetProbeExtents2D(time, ref depthStart, ref depthEnd, ref angleLeft, ref angleRight);
                        if (!res) return false;
                        var a = VarParam.AsDVectorArray(ref value, 2);
                        a[0] = new DVector3D(depthStart, angleLeft);
                        a[1] = new DVector3D(depthEnd, angleRight);
                        return true;
                    }
                case RecordParams.Fit_GridOutSize:
                case RecordParams.Grid_Out_Size:
                    // Returns Zero until a grid size has been set or a fit has read the viewport.
                    value = _tsGridSize; // time ignored
                    return true;
                case RecordParams.Fit_DopplerSpeedInterval:
                    {
                        var modeRecord = GetDopplerActiveModeRecord(Index);
                        if (modeRecord == null) return false;
                        // Unlike FitToScan, a missing baseline defaults to 0.0 here, not to the
                        // mode's baseline.
                        var baseLine = GetDirectValue(RecordParams.BaseLine, 0.0, true);
                        var speedInterval = modeRecord.DopplerSpeedInterval(time, baseLine);
                        // A zero-length speed interval is reported as success with a null value.
                        if (speedInterval.Length() == 0.0)
                        {
                            value = null;
                        }
                        else
                        {
                            value = speedInterval;
                        }
                        return true;
                    }
                case RecordParams.NotFound:
                    break;
                default:
                    return true;
            }
            // For routed names, a false answer from the render record is final and the base cache
            // is not asked.
            if (_routeToRenderCache.Contains(name))
            {
                if (_renderRecord.OnGetParameter(name, out value, time)) return true; // to assure relation between the two records.
            }
            else return base.OnGetParameter(name, out value, time);
            return false;
        }

        /// <summary>
        /// Same routing as the overload without input. It adds the point transforms, which are
        /// available only for 2D or 3D tissue modes and take one vector or an array of them.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            value = null;
            var nameId = ParamTypes.VerifyType(ParamTypes.RenderCache, name);
            switch (nameId)
            {
                case RecordParams.Crop_TrueLevelToBeamLevel:
                case RecordParams.TrueSpaceToBeamSpace:
                    {
                        if (!_type.Contains(ModeType.Tissue2D) && !_type.Contains(ModeType.Tissue3D)) return false;
                        if (input is DVector3D)
                        {
                            var from = (DVector3D)input;
                            var to = default(DVector3D);
                            if (!CoordinateTransform(name, time, from, ref to)) return false;
                            value = to;
                            return true;
                        }
                        if (input is DVector3D[])
                        {
                            var from = (DVector3D[])input;
                            // Each point is transformed into the output array in order; the first
                            // failing point makes the whole call return false.
                            var to = VarParam.AsDVectorArray(ref value, from.Length);
                            for (var count = 0; count < from.Length; count++)
                            {
                                var f = from[count];
                                if (!CoordinateTransform(name, time, f, ref to[count]))
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                        return false;
                    }
                case RecordParams.Fit_TrueSpaceWindowFromMode:
                    {
                        double depthStart = 0;
                        double depthEnd = 0;
                        double angleLeft = 0;
                        double angleRight = 0;
                        var res = GetProbeExtents2D(time, ref depthStart, ref depthEnd, ref angleLeft, ref angleRight);
                        if (!res) return false;
                        var a = VarParam.AsDVectorArray(ref value, 2);
                        a[0] = new DVector3D(depthStart, angleLeft);
                        a[1] = new DVector3D(depthEnd, angleRight);
                        return true;
                    }
                case RecordParams.Fit_GridOutSize:
                case RecordParams.Grid_Out_Size:           
                    value = _tsGridSize; // time ignored
                    return true;
                case RecordParams.Fit_DopplerSpeedInterval:
                    var modeRecord = GetDopplerActiveModeRecord(Index);
                    if (modeRecord == null) return false;
                    var baseLine = GetDirectValue(RecordParams.BaseLine, 0.0, true);
                    var speedInterval = modeRecord.DopplerSpeedInterval(time, baseLine);
                    if (speedInterval.Length() == 0.0)
                    {
                        value = null;
                    }
                    else
                    {
                        value = speedInterval;
                    }
                    return true;
                case RecordParams.NotFound:
                    break;
                default:
                    return true;
            }
            if (_renderRecord != null && _routeToRenderCache.Contains(name))
            {
                if (_renderRecord.OnGetParameter(name, input, out value, time))
                    return true; // to assure relation between the two records.
            }
            else return base.OnGetParameter(name, input, out value, time);
            return false;
        }

        /// <summary>
        /// Name is handled before type verification; the remaining names map to geometry setters,
        /// grid size, read-only or the base cache.
        /// </summary>
        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {
            if (name == RecordParams.Name)
            {
                // A name such as "Display-1" splits into the description "Display" and Index 1;
                // the part after the first hyphen must parse as a 16-bit integer.
                if (((string)value).Contains('-'))
                {
                    var slc = ((string)value).Split('-');
                    if (slc.Length != 0)
                    {
                        Description = slc[0];
                        Index = Convert.ToInt16(slc[1]);
                    }
                }
                else
                {
                    Description = (string)value;
                }
                _is3D = (Description == ProcessUnitNames.ThreeDDisp.Name);
                return ParameterAccessStatus.Ok;
            }
            var authority = false;
            var nameId = ParamTypes.VerifyType(ParamTypes.RenderCache, name, value);
            switch (nameId)
            {
                // Mode changes are accepted but ignored, with an optional debug break.
                case RecordParams.Mode_Id:
                    {
                        if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                        {
                            Logger.WriteLineError("DebugBreak. Not support to set Mode on RenderCache.");
                            System.Diagnostics.Debugger.Break();
                        }
                        return ParameterAccessStatus.Ok;
                    }
                case RecordParams.Scan_Image_Rotation:
                    _trueSpaceGeometry.ScanImageRotation = Convert.ToDouble(value);
                    return ParameterAccessStatus.Ok;
                case RecordParams.Linear_Superficial_Image_Size:
                    _trueSpaceGeometry.LinearSuperficialImageSize = (IVector3D)value;
                    return ParameterAccessStatus.Ok;
                // A value that is not a bool turns full screen off.
                case RecordParams.FullScreen:
                    if (value is bool b)
                    {
                        _trueSpaceGeometry.FullScreen = b;
                    }
                    else _trueSpaceGeometry.FullScreen = false;
                    return ParameterAccessStatus.Ok;
                case RecordParams.Fit_GridOutSize:
                case RecordParams.Grid_Out_Size:
                    var access = ParameterAccessStatus.NoChange;
                    var size = (IVector3D)value;
                    // An equal size reports NoChange and queues nothing; a new size is stored and
                    // queues a geometry update with error time.
                    if (_tsGridSize != size)
                    {
                        _tsGridSize = size;
                        access = ParameterAccessStatus.Ok;
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    }
                    return access;
                case RecordParams.Fit_Id:
                    // An update is queued only when the geometry reports both success and
                    // authority, while the returned status depends on authority alone.
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Fit_Id, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                case RecordParams.Linear_Superficial_Depth_Sync:
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Linear_Superficial_Depth_Sync, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                case RecordParams.Superficial_Sync_Left:
                // The correct-angle name is stored as the left sync value.
                case RecordParams.Linear_Probe_Correct_Angle_New:
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Superficial_Sync_Left, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                case RecordParams.Superficial_Sync_Right:
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Superficial_Sync_Right, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                case RecordParams.Superficial_Range_Boost:
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Superficial_Range_Boost, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                case RecordParams.Superficial_Linear_Boost:
                    if ((_trueSpaceGeometry.SetParameter(RecordParams.Superficial_Linear_Boost, value, out authority)
                        & authority) == true)
                        AddUpdate(UpdateIdEnum.EnsureTrueLevelGeometry, TimeStamp.ErrorTime);
                    return authority ? ParameterAccessStatus.Ok :
                        ParameterAccessStatus.NoChange;
                // Types rejected by verification report WrongType, and other known render-cache
                // names are read-only.
                case RecordParams.BadType:
                    return ParameterAccessStatus.WrongType;
                case RecordParams.NotFound:
                    break;
                default:
                    return ParameterAccessStatus.ReadOnly;
            }
            return base.OnSetParameter(name, value, time);
        }
        /// <summary>
        /// The owning record is reached through the render record.
        /// </summary>
        public override Record GetRecord()
        {
            return _renderRecord.GetRecord();
        }

        /// <summary>
        /// Copying a render cache over a time interval is refused with an exception.
        /// </summary>
        internal RenderCache CopyInterval(TimeInterval dt, RenderRecord newm, bool shallow, int auxObjectMask)
        {
            throw new NotSupportedException("RenderCache.CopyInterval.");
        }
        /// <summary>
        /// Returns the mapped update for the parameter, or a full broadcast update for any name not
        /// in the map.
        /// </summary>
        internal override Update GetUpdate(RecordParams parameterName)
        {
            Update update;
            if (!_updateMap.TryGetValue(parameterName, out update))
            {
                update = new Update(UpdateIdEnum.Full, null, BroadCastTypeEnum.BroadCast);
            }
            return update;
        }
        /// <summary>
        /// An error timestamp returns the current geometry without refitting; the dimension count
        /// is then set from its max values.
        /// </summary>
        private TrueLevelGeometry GetTrueLevelGeometry(TimeStamp t)
        {
            // Recalculate fit if expired.
            if (!t.IsError()) FitToScan(t);

            _trueSpaceGeometry.Dimensions(_trueSpaceGeometry._maxValues.Dim);
            return _trueSpaceGeometry;
        }

        /// <summary>
        /// Builds a boundary in the layout {top, bottom, left, right}. With boundary keep on, the
        /// saved left and right are reused, and for non-linear displays the saved top and bottom as
        /// well; the saved values are then stored on the mode. Otherwise a value already stored on
        /// the mode replaces the input, and with none stored the input is returned.
        /// </summary>
        public double[] GetBcBoundary(ModeRecord mode, TimeStamp time, bool linear, double top, double bottom, double left, double right)
        {
            var probeBoundary = new double[] { top, bottom, left, right };
            _isKeepImageBoundary = mode.GetParameter<bool>(RecordParams.Tissue21_BoundaryKeep, false);
            if (_isKeepImageBoundary)
            {
                if (!linear)
                {
                    probeBoundary[0] = _oldBoundaryParams[0];
                    probeBoundary[1] = _oldBoundaryParams[1];
                }
                probeBoundary[2] = _oldBoundaryParams[2];
                probeBoundary[3] = _oldBoundaryParams[3];
                mode.SetParameter(RecordParams.Tissue21_BoundaryValue, _oldBoundaryParams);
            }
            else
            {
                var oldVaule = mode.GetParameter<double[]>(RecordParams.Tissue21_BoundaryValue);
                if (oldVaule != null)
                {
                    probeBoundary = oldVaule;
                }
            }
            return probeBoundary;
        }

        /// <summary>
        /// Refreshes only the saved top and bottom from current extents and stores them on the
        /// first Tissue2D mode. It returns false when boundary keep is off or no extents are found.
        /// </summary>
        public bool ResetBcWidthSyncBoundary()
        {
            if (_isKeepImageBoundary)
            {
                double depthStart = 0;
                double depthEnd = 0;
                double angleLeft = 0;
                double angleRight = 0;
                _isUpdateBcBoundary = true;
                // By argument position, depthStart receives the top extent and depthEnd the
                // bottom.
                var res = GetProbeExtents2D(TimeStamp.LastTime, ref angleLeft, ref angleRight, ref depthStart, ref depthEnd);
                _isUpdateBcBoundary = false;
                if (res)
                {
                    _oldBoundaryParams[0] = depthStart;
                    _oldBoundaryParams[1] = depthEnd;
                    foreach (var mode in GetRecord().Modes)
                    {
                        if (mode.Kind() == ModeType.Tissue2D)
                        {
                            mode.SetParameter(RecordParams.Tissue21_BoundaryValue, _oldBoundaryParams);
                            break;
                        }
                    }
                }
                return res;
            }
            else return false;
        }

        /// <summary>
        /// Gives the description with an "_out" suffix, so "Display" becomes "Display_out".
        /// </summary>
        public override string ToString()
        {
            return $"{Description}_out";
        }
    }
}
