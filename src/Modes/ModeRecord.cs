/*
 * Keeps the parameters and data caches for one imaging mode of a record. The class extends
 * DataModelBase with built-in parameter metadata and owns two caches: RawInput, which holds raw
 * input, and ProcessingOutput, whose frame buffer holds processed frames. Static tables, filled
 * once, decide which parameter names are read from or written to RawInput instead of the record
 * itself, and which Update is broadcast when a parameter changes. Several values are computed on
 * read rather than stored: Doppler velocity range, baseline, depth and angle-corrected Nyquist
 * velocity. The class also keeps extra per-angle input parameter sets with a memo of their angles,
 * and two timestamp-keyed ring pools of native memory for needle mask frames, guarded by one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Modes
{
    /// <summary>
    /// The built-in parameters go to the base constructor, and destruction releases the caches and
    /// native buffers this class owns.
    /// </summary>
    public class ModeRecord : DataModelBase
    {
        /// <summary>
        /// The mode type given at construction. Kind() uses it only while RawInput is null.
        /// Mode-name matching and the Mode and ModeTypeName reads always use it, and CopyInterval
        /// builds the copy from it.
        /// </summary>
        private readonly ModeType _modeType;

        /// <summary>
        /// Read-only view of the per-angle parameter sets. ResetAdditionalInputs creates them,
        /// SetParameter&lt;T&gt; and TryGetParameter&lt;T&gt; select them by AcqCallbackId, and the
        /// count scales AsType on read.
        /// </summary>
        internal Alsaren.Infrastructure.Collections.IReadableList<GeometryParamCollection> AdditionalInputs
        {
            get
            {
                return _additionalInputs;
            }
        }

        /// <summary>
        /// Metadata handed to the base constructor for every instance. Entries before EdgeMargin
        /// pass true for both flags, and most later ones pass false for the second.
        /// BiopsyImagingMode uses the single-argument overload, while BaseLine and ColorMap use
        /// Create2 with no type argument.
        /// </summary>
        internal static ParameterMeta[] BuiltIns = new ParameterMeta[]
        {
            ParameterMeta.Create<string>(RecordParams.DataSource, true, true),
            ParameterMeta.Create<double>(RecordParams.Angle, true, true),
            ParameterMeta.Create<string>(RecordParams.ImageFormat, true, true),
            ParameterMeta.Create<double>(RecordParams.DopplerGate, true, true),
            ParameterMeta.Create<bool>(RecordParams.Correction, true, true),
            ParameterMeta.Create<string>(RecordParams.DopplerFormat, true, true),
            ParameterMeta.Create<int>(RecordParams.AVFocus, true, true),
            ParameterMeta.Create<bool>(RecordParams.AVMas, true,  true),
            ParameterMeta.Create<int>(RecordParams.Cursor, true, true),
            ParameterMeta.Create<bool>(RecordParams.CursorChanged, true, true),
            ParameterMeta.Create<bool>(RecordParams.SpaceCorrection, true, true),
            ParameterMeta.Create<string>(RecordParams.ViewType, true, true), 
            ParameterMeta.Create<bool>(RecordParams.LinearVector, true, true),
            ParameterMeta.Create<double>(RecordParams.Tilt, true, false),
            ParameterMeta.Create<double>(RecordParams.Roll, true, false),
            ParameterMeta.Create<double>(RecordParams.Elevation, true, false),
            ParameterMeta.Create<DVector3D>(RecordParams.ScanOrigo, true, false),
            ParameterMeta.Create<bool>(RecordParams.VariableVectorSpacing, true, false),
            ParameterMeta.Create<double[]>(RecordParams.VectorAngles, true, false),
            // transient values
            ParameterMeta.Create<double>(RecordParams.EdgeMargin, true, false),
            ParameterMeta.Create2(RecordParams.BaseLine, true, false),
            ParameterMeta.Create<double>(RecordParams.VDBIPosition, true, false),
            ParameterMeta.Create<int>(RecordParams.BiopsyImagingMode),
            ParameterMeta.Create<double>(RecordParams.VDBIInterval, true, false),
            ParameterMeta.Create<double>(RecordParams.DepthMargin, true,  false),
            ParameterMeta.Create<double>(RecordParams.VDBIIntervalCorrected, true, false),
            ParameterMeta.Create<double>(RecordParams.DepthMarginCorrected, true, false),
            ParameterMeta.Create<bool>(RecordParams.PWGateCursorVoid, true, false),
            ParameterMeta.Create2(RecordParams.ColorMap, true, false),
            ParameterMeta.Create<int>(RecordParams.NoiseLevel, true, false),
            ParameterMeta.Create<int>(RecordParams.FrameRate, true, false),
            ParameterMeta.Create<double[]>(RecordParams.CalcPressure, true, false),
            ParameterMeta.Create<double>(RecordParams.IMT_Far_Edge_Drive_Velocity, true, false),
            ParameterMeta.Create<double[]>(RecordParams.IMT_Normalized_Velocity, true, false),
            ParameterMeta.Create<double>(RecordParams.EF, true, false),
            ParameterMeta.Create<double>(RecordParams.VelocityScale, true, false),
            ParameterMeta.Create<double>(RecordParams.BModeTransmitFrequency, true, false),
            ParameterMeta.Create<int>(RecordParams.RawDataFrameRate, true, false),
            ParameterMeta.Create<double>(RecordParams.ECGInterval, true, false),
            ParameterMeta.Create<double>(RecordParams.CFD, true, false),
            ParameterMeta.Create<DVector3D>(RecordParams.CFDPulseRepetitionFrequency, true, false),
            ParameterMeta.Create<double>(RecordParams.CFDPulseWidth, true, false),
            ParameterMeta.Create<double>(RecordParams.FvFrameRateCycle, true, false),
            ParameterMeta.Create<bool>(RecordParams.AutoDetectonPW, true, false),
            ParameterMeta.Create<double[]>(RecordParams.CardiacFunction, true, false),
            ParameterMeta.Create<double[]>(RecordParams.StrainAndStrainRate, true, false),
            ParameterMeta.Create<double>(RecordParams.VNyquist, true, false),
            ParameterMeta.Create<double>(RecordParams.VOffset, true, false),
            ParameterMeta.Create<double[]>(RecordParams.FibroscanTimeData, true, false),
            ParameterMeta.Create<bool>(RecordParams.BModeProjectionAxial, true, false),
            ParameterMeta.Create<bool>(RecordParams.ToggleViewEnded, true, false),
            ParameterMeta.Create<double[]>(RecordParams.TissueCursorInfo, true, false),
            ParameterMeta.Create<bool>(RecordParams.MapVisible, true, false),
            ParameterMeta.Create<double>(RecordParams.LeftPositionOffset, true, false),
            ParameterMeta.Create<double>(RecordParams.TopPositionOffset, true, false),
            ParameterMeta.Create<double>(RecordParams.PointMagDepth, true, false),
            ParameterMeta.Create<TimeStamp>(RecordParams.ReleasedTime, true, false),
            ParameterMeta.Create<int>(RecordParams.FvFrameCount, true, false),
            ParameterMeta.Create<int>(RecordParams.TraceChannels, true, false),
            ParameterMeta.Create<double>(RecordParams.RotationAngle3DV, true, false),
            ParameterMeta.Create<double>(RecordParams.AngleIncrement3DV, true, false),
            ParameterMeta.Create<bool>(RecordParams.Is4DFrame, true, false),
            ParameterMeta.Create<double>(RecordParams.EDFQStepGateWidth, true, false),
        };

        /// <summary>
        /// Pairs of mode kinds added by AddPair in the static constructor, stored in both
        /// directions. That gives four entries: Tissue2D to Tissue3D and back, and Flow2D to Flow3D
        /// and back.
        /// </summary>
        internal static List<KeyValuePair<ModeTypeBase, ModeTypeBase>> _convertibleKinds = new List<KeyValuePair<ModeTypeBase, ModeTypeBase>>();

        /// <summary>
        /// Parameter name to the Update broadcast when it changes. GetUpdate falls back to a plain
        /// Obj update for any name not listed here, so a new parameter that must notify a specific
        /// listener has to be added in the static constructor.
        /// </summary>
        internal static Dictionary<RecordParams, Update> _updateMap = new Dictionary<RecordParams, Update>();

        /// <summary>
        /// Names whose reads are answered by RawInput when it has a value, overriding any value
        /// found locally. For writes, RawInput is used only after the base reports NotFound.
        /// </summary>
        private static List<RecordParams> _routeToProcessCaches = new List<RecordParams>();
        /// <summary>
        /// Names whose writes go straight to RawInput, before any type verification, and whose
        /// change times are taken from RawInput. Several names appear in both routing lists; for
        /// writes, this list wins because it is checked first.
        /// </summary>
        private static List<RecordParams> _routeAcqSetParam = new List<RecordParams>();

        /// <summary>
        /// Shared by all instances and loaded from resources by the first constructor that finds it
        /// empty, defaulting to "Curve". Later resource changes are not picked up.
        /// </summary>
        private static string _tViewType;

        public ProcessingCache RawInput { get; protected set; }  // 原始数据缓存

        public ProcessingCache ProcessingOutput { get; private set; }  // 处理结果；一个模式下只有一份，所以只需要一个缓存。

        /// <summary>
        /// Set only through SetRenderRecord. Null until then, and cleared in OnDestroy.
        /// </summary>
        public RenderRecord RenderRecord { get; private set; }
        /// <summary>
        /// Cached from RenderRecord.GetRecord() so that GetRecord returns it without going through
        /// the render record. Null before SetRenderRecord is called.
        /// </summary>
        public Record Record { get; private set; }

        // 为COMBINE FLOW创建的。为了减少记录当前角度，每角度都有独立的acqPipe和rawInput。
        // 只存储每角度下rawInput缓存。这些数据真正存取在对应角度的modeRecord中。
        // this collection only for combine flow image, do not considering for 4DFlow.
        private readonly NotificationList<GeometryParamCollection> _additionalInputs = new NotificationList<GeometryParamCollection>(null, 4);

        /// <summary>
        /// This constructor always creates RawInput, so everything built through it, including
        /// copies from CopyInterval, has a raw input cache.
        /// </summary>
        internal  ModeRecord(ModeType modeType) : this(modeType, true)
        {}

        /// <summary>
        /// Prefers the RawDataModeName stored in the RawData category. When that is null or empty,
        /// it falls back to RawDataModeType from the same category.
        /// </summary>
        public string ModeName
        {
            get
            {
                string modeName = GetParameter<string>(ParamCategoryEnum.RawData, RecordParams.RawDataModeName);
                if (string.IsNullOrEmpty(modeName)) modeName = GetParameter<string>(ParamCategoryEnum.RawData, RecordParams.RawDataModeType);
                return modeName;
            }
        }

        #region Note masks

        /// <summary>
        /// Limit used by DopplerSpeedInterval, equal to 80 degrees in radians. The upper literal
        /// there, 1.7453292519943295, is 100 degrees, so the two bound a 20-degree band around a
        /// right angle.
        /// </summary>
        private const double _maxAngleCorrectRad = 1.3962634015954636;

        /// <summary>
        /// Size of one mask slot. IntPtr arithmetic adds bytes, so each slot spans 409,600 bytes
        /// and a whole pool is 4,096,000 bytes.
        /// </summary>
        private const int OneMaskFrameSize = 1024 * 400;

        /// <summary>
        /// Number of slots in each native pool. The dictionaries are trimmed so they hold at most 9
        /// entries: at 9 the oldest is removed before the new one is added. The ring therefore
        /// never hands out a slot still mapped by a live entry, unless a clear broke the order.
        /// </summary>
        private const int MaxHistoryMaskFrame = 10;

        /// <summary>
        /// Frame timestamp to the start of its slot in _needleMaskFrameBuf. Created lazily by
        /// CalculateMaskFramePtr.
        /// </summary>
        private Dictionary<double, IntPtr> _needleMaskFrameDictionary;

        /// <summary>
        /// Native backing store for needle masks, MaxHistoryMaskFrame slots long. Allocated on
        /// first use and disposed in OnDestroy.
        /// </summary>
        private NativeArray _needleMaskFrameBuf;

        /// <summary>
        /// Timestamp to a context holding the slot pointer and a PostProcessed flag.
        /// GetConvexNeedleFramePtr sets the flag, and GetPreviousConvexNeedleFramePtr requires it.
        /// </summary>
        private Dictionary<double, ConvexNeedleFrameContext> _convexNeedleFrameDictionary;

        /// <summary>
        /// Separate native pool for convex needle frames, the same size as the mask pool.
        /// </summary>
        private NativeArray _convexNeedleFrameBuf;

        /// <summary>
        /// One lock for both pools: their dictionaries, buffers, ring indexes and reset flags.
        /// </summary>
        private object _maskLockObject = new object();

        /// <summary>
        /// Next ring slot for needle masks, wrapping from 9 back to 0. Clearing the dictionary does
        /// not reset it.
        /// </summary>
        private int _maskFrameIndex = 0;

        /// <summary>
        /// Becomes false after any CalculateMaskFramePtr call, so ResetMaskFrameDictionary clears
        /// only when something was handed out since the last reset.
        /// </summary>
        private bool _needleMaskDictionReseted = true;

        /// <summary>
        /// Next ring slot for convex needle frames, wrapping the same way as _maskFrameIndex.
        /// </summary>
        private int _convexNeedleFrameIndex = 0;

        /// <summary>
        /// Reset marker for the convex pool. AllocateConvexNeedleFramePtr sets it to false and
        /// ResetConvexNeedleFrameDictionary sets it back to true.
        /// </summary>
        private bool _needleFrameDictionReseted = true;

        /// <summary>
        /// Memo of MTAngle per input id, filled by TryGetParameter&lt;T&gt;. Cleared whenever the
        /// additional inputs are rebuilt or flushed, because the ids it refers to may change.
        /// </summary>
        private Dictionary<int, double> _angleCache = new Dictionary<int, double>();

        #endregion Note masks

        /// <summary>
        /// Seeds default parameter values and builds the caches. When initRawInput is false,
        /// RawInput stays null until it is set through its protected setter.
        /// </summary>
        protected ModeRecord(ModeType modeType, bool initRawInput)
            : base(BuiltIns)
        {
            _modeType = modeType;
            // Loads the shared view type once for the whole process.
            if (string.IsNullOrEmpty(_tViewType))
            {
                _tViewType = ResourceManager.GetValue<string>("Display", "TViewType", "Curve");
            }

            SetDirectValue(RecordParams.Angle, 0.0);
            SetDirectValue(RecordParams.CursorChanged, false);
            // RawInput is not assigned yet at this point, so IsFlow() and Dimensions() fall back
            // to _modeType. Flow modes start with AVFocus 4; all others start with 0.
            SetDirectValue(RecordParams.AVFocus, IsFlow() ? 4 : 0);
            SetDirectValue(RecordParams.SpaceCorrection, false);
            SetDirectValue(RecordParams.ViewType, _tViewType);
            // ToggleViewEnded is seeded only for modes of two or more dimensions, and
            // BModeProjectionAxial only for three or more. Both are stored at TimeStamp.FirstTime
            // with the RemoveEqual rule.
            if (Dimensions() >= 2)
            {
                SetDirectValue(RecordParams.ToggleViewEnded, TimeStamp.FirstTime, false, ValueInsertRuleEnum.RemoveEqual);
            }
            if (Dimensions() >= 3)
            {
                SetDirectValue(RecordParams.BModeProjectionAxial, TimeStamp.FirstTime, false, ValueInsertRuleEnum.RemoveEqual);
            }
            SetDirectValue(RecordParams.MapVisible, TimeStamp.FirstTime, true, ValueInsertRuleEnum.RemoveEqual);
            //add void value for CFD and PW mode cursor switch store in Exam, MarkForAQ+.
            SetDirectValue(RecordParams.PWGateCursorVoid, TimeStamp.FirstTime, false, ValueInsertRuleEnum.RemoveEqual);

            // Image and Doppler raw formats are read from the DataManagement resources as strings,
            // each defaulting to "0".
            String format = ResourceManager.GetValue<string>("DataManagement", "FlowRawFormat", "0");
            SetDirectValue(RecordParams.ImageFormat, format);
            format = ResourceManager.GetValue<string>("DataManagement", "DopplerRawFormat", "0");
            SetDirectValue(RecordParams.DopplerFormat, format);

            SetDirectValue(RecordParams.Cursor, 1);

            if (initRawInput) {
                RawInput = new ProcessingCache(this);
            }

            // ProcessingOutput is always created. Its frame buffer holds at most
            // DataCacheMaxFrames frames, default 20, and deletes frames automatically.
            ProcessingOutput = new ProcessingCache(this);
            ProcessingOutput.Buffer = new FrameBuffer(ProcessingOutput, true, true)
            {
                MaxSize = ResourceManager.GetValue("DataManagement", "DataCacheMaxFrames", 20),
                AutoDeleteFrames = true
            };

            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "Create mode record {0}", this);
        }

        /// <summary>
        /// Replaces all per-angle parameter sets with count fresh ones; zero leaves none. The angle
        /// memo is cleared first because its keys are the AcqCallbackIds of the old sets.
        /// </summary>
        internal void ResetAdditionalInputs(int count)
        {
            ClearAngleCache();

            _additionalInputs.Clear();
            for (int i = 0; i < count; i++)
                _additionalInputs.Add(new GeometryParamCollection(this));

            // input number will influence other post-processings in terms of data number in cache
            // and processs results visualizing. therefore, flush post-process cache here.
            // flush pre-process also needed for that the input number will influence A+, ImageInfo painting.
            TransferManager.Instance.LiveQueueProcesss.InvalidPostProcessingCache(true);
        }

        /// <summary>
        /// Limits how long a frame stays valid: it becomes invalid at the next MTAngle update after
        /// its own time.
        /// </summary>
        public void ValidateFrame(Frame frame)
        {
            UpdateCache updateCache = GetUpdateCache();
            //Update set copy
            //ReadLock
            lock (updateCache.SyncRoot)
            {
                // Runs under the update cache's SyncRoot so that entries do not shift between the
                // search and the indexing. An index equal to Count means there is no later MTAngle
                // update, and the frame is left unchanged.
                int inputIndex = FindUpdateEntryAfter(updateCache, frame.FrameTime, UpdateIdEnum.MTAngle);
                if (inputIndex < updateCache.Count) frame.SetValidTo(updateCache[inputIndex].First);
            }
        }

        /// <summary>
        /// Fills the static tables once per process, before first use.
        /// </summary>
        static ModeRecord()
        {
            AddPair(ModeType.Tissue2D, ModeType.Tissue3D);
            AddPair(ModeType.Flow2D, ModeType.Flow3D);

            // Each name is mapped to the listener ids notified when it changes. Entries built with
            // an array notify every id in it; for example, SaProbe notifies both TissueObj and
            // Ecg.
            _updateMap[RecordParams.FvFrameCount] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.DepthMax] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.DepthMin] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.AutoDetectonPW] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.ColorRange] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.AbPulsingCursorPosition] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.ScanParameter] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.VPSth] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.VFPhase] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.VSize] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.MTAngle] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.ToggleViewEnded] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.TissueCursorInfo] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.pulseRepetitionFrequencyCFD] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.QFFocusDepth] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.BModePointMagPosition] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.PointMagDepth] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.BModeProjectionAxial] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.IMT_Normalized_Velocity] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.BModeCursorAreasInfo] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.TissueRuntimeContrastImagingParam] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.BModeSoundSpeed] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.DriveDirectiondegree] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.IMFormat] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.CFD] = new Update(UpdateIdEnum.CompoundObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.CFDPulseRepetitionFrequency] = new Update(UpdateIdEnum.CompoundObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.CFDPulseWidth] = new Update(UpdateIdEnum.CompoundObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.FvFrameRateCycle] = new Update(UpdateIdEnum.MTAngle, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.SaProbe] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.BModeTransmitFrequency] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.IMT_Far_Edge_Drive_Velocity] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.EF] = new Update(new UpdateIdEnum[] { UpdateIdEnum.Ecg, UpdateIdEnum.PwFlow }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.SaMultiZone] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.EdgeMargin] = new Update(UpdateIdEnum.PwFlow, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.UseWeakGate] = new Update(UpdateIdEnum.PwFlow, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.SingleSideBandOption] = new Update(UpdateIdEnum.PwFlow, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.StepGateWidth] = new Update(UpdateIdEnum.PwFlow, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.VOffset] = new Update(UpdateIdEnum.VerticalObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.VelocityScale] = new Update(UpdateIdEnum.VerticalObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.VNyquist] = new Update(new UpdateIdEnum[] { UpdateIdEnum.VerticalObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.IMTCheck] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.IMTStartPosition] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.ChangedMeasureTime] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.RawDataFrameRate] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.IMTArtery] = new Update(new UpdateIdEnum[] { UpdateIdEnum.TissueObj, UpdateIdEnum.Ecg }, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.ColorMap] = new Update(new UpdateIdEnum[] { UpdateIdEnum.ColorMapIndex, UpdateIdEnum.PwFlow }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.CalcPressure] = new Update(UpdateIdEnum.ColorMapIndex, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.WallFilter] = new Update(UpdateIdEnum.ColorMapIndex, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.BaseLine] = new Update(UpdateIdEnum.DopplerGate, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.AsType] = new Update(UpdateIdEnum.DisplayLayout, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.VDPDouble] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.SelectedPWVelocityID] = new Update(UpdateIdEnum.TissueObj, null, BroadCastTypeEnum.BroadCast);

            _updateMap[RecordParams.CardiacFunction] = new Update(new UpdateIdEnum[] { UpdateIdEnum.PwFlow, UpdateIdEnum.SpeckleTracking }, null, BroadCastTypeEnum.BroadCast);
            _updateMap[RecordParams.StrainAndStrainRate] = new Update(new UpdateIdEnum[] { UpdateIdEnum.PwFlow, UpdateIdEnum.SpeckleTracking }, null, BroadCastTypeEnum.BroadCast);

            // Names written directly to RawInput. RuntimeContrastImagingParam,
            // pulseRepetitionFrequencyCFD, DriveDirectiondegree and IMFormat appear only in this
            // list.
            _routeAcqSetParam.Add(RecordParams.AsType);
            _routeAcqSetParam.Add(RecordParams.RuntimeContrastImagingParam);
            _routeAcqSetParam.Add(RecordParams.DepthMax);
            _routeAcqSetParam.Add(RecordParams.DepthMin);
            _routeAcqSetParam.Add(RecordParams.BModeCursorAreasInfo);
            _routeAcqSetParam.Add(RecordParams.TissueRuntimeContrastImagingParam);
            _routeAcqSetParam.Add(RecordParams.BModeGateCursorShift);
            _routeAcqSetParam.Add(RecordParams.AbPulsingCursorPosition);
            _routeAcqSetParam.Add(RecordParams.BModeSampleSize);
            _routeAcqSetParam.Add(RecordParams.VPosition);
            _routeAcqSetParam.Add(RecordParams.VSize);
            _routeAcqSetParam.Add(RecordParams.BModePointMagPosition);
            _routeAcqSetParam.Add(RecordParams.BModeEdge);
            _routeAcqSetParam.Add(RecordParams.BModeCursor);
            _routeAcqSetParam.Add(RecordParams.MTAngle);
            _routeAcqSetParam.Add(RecordParams.BModeSoundSpeed);
            _routeAcqSetParam.Add(RecordParams.CursorPosTissue);
            _routeAcqSetParam.Add(RecordParams.pulseRepetitionFrequencyCFD);
            _routeAcqSetParam.Add(RecordParams.QFFocusDepth);
            _routeAcqSetParam.Add(RecordParams.DriveDirectiondegree);
            _routeAcqSetParam.Add(RecordParams.IMFormat);

            // Names read preferentially from RawInput. The exp-prefixed depth and position names,
            // SampleSize, RawDataFocus, NumberOfFrames, CurrentFrameNo and FrameNoList appear only
            // in this list.
            _routeToProcessCaches.Add(RecordParams.AsType);
            _routeToProcessCaches.Add(RecordParams.DepthMax);
            _routeToProcessCaches.Add(RecordParams.DepthMin);
            _routeToProcessCaches.Add(RecordParams.BModeCursorAreasInfo);
            _routeToProcessCaches.Add(RecordParams.TissueRuntimeContrastImagingParam);
            _routeToProcessCaches.Add(RecordParams.expDepthMax);
            _routeToProcessCaches.Add(RecordParams.expDepthMin);
            _routeToProcessCaches.Add(RecordParams.SampleSize);
            _routeToProcessCaches.Add(RecordParams.AbPulsingCursorPosition);
            _routeToProcessCaches.Add(RecordParams.expVPosition);
            _routeToProcessCaches.Add(RecordParams.ViewVolumeFrameRate);
            _routeToProcessCaches.Add(RecordParams.BModeSampleSize);
            _routeToProcessCaches.Add(RecordParams.RawDataFocus);
            _routeToProcessCaches.Add(RecordParams.VPosition);
            _routeToProcessCaches.Add(RecordParams.VSize);
            _routeToProcessCaches.Add(RecordParams.expVPSth);
            _routeToProcessCaches.Add(RecordParams.expVFPhase);
            _routeToProcessCaches.Add(RecordParams.BModeEdge);
            _routeToProcessCaches.Add(RecordParams.BModeCursor);
            _routeToProcessCaches.Add(RecordParams.MTAngle);
            _routeToProcessCaches.Add(RecordParams.BModeSoundSpeed);
            _routeToProcessCaches.Add(RecordParams.CursorPosTissue);
            _routeToProcessCaches.Add(RecordParams.QFFocusDepth);
            _routeToProcessCaches.Add(RecordParams.BModePointMagPosition);
            _routeToProcessCaches.Add(RecordParams.NumberOfFrames);
            _routeToProcessCaches.Add(RecordParams.CurrentFrameNo);
            _routeToProcessCaches.Add(RecordParams.FrameNoList);
        }

        /// <summary>
        /// Reports false both when the value is missing and when the stored value equals
        /// default(T). A stored 0.0 for a double therefore counts as absent, which is how the Depth
        /// read avoids dividing by a zero VDBIPosition.
        /// </summary>
        internal bool TryGetDirectValue<T>(RecordParams param, TimeStamp time, out T value)
        {
            T v = GetDirectValue<T>(param, time, default(T), false);
            value = v;
            return !object.Equals(v, default(T));
        }

        public override Record GetRecord()
        {
            return Record;
        }

        /// <summary>
        /// The argument must be non-null because it is dereferenced at once. Record is refreshed
        /// here and nowhere else.
        /// </summary>
        internal void SetRenderRecord(RenderRecord a)
        {
            RenderRecord = a;
            Record = RenderRecord.GetRecord();
        }

        internal bool IsTissue()
        {
            return Kind().IsTissue();
        }

        internal bool IsFlow()
        {
            return Kind().IsFlow();
        }

        protected internal bool IsDoppler()
        {
            return Kind().IsDoppler();
        }

        /// <summary>
        /// A trace mode is one whose kind reports IsEcg. DoTransaction sends acquisition
        /// transactions for such modes to Record.SetupTraces.
        /// </summary>
        protected internal bool IsTrace()
        {
            return Kind().IsEcg();
        }

        internal bool IsTissueTimeMotion()
        {
            return Kind().IsTissueTimeMotion();
        }

        internal int Dimensions()
        {
            return Kind().Dimensions();
        }

        /// <summary>
        /// Used by the lifecycle log messages and Dump, so the log shows the current kind.
        /// </summary>
        public override string ToString()
        {
            return Kind().ToString();
        }

        /// <summary>
        /// Once RawInput exists, its ModeType takes precedence over the constructor argument. Every
        /// Is...() predicate and Dimensions() follows it.
        /// </summary>
        public ModeType Kind()
        {
            if (RawInput == null)
            {
                return _modeType;
            }

            return RawInput.ModeType;
        }

        /// <summary>
        /// The ModeRecordDestroyed broadcast goes first, while caches and the record link still
        /// exist for listeners. The mask dictionaries are cleared before their native buffers are
        /// disposed, so no lookup can return a pointer into freed memory. base.OnDestroy runs last.
        /// </summary>
        protected override void OnDestroy()
        {
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "Mode record {0} disposed", this);
            FlushUpdate(new Update(UpdateIdEnum.ModeRecordDestroyed, this, BroadCastTypeEnum.BroadCast), BroadCastTypeEnum.BroadCast, null);

            ProcessUnitsPool.Instance.Release(this);

            if (Record != null)
            {
                Record.RemoveModeRecord(this);
            }

            if (RawInput != null)
            {
                RawInput.Dispose();
                RawInput = null;
            }

            if (ProcessingOutput != null)
            {
                ProcessingOutput.Dispose();
                ProcessingOutput = null;
            }

            if (_needleMaskFrameDictionary != null)
            {
                _needleMaskFrameDictionary.Clear();
            }

            if (_needleMaskFrameBuf != null)
            {
                _needleMaskFrameBuf.Dispose();
                _needleMaskFrameBuf = null;
            }

            if (_convexNeedleFrameDictionary != null)
            {
                _convexNeedleFrameDictionary.Clear();
            }

            if (_convexNeedleFrameBuf != null)
            {
                _convexNeedleFrameBuf.Dispose();
                _convexNeedleFrameBuf = null;
            }

            Record = null;
            RenderRecord = null;
            _additionalInputs.Clear();
            base.OnDestroy();
        }

        // 存放在完成采集（冻结帧）和非直接采集的数据，从na取的，应该由user删除。
        protected internal override bool AutoDelete()
        {
            // True only when attached to a record that reports itself live. With no record, the
            // data is kept.
            Record record = GetRecord();
            return record != null  && record.IsLiveRecord();
        }

        /// <summary>
        /// Builds a plain ModeRecord from _modeType, which always has its own RawInput. It copies
        /// this record's parameters and each per-angle set for the interval. Rebuilding the copy's
        /// sets also invalidates the live queue's post-processing cache. SetRenderRecord runs
        /// before the cache copies so the copy is linked to its render record first; shallow and
        /// auxObjectMask pass through unchanged.
        /// </summary>
        internal ModeRecord CopyInterval(TimeInterval dt, RenderRecord renderRecord, bool shallow, int auxObjectMask)
        {
            ModeRecord c = new ModeRecord(_modeType);
            c.CopyParameters(this, dt);

            if (AdditionalInputs.Count > 0)
            {
                c.ResetAdditionalInputs(AdditionalInputs.Count);
                for (int i = 0; i < AdditionalInputs.Count; i++)
                {
                    GeometryParamCollection param = c.AdditionalInputs[i];
                    param.CopyParameters(AdditionalInputs[i], dt);
                }
            }

            c.SetRenderRecord(renderRecord);
            RawInput.CopyInterval(dt, c.RawInput, shallow, true, auxObjectMask);
            ProcessingOutput.CopyInterval(dt, c.ProcessingOutput, shallow, true, auxObjectMask);

            return c;
        }

        internal void ParamRestoreComplete()
        {
            // Runs after restored parameters are in place, letting ColorMapAdapter upgrade color
            // map data for this mode and its record.
            ColorMapAdapter.Upgrade(GetRecord(), this);
        }

        internal override void MakeCallbackCache(TimeInterval interval)
        {
            // Builds the base callback cache, then repeats for both caches. RawInput must exist.
            base.MakeCallbackCache(interval);
            RawInput.MakeCallbackCache(interval);
            ProcessingOutput.MakeCallbackCache(interval);
        }

        internal void ReadFromFileFinished(bool onlyDataLoad)
        {
            // Only on a full read, not a data-only load, the stored RawDataBaseLine is copied into
            // expBaseLine within the Default category.
            if (!onlyDataLoad)
            {
                CopyParameter(ParamCategoryEnum.Default, RecordParams.RawDataBaseLine, ParamCategoryEnum.Default, RecordParams.expBaseLine);
            }
        }

        internal void SetRecallValidTo()
        {
            // Forwards to both caches. RawInput must exist.
            RawInput.SetRecallValidTo();
            ProcessingOutput.SetRecallValidTo();
        }

        internal override bool GetParamChangeTimes(RecordParams name, ref object value, bool onlyLast)
        {
            // Names in either routing list have their change times answered by RawInput; all other
            // names go to the base.
            if (_routeAcqSetParam.Contains(name))
                return RawInput.GetParamChangeTimes(name, ref value, onlyLast);
            else if (_routeToProcessCaches.Contains(name))
                return RawInput.GetParamChangeTimes(name, ref value, onlyLast);
            else
                return base.GetParamChangeTimes(name, ref value, onlyLast);
        }

        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            // Lookup order: the base first. Then mode-specific names, some taken straight from
            // RawInput. Then the mode-name flag. Then an override from RawInput for routed names.
            // Finally angle correction of VNyquist.
            bool found = false;
            value = null;

            if (base.OnGetParameter(name, input, out value, time)) found = true;

            if (!found)
            {
                found = true;
                RecordParams recordParam = ParamTypes.VerifyType(ParamTypes.ModeRecord, name);

                switch (recordParam)
                {
                    // AcqPipe related
                    case RecordParams.RawDataFocus:
                    // These return RawInput's answer directly, so nothing after the switch applies
                    // to them.
                    case RecordParams.ViewVolumeFrameRate:
                        return RawInput.OnGetParameter(name, input, out value, time);
                    case RecordParams.expDepthMin: // Update below
                        // RawInput's return value is ignored. This always reports found, with
                        // whatever value RawInput produced.
                        RawInput.OnGetParameter(RecordParams.expDepthMin, input, out value, time);
                        return true;
                    // Get from previous parameter
                    case RecordParams.LinearArrayImageType:
                    case RecordParams.CompoundNumberTableAcq:
                    case RecordParams.OtherTransmit:
                        return RawInput.OnGetParameter(name, input, out value, time);
                }

                // A name whose description equals this mode's name reads as true, which lets
                // callers test the mode through a parameter read. Any other unmatched name is not
                // found.
                if (VName.ToDesc(name) == _modeType.Name)
                {
                    value = true;
                }
                else found = false;
            }

            // For routed names, a value found in RawInput replaces anything found above and
            // returns at once, skipping the VNyquist correction.
            if (_routeToProcessCaches.Contains(name))
            {
                if (RawInput.OnGetParameter(name, input, out value, time))
                    return true;
            }

            // VNyquist is divided by cos of the stored Angle, which is read without a time
            // argument. At an angle of π/3 the factor is 2, so 0.5 becomes 1.0. A TimeInterval
            // value has both ends scaled.
            if (found)
            {
                bool angleCorrected = (name == RecordParams.VNyquist);
                if (angleCorrected)
                {
                    double correction = 1 / Math.Cos(GetDirectValue<double>(RecordParams.Angle, 0, true));
                    if (VarParam.Is<TimeInterval>(value))
                    {
                        TimeInterval p = (TimeInterval)value;
                        value = new TimeInterval(p.Start * correction, p.End * correction);
                    }
                    else
                    {
                        value = Convert.ToDouble(value) * correction;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Same order as the overload above, with the extra computed names below. The RawInput
        /// override is guarded against a null RawInput here.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            bool found = false;
            if (base.OnGetParameter(name, out value, time)) found = true;

            if (!found)
            {
                found = true;

                RecordParams recordParam = ParamTypes.VerifyType(ParamTypes.ModeRecord, name);

                switch (recordParam)
                {
                    // AcqPipe related
                    case RecordParams.RawDataFocus:
                    case RecordParams.ViewVolumeFrameRate:
                        return RawInput.OnGetParameter(name, out value, time);
                    case RecordParams.AcqSeq:
                    case RecordParams.ProcessSeq:
                        bool proc = name == RecordParams.ProcessSeq;
                        // ProcessSeq reports the last time held by this record, and AcqSeq the
                        // first.
                        value = proc ? LastTime.Time : FirstTime.Time;
                        break;
                    case RecordParams.Mode:
                        // Both Mode and ModeTypeName report the constructor's mode type, not
                        // Kind().
                        value = _modeType.Name;
                        break;
                    case RecordParams.ModeTypeName:
                        value = _modeType.Name;
                        break;
                    case RecordParams.DopplerBaseLine:
                        // The Doppler-only values below are not found for other modes, so the
                        // caller's default applies.
                        if (IsDoppler())
                        {
                            value = DopplerBaseline(time);
                        }
                        else found = false;
                        break;
                    case RecordParams.Range:
                        if (IsDoppler())
                        {
                            // Range is null when the interval has zero length, for example when
                            // DopplerSpeedInterval returns (0,0) inside the 80 to 100 degree band.
                            var interval = DopplerSpeedInterval(time, DopplerBaseline(time));
                            if (interval.Length() > 0)
                            {
                                value = interval;
                            }
                            else value = null;
                        }
                        else found = false;
                        break;
                    case RecordParams.VelocityInterval:
                        if (IsDoppler())
                        {
                            var interval = DopplerSpeedInterval(time, DopplerBaseline(time));
                            if (interval.Length() > 0) value = interval.Length();
                            else value = null;
                        }
                        else found = false;
                        break;
                    case RecordParams.Velocity:
                        if (IsDoppler())
                        {
                            // Velocity is VNyquist × VelocityScale / cos(Angle). For example,
                            // VNyquist 0.8, scale 1.5 and angle 0 give 1.2. Missing values read as
                            // 0, so the result is 0.
                            double velocityScale = GetDirectValue<double>(RecordParams.VelocityScale, time, 0, true);
                            double vNyquist = GetDirectValue<double>(RecordParams.VNyquist, time, 0, true);
                            double correction = 1 / Math.Cos(GetDirectValue<double>(RecordParams.Angle, 0, true));
                            value = vNyquist * velocityScale * correction;
                        }
                        else found = false;
                        break;
                    // For Doppler, depth is the length from DepthMin to DepthMax taken from
                    // RawInput. For flow, it is computed from the mean grid spacing and
                    // VDBIPosition below.
                    case RecordParams.Depth:
                        if (IsDoppler()) value = depthInterval(time).Length();
                        else if (IsFlow())
                        {
                            double vdbiPosition;
                            // A missing or zero VDBIPosition reports not found rather than
                            // dividing by zero.
                            if (!TryGetDirectValue<double>(RecordParams.VDBIPosition, time, out vdbiPosition))
                            {
                                return false;
                            }
                            double meanGridSpacing;
                            // The spacing is read without a time argument and defaults to NaN, so
                            // an absent spacing also reports not found.
                            if (double.IsNaN(meanGridSpacing = GetDirectValue(RecordParams.RawDataMeanGridSpacing, double.NaN, false)))
                            {
                                return false;
                            }
                            // The spacing is divided by 2√2 times the VDBIPosition. For example,
                            // spacing 0.4 and position 0.1 give 0.4 / 0.2828, about 1.414.
                            value = meanGridSpacing / (2 * Math.Sqrt(2) * vdbiPosition);
                        }
                        else found = false;
                        break;
                    case RecordParams.AmbiguousPosition:
                        // Uses the tissue sound speed from the owning Record and the PRF at the
                        // requested time, so a Record must be attached.
                        if (IsDoppler()) value = Algorithms.Algorithm.
                            CalculateAmbiguousPosition(GetRecord().GetDirectValue<double>(RecordParams.TissueSoundSpeed, 0, true), GetParameter(RecordParams.PRF, 0.0, time));
                        else found = false;
                        break;
                    case RecordParams.expDepthMax:
                        // Always reports found. The value is 0 when there is no RawInput;
                        // otherwise it is whatever RawInput produced, even if RawInput did not
                        // find it.
                        value = 0;
                        if (RawInput != null)
                        {
                            object h;
                            RawInput.OnGetParameter(RecordParams.expDepthMax, out h, time);
                            value = h;
                        }
                        return true;
                    default:
                        if (VName.ToDesc(name) == _modeType.Name)
                        {
                            value = true;
                        }
                        else found = false;
                        break;
                }
            }

            if (RawInput != null && _routeToProcessCaches.Contains(name))
            {
                if (RawInput.OnGetParameter(name, out value, time))
                {
                    // AsType read from RawInput is scaled by the number of inputs (additional sets
                    // plus the main one), unless the OTVF strategy is DO_NOT_COMBINE. For example,
                    // 3 additional sets make the factor 4, so a raw 2 becomes 8.0. The result is
                    // always a double.
                    if (name == RecordParams.AsType)
                    {
                        int m = AdditionalInputs.Count + 1;
                        if (GetParameter<OTVFStrategy>(RecordParams.MULTICHANNEL_OTVF_STRATEGY_TYPE, OTVFStrategy.COMBINE) == OTVFStrategy.DO_NOT_COMBINE)
                        {
                            m = 1;
                        }
                        value = Convert.ToDouble(value) * m;
                    }

                    return true;
                }
            }

            if (found)
            {
                bool angleCorrected = (name == RecordParams.VNyquist);
                if (angleCorrected)
                {
                    double correction = 1 / Math.Cos(GetDirectValue<double>(RecordParams.Angle, 0, true));
                    if (VarParam.Is<TimeInterval>(value))
                    {
                        TimeInterval p = (TimeInterval)value;
                        value = new TimeInterval(p.Start * correction, p.End * correction);
                    }
                    else
                    {
                        value = Convert.ToDouble(value) * correction;
                    }
                }
            }

            return found;
        }

        // PreTransfer
        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {

            // Names in the acquisition route skip type verification here and take RawInput's
            // status as the answer.
            if (_routeAcqSetParam.Contains(name))
            {
                return RawInput.OnSetParameter(name, value, time);
            }

            // Only names that VerifyType does not recognize for ModeRecord reach the base. A wrong
            // type gives WrongType, CursorPosTissue and AsType give Error, DimensionsTransmitted
            // gives NoChange, and any other recognized name is read-only.
            RecordParams recordParam = ParamTypes.VerifyType(ParamTypes.ModeRecord, name, value);
            switch (recordParam)
            {
                case RecordParams.NotFound:
                    break;
                case RecordParams.BadType:
                    return ParameterAccessStatus.WrongType;
                case RecordParams.CursorPosTissue:
                case RecordParams.AsType: return ParameterAccessStatus.Error;
                case RecordParams.DimensionsTransmitted:
                    return ParameterAccessStatus.NoChange;
                default:
                    return ParameterAccessStatus.ReadOnly;
            }
            // After a successful base write, a new RawDataFrameRate refreshes the sample size of
            // both caches, and DepthMargin is mirrored into ProcessingOutput.
            ParameterAccessStatus status = base.OnSetParameter(name, value, time);
            if (status != ParameterAccessStatus.NotFound)
            {
                if (name == RecordParams.RawDataFrameRate)
                {
                    RawInput.UpdateSampleSize();
                    ProcessingOutput.UpdateSampleSize();
                }
                else if (name == RecordParams.DepthMargin)
                {
                    // Copy to processed data.
                    ProcessingOutput.SetDirectValue(RecordParams.DepthMax, time, value, ValueInsertRuleEnum.RemoveEqual);
                }
                return status;
            }

            // Routed names unknown to the base are offered to RawInput, and its status is returned
            // when it is not NotFound.
            if (_routeToProcessCaches.Contains(name))
            {
                status = RawInput.OnSetParameter(name, value, time);
                if (status != ParameterAccessStatus.NotFound) return status;
            }

            return ParameterAccessStatus.NotFound;
        }

        /// <summary>
        /// Registers both caches and every render cache with the broadcaster. It descends into an
        /// item only when InsertItem accepts it. Always returns true.
        /// </summary>
        internal override bool GetBroadCastor(BroadCastor p)
        {
            if (InsertItem(p, RawInput))
            {
                RawInput.GetBroadCastor(p);
            }

            if (InsertItem(p, ProcessingOutput))
            {
                ProcessingOutput.GetBroadCastor(p);
            }

            if (RenderRecord != null)
            {
                for (int i = 0; i < RenderRecord.TotalRenderCaches(); i++)
                {
                    RenderCache c = RenderRecord.GetRenderCache(i);
                    if (InsertItem(p, c)) c.GetBroadCastor(p);
                }
            }

            return true;
        }

        protected override bool DoTransaction(Transaction transaction, TimeStamp time)
        {
            // A last-time stamp is replaced by the render record's transaction time, so a
            // RenderRecord must be attached. A null transaction goes straight to the base.
            if (time.IsLast()) time = RenderRecord.TransactionTime;
            if (transaction == null) return base.DoTransaction(transaction, time);

            bool success = true;
            bool acq = transaction.IsAcqTransaction();
            if (acq)
            {
                // Acquisition transactions for trace modes set up traces on the Record. Flow modes
                // instead recompute VNyquist from transmit frequency, PRF and tissue sound speed
                // at the transaction time.
                if (IsTrace()) success = Record.SetupTraces(transaction);
                else
                {
                    if (IsFlow())
                    {
                        double txFreq = transaction.Get<double>(RecordParams.BModeTransmitFrequency, 0);
                        double acousticVelocity = GetRecord().GetDirectValue<double>(RecordParams.TissueSoundSpeed, 0, true);
                        double prf = transaction.Get<double>(RecordParams.PRF, 0);
                        // VNyquist is recalculated only when both transmit frequency and PRF are
                        // above 1e-4. Otherwise the previous value stays in place.
                        if (txFreq > 0.0001 && prf > 0.0001)
                        {
                            double vNyquist = Algorithms.Algorithm.CalculateVNyquist(acousticVelocity, prf, txFreq);
                            SetDirectValue(RecordParams.VNyquist, time, vNyquist, ValueInsertRuleEnum.RemoveEqual);
                        }
                    }
                }
            }
            // FinishTransaction is evaluated first, so it always runs even after SetupTraces
            // failed. The overall result is false if either step failed.
            success = FinishTransaction(transaction, time) && success;
            return success;
        }

        /// <summary>
        /// Names without an entry in _updateMap get a broadcast Update with id Obj.
        /// </summary>
        internal override Update GetUpdate(RecordParams parameterName)
        {
            Update update;
            if (!_updateMap.TryGetValue(parameterName, out update))
            {
                update = new Update(UpdateIdEnum.Obj, null, BroadCastTypeEnum.BroadCast);
            }

            return update;
        }

        /// <summary>
        /// Builds the velocity interval from VNyquist, VOffset and the baseline, then applies the
        /// angle. With |angle| between 80 and 100 degrees, or between 260 and 280, the distance
        /// from π falls inside the band and the result is (0,0); 90 degrees gives 90 and is
        /// blanked. An angle near 0 is left as is. Otherwise both ends are divided by cos(angle),
        /// so 60 degrees doubles them and 170 degrees flips their sign.
        /// </summary>
        private TimeInterval DopplerSpeedInterval(TimeStamp time, double baseline, double angle)
        {
            TimeInterval interval = Alsaren.DataManager.Algorithms.Algorithm.CalculateVInterval(
                GetDirectValue<double>(RecordParams.VNyquist, time, 0, true),
                GetDirectValue<double>(RecordParams.VOffset, time, 0, true), baseline);
            double angleRound = Math.Abs(angle);
            if (Math.Abs(angleRound - Math.PI) > _maxAngleCorrectRad && Math.Abs(angleRound - Math.PI) < 1.7453292519943295)
                return new TimeInterval(0, 0);
            else
            {
                if (!angle.NearlyEqual(0))
                {
                    double correction = 1 / Math.Cos(angle);
                    interval = new TimeInterval(interval.Start.Time * correction, interval.End.Time * correction);
                }
                return interval;
            }
        }

        /// <summary>
        /// Reads the stored Angle, without a time argument, and delegates to the private overload.
        /// </summary>
        internal TimeInterval DopplerSpeedInterval(TimeStamp time, double baseline)
        {
            return DopplerSpeedInterval(time, baseline, GetDirectValue<double>(RecordParams.Angle, 0, true));
        }

        /// <summary>
        /// A baseline stored as a double is used as is. Otherwise the value is read as an integer
        /// sample index and normalized by (samples − 1): 255 with 256 samples gives 1.0, and 128
        /// gives about 0.502. With one sample the divisor is 0, and the double division yields
        /// infinity or NaN instead of throwing.
        /// </summary>
        internal double DopplerBaseline(TimeStamp time)
        {
            double bl = GetDirectValue<double>(RecordParams.BaseLine, time, double.NaN, true);
            if (!double.IsNaN(bl))
            {
                return bl;
            }
            else
            {
            	bl = GetDirectValue<int>(RecordParams.BaseLine, time, 0, true); // Doppler & M
            	return bl / (gridSize(time).Samples - 1);
            }
        }

        /// <summary>
        /// Stores each pair in both directions, so a lookup can start from either kind.
        /// </summary>
        private static void AddPair(ModeTypeBase a, ModeTypeBase b)
        {
            _convertibleKinds.Add(new KeyValuePair<ModeTypeBase, ModeTypeBase>(a, b));
            _convertibleKinds.Add(new KeyValuePair<ModeTypeBase, ModeTypeBase>(b, a));
        }

        /// <summary>
        /// The current time comes from the Record only when the Current flag is set. First and last
        /// always come from RawInput, whatever the flag.
        /// </summary>
        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType iType = TimeIntervalType.Union)
        {
            if ((flag & GetTimeFlag.Current) != 0) Record.GetTime(ref TimeStamp.Dummy, ref TimeStamp.Dummy, ref current, GetTimeFlag.Current);
            RawInput.GetTime(ref first, ref last, ref TimeStamp.Dummy, GetTimeFlag.FirstLast);
        }

        /// <summary>
        /// Takes the grid size from RawInput. A zero area, a negative X, or a negative Y for modes
        /// above one dimension only logs a warning; the size is returned unchanged.
        /// </summary>
        private IVector3D gridSize(TimeStamp t)
        {
            IVector3D gs = RawInput.GetGridSize(t);
            if (gs.Area() == 0 || gs.X < 0 || (Dimensions() > 1 && gs.Y < 0))
            {
                Logger.WriteLineWarning("grid size has problem!");
            }
            return gs;
        }

        /// <summary>
        /// Both ends default to 0 when missing.
        /// </summary>
        private TimeInterval depthInterval(TimeStamp t)
        {
            return new TimeInterval(RawInput.GetDirectValue<double>(RecordParams.DepthMin, t, 0, true),
                                    RawInput.GetDirectValue<double>(RecordParams.DepthMax, t, 0, true));
        }

        /// <summary>
        /// Routes to the base class's release path; derived classes may extend it.
        /// </summary>
        public virtual void Release()
        {
            ExecuteRelease();
        }

        internal string Dump(DumpEnum dumpLevel)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ModeRecord: {0}. processing cache: {1}", this, RawInput);

            return sb.ToString();
        }

        /// <summary>
        /// A dataId matching an additional set's AcqCallbackId updates that set. Any other id,
        /// including 0 for the main input, writes to this record's own parameters.
        /// </summary>
        public void SetParameter<T>(int dataId, RecordParams name, T value, TimeStamp time)
        {
            GeometryParamCollection child = AdditionalInputs.FirstOrDefault(x => x.AcqCallbackId == dataId);
            if (child != null)
            {
                child.Update(name, value, time);
            }
            else
            {
                SetParameter(name, (object)value, time);
            }
        }

        /// <summary>
        /// Returns false at once when there are no additional sets, even for the main input.
        /// MTAngle is served from the memo when it is present. The cast requires T to be double for
        /// MTAngle, or it throws InvalidCastException.
        /// </summary>
        public bool TryGetParameter<T>(int dataId, RecordParams name, out T value, TimeStamp time)
        {
            if (AdditionalInputs.Count == 0)
            {
                value = default(T);
                return false;
            }

            if (name == RecordParams.MTAngle)
            {
                double angle;
                if (_angleCache.TryGetValue(dataId, out angle))
                {
                    value = (T)(object)angle;
                    return true;
                }
            }

            bool found = false;
            value = default(T);
            // A matching set answers from its own parameter. Otherwise the record's Default
            // category is searched.
            GeometryParamCollection child = AdditionalInputs.FirstOrDefault(x => x.AcqCallbackId == dataId);
            if (child != null)
            {
                BuiltInParameter param = child.GetParamter(name);
                if (param != null)
                {
                    value = (T)param.GetValue(time);
                    found = true;
                }
            }
            else
            {
                found = this.TryGetParameter(name, out value, time, ParamCategoryEnum.Default);
            }

            // The first MTAngle found for an id is memoized under the lock. A later read with a
            // different value is logged as an error, and breaks into the debugger when
            // DebugBreaks/DMCriticalError is enabled.
            if (found && name == RecordParams.MTAngle)
            {
                lock (((ICollection)_angleCache).SyncRoot)
                {
                    double value1;
                    if (_angleCache.TryGetValue(dataId, out value1))
                    {
                        if (value1 != Convert.ToDouble(value))
                        {
                            Logger.WriteLineError("Not consistent angle value.");
                            if (ResourceManager.GetValue<bool>("DebugBreaks", "DMCriticalError", false))
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                        }
                    }
                    else
                    {
                        _angleCache.Add(dataId, Convert.ToDouble(value));
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// The list starts with id 0 for the main input, followed by each additional set's
        /// AcqCallbackId in order. A CompoundPosition from 1 to Count inserts a second 0 there. For
        /// example, sets 5 and 7 with position 2 give [0,5,0,7], and position 3 gives [0,5,7,0].
        /// </summary>
        public virtual IReadableList<int> GetTotalInputIds()
        {
            NotificationList<int> ids = new NotificationList<int>(null, 4) { 0 };
            foreach (GeometryParamCollection child in AdditionalInputs)
            {
                ids.Add(child.AcqCallbackId);
            }

            int position = GetParameter<int>(RecordParams.CompoundPosition, 0);
            if (position > 0 && position <= ids.Count)
            {
                ids.Insert(position, ids[0]);
            }

            return ids;
        }

        /// <summary>
        /// Returns the slot already mapped to this timestamp, or claims the next ring slot for it.
        /// The slot's memory is not touched here.
        /// </summary>
        public IntPtr CalculateMaskFramePtr(double timeStamp)
        {
            // Create buffer pool
            IntPtr emptyFreeFrameBuffer = IntPtr.Zero;

            lock (_maskLockObject)
            {
                if (_needleMaskFrameDictionary == null)
                {
                    _needleMaskFrameDictionary = new Dictionary<double, IntPtr>();
                }

                if (_needleMaskFrameBuf == null)
                {
                    _needleMaskFrameBuf = new NativeArray(OneMaskFrameSize * MaxHistoryMaskFrame);
                }

                // If current frame mask not allocated create it
                if (!_needleMaskFrameDictionary.ContainsKey(timeStamp))
                {
                    emptyFreeFrameBuffer = _needleMaskFrameBuf.Start + OneMaskFrameSize * _maskFrameIndex;

                    _maskFrameIndex++;
                    if (_maskFrameIndex >= MaxHistoryMaskFrame) _maskFrameIndex = 0;

                    // A timestamp not newer than every mapped one, such as time going backwards,
                    // drops all existing mappings before the new one is added. Example: keys 10
                    // and 20, then a new 15, leaves only 15.
                    if (_needleMaskFrameDictionary.Count > 0)
                    {
                        double maxTimeStamp = _needleMaskFrameDictionary.Keys.Max();
                        if (timeStamp <= maxTimeStamp)
                        {
                            _needleMaskFrameDictionary.Clear();
                        }
                    }

                    // At 9 entries the oldest is evicted, so a tenth add keeps the count at 9
                    // while the ring has 10 slots.
                    if (_needleMaskFrameDictionary.Count >= MaxHistoryMaskFrame - 1)
                    {
                        double minTimeStamp = _needleMaskFrameDictionary.Keys.Min();
                        _needleMaskFrameDictionary.Remove(minTimeStamp);
                    }

                    // allocate new one
                    _needleMaskFrameDictionary.Add(timeStamp, emptyFreeFrameBuffer);
                }
                else
                    emptyFreeFrameBuffer = _needleMaskFrameDictionary[timeStamp];
                _needleMaskDictionReseted = false;
            }

            return emptyFreeFrameBuffer;
        }

        /// <summary>
        /// Clears the mask mapping only if something was handed out since the last reset. The ring
        /// index keeps its position.
        /// </summary>
        public void ResetMaskFrameDictionary()
        {
            lock (_maskLockObject)
            {
                if (!_needleMaskDictionReseted)
                {
                    if (_needleMaskFrameDictionary != null)
                    {
                        _needleMaskFrameDictionary.Clear();
                    }

                    _needleMaskDictionReseted = true;
                }
            }
        }

        /// <summary>
        /// Lookup only: an unknown timestamp, or a pool never created, gives IntPtr.Zero and
        /// allocates nothing.
        /// </summary>
        public IntPtr GetNeedleMaskFramePtr(double timeStamp)
        {
            IntPtr emptyFreeFrameBuffer = IntPtr.Zero;

            lock (_maskLockObject)
            {
                if (_needleMaskFrameDictionary != null && _needleMaskFrameDictionary.ContainsKey(timeStamp))
                {
                    emptyFreeFrameBuffer = _needleMaskFrameDictionary[timeStamp];
                }
            }

            return emptyFreeFrameBuffer;
        }

        /// <summary>
        /// Same slot policy as CalculateMaskFramePtr, but the entry starts with PostProcessed false
        /// and no pointer is returned. A timestamp already present logs an error and keeps the
        /// existing entry without advancing the ring.
        /// </summary>
        public void AllocateConvexNeedleFramePtr(double timeStamp)
        {
            IntPtr emptyFreeFrameBuffer = IntPtr.Zero;
            lock (_maskLockObject)
            {
                if (_convexNeedleFrameDictionary == null)
                {
                    _convexNeedleFrameDictionary = new Dictionary<double, ConvexNeedleFrameContext>();
                }

                if (_convexNeedleFrameBuf == null)
                {
                    _convexNeedleFrameBuf = new NativeArray(OneMaskFrameSize * MaxHistoryMaskFrame);
                }

                // If current frame mask not allocated create it
                if (!_convexNeedleFrameDictionary.ContainsKey(timeStamp))
                {

                    emptyFreeFrameBuffer = _convexNeedleFrameBuf.Start + OneMaskFrameSize * _convexNeedleFrameIndex;

                    _convexNeedleFrameIndex++;
                    if (_convexNeedleFrameIndex >= MaxHistoryMaskFrame) _convexNeedleFrameIndex = 0;

                    if (_convexNeedleFrameDictionary.Count > 0)
                    {
                        double maxTimeStamp = _convexNeedleFrameDictionary.Keys.Max();
                        if (timeStamp <= maxTimeStamp)
                        {
                            _convexNeedleFrameDictionary.Clear();
                        }
                    }

                    if (_convexNeedleFrameDictionary.Count >= MaxHistoryMaskFrame - 1)
                    {
                        double minTimeStamp = _convexNeedleFrameDictionary.Keys.Min();
                        _convexNeedleFrameDictionary.Remove(minTimeStamp);
                    }

                    // allocate new one
                    _convexNeedleFrameDictionary.Add(timeStamp, new ConvexNeedleFrameContext(emptyFreeFrameBuffer, false));
                }
                else {
                    Logger.WriteLineError("AllocateConvexNeedleFramePtr is faled as the same time key is already existed");
                }

                _needleFrameDictionReseted = false;
            }
        }

        /// <summary>
        /// Clears the convex mapping only if a slot was allocated since the last reset.
        /// </summary>
        public void ResetConvexNeedleFrameDictionary()
        {
            lock (_maskLockObject)
            {
                if (!_needleFrameDictionReseted)
                {
                    if (_convexNeedleFrameDictionary != null)
                    {
                        _convexNeedleFrameDictionary.Clear();
                    }

                    _needleFrameDictionReseted = true;
                }
            }
        }

        /// <summary>
        /// Fetching a frame marks it PostProcessed, which makes it eligible as the previous frame
        /// for a later timestamp. Unknown timestamps give IntPtr.Zero.
        /// </summary>
        public IntPtr GetConvexNeedleFramePtr(double timeStamp)
        {
            IntPtr emptyFreeConvexNeedleFrameBuffer = IntPtr.Zero;
            lock (_maskLockObject)
            {
                if (_convexNeedleFrameDictionary != null && _convexNeedleFrameDictionary.ContainsKey(timeStamp))
                {
                    _convexNeedleFrameDictionary[timeStamp].PostProcessed = true;
                    emptyFreeConvexNeedleFrameBuffer = _convexNeedleFrameDictionary[timeStamp].NeedleFrameIntPtr;
                }
            }

            return emptyFreeConvexNeedleFrameBuffer;
        }

        /// <summary>
        /// Looks only at the nearest earlier timestamp. If that frame has not been fetched yet, the
        /// result is IntPtr.Zero, even when an older frame was. Example: keys 10, 20 and 30 with
        /// only 10 fetched; a query at 30 gives Zero.
        /// </summary>
        public IntPtr GetPreviousConvexNeedleFramePtr(double timeStamp)
        {
            IntPtr emptyFreeFrameBuffer = IntPtr.Zero;
            lock (_maskLockObject)
            {
                if (_convexNeedleFrameDictionary != null)
                {
                    var vs = from x in _convexNeedleFrameDictionary
                             where x.Key < timeStamp
                             select x;
                    if (vs.Any())
                    {
                        double m = vs.Max(y => y.Key);
                        if (_convexNeedleFrameDictionary.ContainsKey(m) && _convexNeedleFrameDictionary[m].PostProcessed)
                        {
                            emptyFreeFrameBuffer = _convexNeedleFrameDictionary[m].NeedleFrameIntPtr;
                        }
                    }
                }
            }

            return emptyFreeFrameBuffer;
        }

        /// <summary>
        /// True once any convex frame is mapped. It turns false again only after a reset, or after
        /// a backwards timestamp clears the dictionary.
        /// </summary>
        public bool IsExistConvexNeedleFrame()
        {
            bool isContained = false;
            lock (_maskLockObject)
            {
                if (_convexNeedleFrameDictionary != null && _convexNeedleFrameDictionary.Count > 0)
                {
                    isContained = true;
                }
            }

            return isContained;
        }

        /// <summary>
        /// Drops the angle memo and flushes every additional set, so cached angles cannot outlive
        /// the values they mirrored.
        /// </summary>
        protected override void SpecificFlush()
        {
            ClearAngleCache();

            foreach (GeometryParamCollection param in AdditionalInputs)
            {
                param.FlushParameters();
            }
        }

        protected void ClearAngleCache()
        {
            _angleCache.Clear();    // no lock, main thread
        }

        /// <summary>
        /// The base threshold is DopplerGate, default 2.5. When Correction is set, it is multiplied
        /// by VariableDiscontinuityFactor, default 6, giving 15 with both defaults.
        /// </summary>
        internal double GetDiscontinuityThreshold()
        {
            double threshold = GetDirectValue(RecordParams.DopplerGate, 2.5, false);
            bool continuty = GetDirectValue(RecordParams.Correction, false, false);
            if (continuty)
            {
                threshold *= ResourceManager.GetValue<int>("Product-GeneralSpecification", "VariableDiscontinuityFactor", 6);
            }
            return threshold;
        }

        /// <summary>
        /// Delegate type taking a mode record, parameter name, value and time. It returns a bool
        /// and passes back another value through newValue.
        /// </summary>
        public delegate bool SpecialParameterValuePickerFunc(ModeRecord modeRecord, RecordParams name, object value, TimeStamp time, out object newValue);
    }
}
