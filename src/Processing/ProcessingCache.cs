/*
 * Holds the processing data for one mode: a frame or line buffer, a cached grid size with the time
 * it was set, the sample type and its byte size, and the time-stamped parameter values kept by the
 * base cache. Parameter reads try the base cache first, then the buffer, then values this class
 * computes itself (geometry transforms, grid-derived counts), and last the owning ModeRecord for
 * routed names. Writes follow the same order. When this cache is the record's raw input, writes
 * also copy selected values to the processing output. Frame methods wrap the frame buffer, log
 * exceptions and return null or empty results, and use GeometryInfo entries in the update cache to
 * decide when each frame stops being valid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Buffer = Alsaren.DataManager.ImageBuffer.Buffer;

namespace Alsaren.DataManager.Processing
{
    public class ProcessingCache : DataCache
    {
        /// <summary>
        /// Shared 2048-element native array whose start address replaces any zero line address in
        /// GetVectors, so the built TmLineBuffer never holds IntPtr.Zero.
        /// </summary>
        private static readonly NativeArray DummyVector = new NativeArray(2048);
        /// <summary>
        /// Most recently set grid size and the time it applies from. When both parts are Zero,
        /// GetGridSize treats the size as unset and reads it from a frame instead.
        /// </summary>
        private readonly TimeElement<IVector3D> _lastestGridSize;

        /// <summary>
        /// Starts as None. GetSampleSize logs an error while it stays None, so SetSampleType or the
        /// Direction parameter must run before sizes are read.
        /// </summary>
        private SampleTypeEnum _sampleType = SampleTypeEnum.None;
        private int _sampleSize;
        /// <summary>
        /// Shared empty result that GetFrames returns when there is no data or an error occurs, so
        /// it never allocates on those paths.
        /// </summary>
        private static readonly Frame[] DummyFrames = new Frame[0];

        // definition of the built-in parameters
        internal static ParameterMeta[] BuiltIns = new[]
        {
            ParameterMeta.Create<bool>(DMParam.SwapXY, true, true),
            ParameterMeta.Create<bool>(DMParam.FourDMode4AVisualEffects, true, true),

            ParameterMeta.Create<double>(DMParam.FrameRateChange, true, false),
            ParameterMeta.Create<double>(DMParam.TopOffset, true, false),
            ParameterMeta.Create<double>(DMParam.BottomOffset, true, false),
            ParameterMeta.Create<double>(DMParam.StartSample, true, false),
            ParameterMeta.Create<double>(DMParam.StopSample, true, false),
            ParameterMeta.Create<int>(DMParam.ResampleSize, true, false),
            ParameterMeta.Create<DVector3D>(DMParam.Origin, true, false),
            ParameterMeta.Create<double>(DMParam.PrescanDepth, true, false),
            ParameterMeta.Create<double>(DMParam.DepthOffset, true, false),
            ParameterMeta.Create<double>(DMParam.PrescanAngle, true, false),
            ParameterMeta.Create<double>(DMParam.VCTWidth, true, false),
            ParameterMeta.Create<double>(DMParam.VCTDepth, true, false),
            ParameterMeta.Create<int>(DMParam.CompensationImageFactor, true, false),
            ParameterMeta.Create<double>(RecordParams.StartDepth, true, false),
            ParameterMeta.Create<double>(RecordParams.EndDepth, true, false),
            ParameterMeta.Create<double>(RecordParams.Width2D, true, false),
            ParameterMeta.Create<DVector3D>(RecordParams.Origo2D, true, false),
            ParameterMeta.Create<double>(RecordParams.RocX, true, false),
            ParameterMeta.Create<double>(RecordParams.RawInput_RawLineIncrement, false, false),
        };

        /// <summary>
        /// Names this cache does not store itself. Reads, writes and change-time queries for them
        /// are forwarded to ModeRecord when the local lookup reports NotFound.
        /// </summary>
        private static readonly List<RecordParams> _routeToModeRecord = new List<RecordParams>
        {
            DMParam.DepthRangeChange,
            DMParam.ProbeRadius,
            DMParam.SteerAngle,
            DMParam.HeadingSampleNum,
            DMParam.TrapezoidalMode,
            DMParam.ScanLineStart,
            DMParam.Zoom,
            DMParam.ScanLineStop,
            DMParam.ImageOrientation,
            DMParam.DepthChange,
            DMParam.CompoundAngles,
            DMParam.VirtualApexX,
            DMParam.VirtualApexY,
            DMParam.LineDensityChange,
            DMParam.LineDensity,
            DMParam.FlipImageChange,
            DMParam.FlipHorizontal,
            DMParam.FlipVertical,
            DMParam.RotateImage,
            DMParam.RotateAngle,
            DMParam.ProbeElements,
            DMParam.ElementPitch,
            DMParam.FieldOfView,
            DMParam.SectorAngle,
            DMParam.SectorStart,
            DMParam.SectorEnd,
            DMParam.BeamSteering,
            DMParam.BeamSteeringChange,
            DMParam.FourDVolumeAngle,
            DMParam.FourDVolumeLines,
            DMParam.ThreeDScanAngle,
            DMParam.ThreeDScanMode,
            DMParam.ThreeDFrameCount,
            DMParam.ThreeDSweepSpeed,
        };

        /// <summary>
        /// Names that, when changed on the raw-input cache, are also written to the record's
        /// ProcessingOutput. Only names that are also in BuiltInParams, or GridSize, actually pass
        /// the check in OnSetParameter.
        /// </summary>
        private static readonly List<RecordParams> _routeToDestination = new List<RecordParams>
        {
            DMParam.FrameRateChange,
            DMParam.SwapXY,
            DMParam.FourDMode4AVisualEffects,
            DMParam.TopOffset,
            DMParam.BottomOffset,
            DMParam.StartSample,
            DMParam.StopSample,
            DMParam.GridSize,
            DMParam.BeamsNumber,
            DMParam.SampleNumber,
            DMParam.Origin,
            DMParam.PrescanDepth,
            DMParam.DepthOffset,
            DMParam.AcquisitionFramesPerSecone,
            DMParam.PrescanAngle,
            DMParam.VCTWidth,
            DMParam.VCTDepth,
            DMParam.CompensationImageFactor,
        };

        /// <summary>
        /// Passes BuiltIns to the base so those names get typed storage. It then binds this cache
        /// to its ModeRecord and copies the record's kind as the initial ModeType.
        /// </summary>
        internal ProcessingCache(ModeRecord modeRecord)
            : base(BuiltIns)
        {
            // Checked before any member access, because ModeRecord is dereferenced on nearly every
            // parameter path.
            if (modeRecord == null) throw new ArgumentNullException("modeRecord");
            ModeRecord = modeRecord;
            ModeType = modeRecord.Kind();
            SetUpdateCacheKeeper(modeRecord);

            // Zero size at Zero time is the "unset" marker that makes the first GetGridSize call
            // read the size from a frame.
            _lastestGridSize = new TimeElement<IVector3D>(IVector3D.Zero, TimeStamp.Zero);
            // Both flags are built-ins, so they get an explicit starting value and reads never
            // fall back to a default.
            SetDirectValue(DMParam.SwapXY, false);
            SetDirectValue(DMParam.FourDMode4AVisualEffects, false);
        }

        /// <summary>
        /// The setter rejects any non-null buffer whose Owner is not already this cache. Callers
        /// must therefore construct or attach the buffer with this owner first. Assigning the same
        /// instance again is a no-op.
        /// </summary>
        internal Buffer Buffer
        {
            get { return _buffer; }
            set
            {
                if (_buffer != value)
                {
                    if (value != null && value.Owner != this) throw new InvalidOperationException("Owner of buffer shall be set in advance");
                    _buffer = value;
                }
            }
        }

        public ModeRecord ModeRecord { get; private set; }
        public ModeType ModeType { get; private set; }

        /// <summary>
        /// Resets only the timestamp and keeps the size. GetGridSize then returns the cached size
        /// for any query time not earlier than Zero instead of looking it up in a frame.
        /// </summary>
        protected override void SpecificFlush()
        {
            _lastestGridSize.Time = TimeStamp.Zero;
        }

        #region  -- copy & resample --

        /// <summary>
        /// Uses the cached size unless it is still unset (size and time both Zero) or the query
        /// predates the cached time. Because &amp;&amp; binds tighter than ||, either case falls
        /// back to the frame at that time. For LastTime the frame lookup skips the validTo check,
        /// so the newest frame is accepted.
        /// </summary>
        public IVector3D GetGridSize(TimeStamp time)
        {
            IVector3D ret = IVector3D.Zero;
            if (_lastestGridSize.Time == TimeStamp.Zero && _lastestGridSize.Element == IVector3D.Zero || time < _lastestGridSize.Time)
            {
                Frame frame = GetFrame(time, time != TimeStamp.LastTime);
                if (frame != null)
                {
                    ret = frame.GridSize;
                }
            }
            else
            {
                ret = _lastestGridSize.Element;
            }

            // A Zero result is still returned, but it is logged with ToString's mode name so
            // missing geometry can be traced.
            if (ret == IVector3D.Zero)
            {
                Logger.WriteLineWarning("GetGridSize at {0} from {1} returns Zero size.", time, this);
            }

            return ret;
        }

        /// <summary>
        /// IQ interpolation settings written through SetParamImpl. When enabled, they raise small
        /// sample counts in SetGridSize.
        /// </summary>
        private bool _iqSampleInterpolationEnable = false;
        private int[] _iqSampleInterpolationParams;

        /// <summary>
        /// Returns Ok only when the size actually changes. An error time is stored as Zero, and
        /// LastTime is resolved to CurrentTime, so the cache always holds a concrete timestamp.
        /// </summary>
        internal ParameterAccessStatus SetGridSize(IVector3D gridSize, TimeStamp time)
        {
            var ret = ParameterAccessStatus.NoChange;
            if (time.IsError()) time = TimeStamp.Zero;
            else if (time == TimeStamp.LastTime) time = CurrentTime;

            if (_lastestGridSize.Element != gridSize)
            {
                // With params {256, 512}, a grid of 128 samples is replaced by one built from 512
                // and the same beam count. A grid of 300 samples is kept, since 300 is not below
                // 256.
                if (_iqSampleInterpolationEnable && _iqSampleInterpolationParams.Length == 2 && gridSize.Samples < _iqSampleInterpolationParams[0])
                {
                    gridSize = new IVector3D(_iqSampleInterpolationParams[1], gridSize.Beams);
                }
                _lastestGridSize.set(gridSize, time);
                ret = ParameterAccessStatus.Ok;
            }
            else if (time < _lastestGridSize.Time)
            {
                _lastestGridSize.Time = time;
            }

            return ret;
        }

        public override Record GetRecord()
        {
            // The record comes from ModeRecord, so it is null only when ModeRecord is null.
            return ModeRecord == null ? null : ModeRecord.GetRecord();
        }

        internal override DataModelBase IsTimeMaster()
        {
            // ModeRecord is used as the time master for this cache.
            return ModeRecord;
        }

        private Buffer _buffer;

        /// <summary>
        /// The frame period in seconds is the reciprocal of the stored frame rate at that time, for
        /// example 25 fps gives 0.04.
        /// </summary>
        internal double GetFrameIncrement(TimeStamp time)
        {
            return 1 / GetFrameRate(time);
        }

        internal bool IsTissue()
        {
            return ModeType.IsTissue();
        }

        internal bool IsFlow()
        {
            return ModeType.IsFlow();
        }

        internal bool IsDoppler()
        {
            return ModeType.IsDoppler();
        }

        internal bool IsEcg()
        {
            return ModeType.IsEcg();
        }

        internal int Dimensions()
        {
            return ModeType.Dimensions();
        }

        /// <summary>
        /// Base cleanup runs first, then the buffer this cache owns is disposed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_buffer != null) _buffer.Dispose();
        }

        /// <summary>
        /// Reads the FrameRateChange built-in at that time. The default is 0.0 when nothing is
        /// stored.
        /// </summary>
        public double GetFrameRate(TimeStamp time)
        {
            return GetDirectValue(DMParam.FrameRateChange, time, 0.0, true);
        }

        /// <summary>
        /// Copies the mode type and sample settings directly so the target matches even if its own
        /// parameters were never set. The base copy then handles parameters and aux objects.
        /// </summary>
        internal ProcessingCache CopyInterval(TimeInterval dt, ProcessingCache target, bool shallow, bool copyData, int auxObjectMask)
        {
            target.ModeType = ModeType;
            target._sampleType = _sampleType;
            target._sampleSize = _sampleSize;
            CommonCopyInterval(dt, target, shallow, copyData, auxObjectMask);
            // Assigns the field directly, bypassing the Buffer setter's owner check. The buffer
            // copy is given the target, and it is copied only when copyData is requested.
            if (copyData && _buffer != null) target._buffer = _buffer.CopyInterval(dt, target, shallow);
            // Copying a subinterval can cut the frame sequence, so the target's discontinuity list
            // is recomputed from its own frames.
            if (target.GetFrameBuffer() != null) target.GetFrameBuffer().Discontinue.CalculateDiscontinuities();
            return target;
        }
        #endregion

        #region -- parameter access --

        //output only parameters, queried from buffer
        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            // Lookup order is base cache, then buffer, then the cases below. An earlier source
            // that answers hides later ones.
            if (base.OnGetParameter(name, input, out value, time)) return true;
            if (_buffer != null && _buffer.SpecificGet(name, input, out value, time)) return true;
            // VerifyType maps the name to the switch key. Names this cache does not handle fall
            // through to the final false.
            var innerName = ParamTypes.VerifyType(ParamTypes.ProcessingCache, name);

            switch (innerName)
            {
                case DMParam.Direction:
                    value = (int)_sampleType;
                    return true;
                // Reports the byte size cached by SetSampleType, cast to uint.
                case DMParam.SampleSizeCZ:
                    value = (uint)GetSampleSize();
                    return true;
                case DMParam.UserToProbePos:
                case DMParam.BeamSpaceToProbe:
                case DMParam.ProbeToBeamSpace:
                case DMParam.ProbeToBeamSpaceNormal:
                    // Geometry conversions take either a single DVector3D or a DVector3D array as
                    // input and build beam-level and probe-level geometry for the requested time.
                    var ret = false;

                    /////////////////////////////
                    // Point(Vector3D)
                    /////////////////////////////
                    if (input is DVector3D)
                    {
                        var pos = (DVector3D)input;
                        var point = default(DVector3D);
                        var bs = new BeamLevelGeometry(this, time, ModeType);
                        var ps = new ProbeLevelGeometry(this, time);

                        // UserToProbePos uses the beam-space-to-probe transform.
                        if (name == DMParam.UserToProbePos)
                        {
                            ret = bs.BeamSpaceToProbeSpace(ps, pos, ref point) == TransformResultEnum.Success;
                            value = point;
                        }
                        else if (name == DMParam.BeamSpaceToProbe || name == DMParam.ProbeToBeamSpace)
                        {
                            // Both directions go through the same call. The parameter name tells
                            // the beam geometry which way to convert.
                            ret = bs.ProbeSpaceToBeamSpace(name, ps, pos, ref point) == TransformResultEnum.Success;
                            value = point;
                        }
                        else if (name == DMParam.ProbeToBeamSpaceNormal)
                        {
                            double sampleRatio;
                            // The ratio is clamped to [0, 1], so 1.3 becomes 1 and -0.2 becomes 0.
                            // It is returned as a double, not a point.
                            ret = bs.CalculateSampleRadio(pos, out sampleRatio) == TransformResultEnum.Success;
                            value = Math.Max(0, Math.Min(1, sampleRatio));
                        }
                        else
                        {
                            return false;
                        }

                        if (!ret)
                        {
                            return false;
                        }
                    }

                    /////////////////////////////
                    // Point array (Vector3D[])
                    /////////////////////////////
                    else if (input is DVector3D[])
                    {
                        var pt = (DVector3D[])input;
                        // The result array is allocated up front with one slot per input point,
                        // and value points to it before the loop fills it.
                        value = new DVector3D[pt.Length];
                        var pos = (DVector3D[])value;
                        var bs = new BeamLevelGeometry(this, time, ModeType);
                        var ps = new ProbeLevelGeometry(this, time);
                        // With no beams in the grid, no point can be converted, so the whole
                        // request fails.
                        if (bs._gridSize.Beams == 0)
                        {
                            return false;
                        }

                        // Points are converted in order. The first failed conversion sets value to
                        // null and stops the loop, so a partial result is never returned.
                        for (int i = 0; i < pt.Length; i++)
                        {
                            DVector3D convertPoint = pt[i];
                            DVector3D tmpPos = pos[i];

                            if (name == DMParam.UserToProbePos)
                            {
                                ret = bs.BeamSpaceToProbeSpace(ps, convertPoint, ref tmpPos) == TransformResultEnum.Success;
                                if (ret)
                                {
                                    pos[i] = tmpPos;
                                }

                            }
                            else if (name == DMParam.BeamSpaceToProbe)
                            {
                                ret = bs.ProbeSpaceToBeamSpace(name, ps, convertPoint, ref tmpPos) == TransformResultEnum.Success;
                                if (ret)
                                {
                                    pos[i] = tmpPos;
                                    // Points that land on the grid border are replaced by (-1,
                                    // -1). X is checked against the sample range and Y against the
                                    // beam range. With 512 samples and 128 beams, a result of
                                    // (511, 40) becomes (-1, -1).
                                    if (tmpPos.X.Equals(0) || tmpPos.Y.Equals(0) || tmpPos.X.Equals(bs._gridSize.Samples - 1) || tmpPos.Y.Equals(bs._gridSize.Beams - 1))
                                    {
                                        pos[i] = new DVector3D(-1, -1);
                                    }
                                }
                            }
                            else if (name == DMParam.ProbeToBeamSpace)
                            {
                                ret = bs.ProbeSpaceToBeamSpace(name, ps, convertPoint, ref tmpPos) == TransformResultEnum.Success;
                                if (ret)
                                {
                                    pos[i] = tmpPos;
                                    // Same border marking as above, except that the last sample
                                    // index (X equal to Samples - 1) is accepted here.
                                    if (tmpPos.X.Equals(0) || tmpPos.Y.Equals(0) || tmpPos.Y.Equals(bs._gridSize.Beams - 1))
                                    {
                                        pos[i] = new DVector3D(-1, -1);
                                    }
                                }
                            }
                            else
                            {
                                // ProbeToBeamSpaceNormal has no array form and fails here.
                                return false;
                            }

                            if (!ret)
                            {
                                value = null;
                                break;
                            }
                        }

                        if (!ret)
                        {
                           
                            return false;
                        }

                    }
                    return true;
            }
            return false;
        }

        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            // Same order as the overload above: base, then buffer, then the cases below.
            if (base.OnGetParameter(name, out value, time)) return true;
            if (_buffer != null && _buffer.SpecificGet(name, ref value, time)) return true;

            var ret = true;
            var innerName = ParamTypes.VerifyType(ParamTypes.ProcessingCache, name);
            switch (innerName)
            {
                case DMParam.GridSize:
                    value = GetGridSize(time);
                    break;
                case DMParam.CurrentModeType:
                    value = ModeType.Name;
                    break;
                // Names VerifyType does not recognise are answered by ModeRecord only if they are
                // in the routed list. The record's own handler is tried first, then its general
                // TryGetParameter.
                case DMParam.NotFound:
                    if (_routeToModeRecord.Contains(name))
                    {
                        ret = ModeRecord.OnGetParameter(name, out value, time);
                        ret = ret || ModeRecord.TryGetParameter(name, out value, time, ParamCategoryEnum.None);
                    }
                    else ret = false;
                    break;
                default:
                    ret = false;
                    break;
                case DMParam.Direction:
                    value = (int)_sampleType;
                    break;
                case DMParam.SampleSizeCZ:
                    value = (uint)GetSampleSize();
                    break;
                // A grid with one dimension reports a single beam, whatever its Beams field holds.
                case DMParam.BeamsNumber:
                    var gridSize = GetGridSize(time);
                    value = gridSize.Dim > 1 ? gridSize.Beams : 1;
                    break;
                case DMParam.SampleNumber:
                    value = GetGridSize(time).Samples;
                    break;
                // Both names read the same stored frame rate.
                case DMParam.AcquisitionFramesPerSecone:
                case DMParam.FrameRateChange:
                    value = GetFrameRate(time);
                    break;
                // X and Y spacing are stored as the X and Y components of the Origin parameter.
                // Without a stored Origin, both read as 0.
                case DMParam.XSpacing:
                    var size = GetDirectValue(DMParam.Origin, time, DVector3D.Zero, true);
                    value = size.X;
                    break;
                case DMParam.YSpacing:
                    var size2 = GetDirectValue(DMParam.Origin, time, DVector3D.Zero, true);
                    value = size2.Y;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// The local write runs first. Forwarding happens only when that write changed something
        /// and this cache is the record's raw input, so values flow from raw input to processing
        /// output and never back.
        /// </summary>
        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {
            // set current cache
            var ret = SetParamImpl(name, value, time);

            // no need to forward if no change
            if (ret != ParameterAccessStatus.NoChange)
            {
                // set output only if it is raw
                if (ModeRecord.RawInput == this && _routeToDestination.Contains(name))
                {
                    // Limits forwarding to names the output also keeps as built-ins, plus
                    // GridSize, which this class stores separately.
                    if (BuiltInParams.ContainsKey(name) || name == DMParam.GridSize)
                    {
                        var output = ModeRecord.ProcessingOutput;

                        // Special for framerate, we need to multiply buffer size
                        if (name == DMParam.FrameRateChange)
                        {
                            // The output frame rate is the input rate times the number of inputs.
                            // With two additional inputs, 30 fps is forwarded as 90. With
                            // FrameInterleave the factor is forced to 1, so 30 is forwarded as 30.
                            // The value must be a boxed double for the cast to work.
                            var additional = ModeRecord.AdditionalInputs.Count + 1;
                            var otvflag = ModeRecord.GetParameter(DMParam.OTVFFTrategySel, OTVFStrategy.Bypass);
                            if (otvflag == OTVFStrategy.FrameInterleave)
                            {
                                additional = 1;
                            }
                            output.OnSetParameter(name, (double)value * additional, time);
                        }
                        else
                        {
                            output.OnSetParameter(name, value, time);
                        }
                    }
                }
            }
            return ret;
        }

        // set param to current processing cache without forwarding
        private ParameterAccessStatus SetParamImpl(RecordParams name, object value, TimeStamp time)
        {
            object input = value;
            switch (name)
            {
                case DMParam.GridSize:
                    return SetGridSize((IVector3D)value, time);
                // The sample size is derived from the sample type, so it cannot be written
                // directly.
                case DMParam.SampleSizeCZ:
                    throw new NotSupportedException();
                case DMParam.Direction:
                    {
                        // The value may be any type Convert.ToInt32 accepts. Ok is returned only
                        // when the sample type actually changes.
                        var type = (SampleTypeEnum)Convert.ToInt32(value);
                        return SetSampleType(type, (double)time) ? ParameterAccessStatus.Ok : ParameterAccessStatus.NoChange;
                    }
                // These two settings are stored as given and always report Ok, even when
                // unchanged. SetGridSize uses them only when enabled and the array has exactly two
                // entries.
                case DMParam.IQSampleInterpolation:
                    _iqSampleInterpolationParams = (int[])value;
                    return ParameterAccessStatus.Ok;
                case DMParam.IQSampleInterpolationEnable:
                    _iqSampleInterpolationEnable = (bool)value;
                    return ParameterAccessStatus.Ok;
            }

            // set value to current cache
            var ret = base.OnSetParameter(name, input, time);
            // NoChange from any layer is final and stops both the fallback and the forwarding in
            // OnSetParameter.
            if (ret == ParameterAccessStatus.NoChange) return ret;
            if (ret == ParameterAccessStatus.NotFound)
            {
                if (_buffer != null)
                {
                    ret = _buffer.SpecificSet(name, value, time);
                    if (ret == ParameterAccessStatus.NoChange) return ret;
                }
            }
            // From here, ret defaults to Ok. Each case below either overrides it or returns
            // directly.
            if (ret == ParameterAccessStatus.NotFound)
            {
                ret = ParameterAccessStatus.Ok;
                var innerName = ParamTypes.VerifyType(ParamTypes.ProcessingCache, name);
                switch (innerName)
                {
                    case DMParam.NotFound:
                        {
                            ret = ParameterAccessStatus.NotFound;
                            break;
                        }
                    case DMParam.WrongType:
                        {
                            return ParameterAccessStatus.WrongType;
                        }
                    case DMParam.AcquisitionFramesPerSecone:
                        {
                            // Single- or zero-dimension modes treat the acquisition rate as the
                            // frame rate. The full OnSetParameter is used, so the value is
                            // forwarded too. Higher-dimension modes ignore the acquisition rate.
                            if (ModeRecord.Dimensions() < 2)
                            {
                                ret = OnSetParameter(DMParam.FrameRateChange, input, time);
                            }
                            else
                            {
                                ret = ParameterAccessStatus.NoChange;
                            }
                            break;
                        }
                    case DMParam.BeamsNumber:
                    case DMParam.SampleNumber:
                        {
                            throw new NotSupportedException();
                        }
                    case DMParam.XSpacing:
                        {
                            // For Non-XY/Zero2X
                            var width = (double)value;
                            // The default X is width - 1, so when no Origin is stored it never
                            // equals width. For width 300, the default (299, 0, 0) gets X set to
                            // 300 and is stored. An Origin that already has X = 300 gives
                            // NoChange.
                            var vector = GetDirectValue(DMParam.Origin, time, new DVector3D(width - 1, 0, 0), false);
                            if (vector.X != width)
                            {
                                vector.X = width;
                                SetDirectValue(DMParam.Origin, time, vector, ValueInsertRuleEnum.RemoveEqual);
                                return ParameterAccessStatus.Ok;
                            }
                            else
                            {
                                return ParameterAccessStatus.NoChange;
                            }
                        }
                    case DMParam.YSpacing:
                        {
                            // For Non-XY/Zero2X
                            var height = (double)value;
                            // Same pattern as XSpacing, using Y. When no Origin is stored, the
                            // default Y of height - 1 always leads to a write.
                            var vector = GetDirectValue(DMParam.Origin, time, new DVector3D(0, height - 1, 0), false);
                            if (vector.Y != height)
                            {
                                vector.Y = height;
                                SetDirectValue(DMParam.Origin, time, vector, ValueInsertRuleEnum.RemoveEqual);
                                return ParameterAccessStatus.Ok;
                            }
                            else
                            {
                                return ParameterAccessStatus.NoChange;
                            }
                        }
                    case DMParam.WordsPerFrame:
                        {
                            throw new NotSupportedException();
                        }
                    case DMParam.CurrentModeType:
                        {
                            // A mode type change is allowed only if the (current, new) pair is in
                            // ModeRecord's list of convertible kinds. Any other pair returns Error
                            // and leaves ModeType as it was.
                            var newType = (ModeType)value;
                            if (ModeType == newType) ret = ParameterAccessStatus.NoChange;
                            else
                            {
                                var key = new KeyValuePair<ModeType, ModeType>(ModeType, newType);
                                var convert = ModeRecord._convertibleKinds.FindIndex(x => x.Key == key.Key && x.Value == key.Value);
                                if (convert < 0) { ret = ParameterAccessStatus.Error; }
                                else
                                {
                                    ModeType = newType;
                                    ret = ParameterAccessStatus.Ok;
                                }
                            }
                            break;
                        }
                    // A recognised name without a setter case is read-only for this cache.
                    default:
                        {
                            ret = ParameterAccessStatus.ReadOnly;
                            break;
                        }
                }
            }

            if (ret == ParameterAccessStatus.NotFound)
            {
                // route, hoooooooooo
                // 由上级模式调用
                if (_routeToModeRecord.Contains(name))
                {
                    // Only the NotFound case from VerifyType reaches here. Routed names are
                    // written on ModeRecord, and other unknown names stay NotFound.
                    ret = ModeRecord.InnerSetParameter(ParamCategoryEnum.None, name, input, time, false);
                }
            }
            return ret;
        }

        /// <summary>
        /// GridSize's last change time comes from the cached timestamp, but only for onlyLast
        /// queries. Other GridSize queries fall through to routing and the base.
        /// </summary>
        internal override bool GetParamChangeTimes(RecordParams name, ref object value, bool onlyLast)
        {
            if (name == DMParam.GridSize && onlyLast)
            {
                value = _lastestGridSize.Time;
                return true;
            }
            // The sample size and direction are reported as static: StaticTime alone, or as a
            // one-element array when all change times are requested.
            if (name == DMParam.SampleSizeCZ || name == DMParam.Direction)
            {
                if (onlyLast) value = TimeStamp.StaticTime;
                else
                {
                    var time = VarParam.AsArray(ref value, 1);
                    time[0] =(double)TimeStamp.StaticTime;
                }
                
                return true;
            }
            if (_routeToModeRecord.Contains(name)) return ModeRecord.GetParamChangeTimes(name, ref value, onlyLast);
            return base.GetParamChangeTimes(name, ref value, onlyLast);
        }

        /// <summary>
        /// Uses the record's mapped update for this parameter. Parameters without an entry get a
        /// new broadcast PpcAnaDM update.
        /// </summary>
        internal override Update GetUpdate(RecordParams parameterName)
        {
            Update update;
            if (!ModeRecord._updateMap.TryGetValue(parameterName, out update))
            {
                update = new Update(UpdateIdEnum.PpcAnaDM, null, BroadCastTypeEnum.BroadCast);
            }
            return update;
        }

        /// <summary>
        /// Walks the update cache in enumeration order under its lock. For each GeometryInfo entry
        /// it passes the previous such time (starting at FirstTime) and this entry's time to the
        /// frame buffer. Each call therefore covers the span between consecutive geometry changes.
        /// </summary>
        internal void SetRecallValidTo()
        {
            var uc = GetUpdateCache();
            var fb = GetFrameBuffer();
            if (fb != null)
            {
                lock (uc.SyncRoot)
                {
                    // *** Special for frames validity here: find here the validFrom of previous frame
                    var lastValidFrom = TimeStamp.FirstTime;
                    foreach (var entry in uc)
                    {
                        if (entry.Second.Contains(UpdateIdEnum.GeometryInfo))
                        {
                            fb.SetValidTo(lastValidFrom, entry.First, entry.First);
                            lastValidFrom = entry.First;
                        }
                    }
                }
            }
        }

        public TimeStamp[] GetFrameTimes(TimeStamp fromTime, TimeStamp toTime)
        {
            var fb = GetFrameBuffer();
            if (fb != null)
            {
                // Holding the frame buffer's lock keeps frames from being added or removed while
                // their times are collected.
                lock (fb.SyncRoot)
                {
                    return fb.GetFrameTimes(fromTime, toTime);
                }
            }
            // Without a frame buffer, an empty array is returned instead of null.
            return new TimeStamp[0];
        }

        #endregion

        #region -- frame & lines --

        /// <summary>
        /// Null when the buffer is missing or is not a LineBuffer.
        /// </summary>
        public LineBuffer GetLineBuffer()
        {
            return _buffer as LineBuffer;
        }

        /// <summary>
        /// Null when the buffer is missing or is not a FrameBuffer, which many callers here treat
        /// as "no frames".
        /// </summary>
        public FrameBuffer GetFrameBuffer()
        {
            return _buffer as FrameBuffer;
        }

        /// <summary>
        /// Flushes this cache and, when broadcasting, every ProcessingCache the broadcaster
        /// collects. It returns the original time of the last frame kept. If no frame is kept, it
        /// returns LastTime.
        /// </summary>
        internal TimeStamp FlushFrames(BroadCastTypeEnum propagate, FlushType flushType)
        {
            var timeRet = TimeStamp.LastTime;
            var objs = new BroadCastor(32) { this };
            if (propagate == BroadCastTypeEnum.BroadCast) GetBroadCastor(objs);
            for (int index = 0; index != objs.Count; ++index)
            {
                var ppc = objs.Get(index) as ProcessingCache;
                var fb = ppc == null ? null : ppc.GetFrameBuffer();
                if (fb != null)
                {

                    // inform data model
                    ppc.FlushUpdate(UpdateIdEnum.FrameBuffer, BroadCastTypeEnum.NoBroadCast, objs);
                    lock (fb.SyncRoot)
                    {
                        Frame lastFrame = null;
                        // KeepOne stops at one frame and FlushAll at zero. With 5 frames, KeepOne
                        // pops and releases 4.
                        while (fb.TotalFrames() > (flushType == FlushType.KeepOne ? 1 : 0))
                        {
                            lastFrame = fb.PopFrame();
                            Frame.Release(lastFrame);
                        }

                        lastFrame = fb.LastFrame();
                        // A kept frame has its time cleared and its validity set to ErrorTime, so
                        // it no longer matches any time query. Its old time is returned as the
                        // flush time.
                        if (lastFrame != null)
                        {
                            timeRet = lastFrame.GetTime();
                            lastFrame.SetTime(TimeStamp.Zero);
                            lastFrame.SetValidFrom(TimeStamp.ErrorTime);
                            lastFrame.SetValidTo(TimeStamp.ErrorTime);
                        }
                    }
                }
            }
            return timeRet;
        }

        protected internal override void GetTime(
            ref TimeStamp first,
            ref TimeStamp last,
            ref TimeStamp current,
            GetTimeFlag flag,
            TimeIntervalType timeIntervalType = TimeIntervalType.Union)
        {
            // The current time comes from the record. First and last come from the buffer, limited
            // to the First and Last bits of the flag.
            if ((flag & GetTimeFlag.Current) != 0 && GetRecord() != null) current = GetRecord().CurrentTime;
            if (_buffer != null) _buffer.GetTime(ref first, ref last, flag & GetTimeFlag.FirstLast, true);
            else
            {
                // Without a buffer, first = LastTime and last = FirstTime, an inverted range that
                // holds no time.
                if ((flag & GetTimeFlag.First) != 0) first = TimeStamp.LastTime;
                if ((flag & GetTimeFlag.Last) != 0) last = TimeStamp.FirstTime;
            }
        }

        /// <summary>
        /// Drops geometry parameters after changeTime, then re-checks the last frame's size against
        /// the remaining geometry and resets its validity.
        /// </summary>
        internal void RemoveGeomParamsAfter(TimeStamp changeTime, bool keepLast)
        {
            RemoveParamsAfter(changeTime, UpdateIdEnum.GeometryInfo, keepLast);
            var fb = GetFrameBuffer();
            var frame = fb == null ? null : fb.LastFrame();
            if (frame != null)
            {
                frame.CheckSize();
                var validTo = TimeStamp.FirstTime;
                // find the position to insert new entry
                var uc = GetUpdateCache();
                lock (uc.SyncRoot)
                {
                    var index = FindUpdateEntry(uc, changeTime, UpdateIdEnum.GeometryInfo);
                    // validTo stays FirstTime unless the found entry exists and lies strictly
                    // before changeTime, in which case its time is used.
                    if (index != uc.Count && uc[index].First < changeTime) validTo = uc[index].First;
                }
                fb.SetValidTo(validTo, TimeStamp.LastTime, TimeStamp.ErrorTime);
            }
        }

        /// <summary>
        /// Any exception from the frame buffer is logged and turned into a null frame. A missing
        /// frame buffer also gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Frame GetFrame(TimeStamp time, bool checkValidTo = true)
        {
            Frame frame = null;
            try
            {
                var fb = GetFrameBuffer();
                if (fb != null)
                {
                    frame = fb.GetFrame(time, checkValidTo);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("GetFrame(at:{0}) error: {1}", time, ex);
            }
            return frame;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Frame[] GetFrames(TimeInterval time)
        {
            try
            {
                // All early exits and failures return the shared empty array, never null.
                Frame[] frames = DummyFrames;
                if (Buffer == null || !Buffer.HasData())
                {
                    return frames;
                }
                var record = GetRecord();
                var fb = GetFrameBuffer();
                if (fb == null && record == null)
                {
                    throw new CallApiException("GetFrames({0}). buffer not exists", time);
                }
                var tTime = time;
                // Open ends are replaced by the buffer's real first and last times, so the
                // interval can be compared and passed on.
                if (tTime.Start == TimeStamp.FirstTime) tTime.Start = fb.GetFirstTime();
                if (tTime.End == TimeStamp.LastTime) tTime.End = fb.GetLastTime(true);
                // A start after the end, after resolving open ends, is rejected. The exception is
                // caught below and gives an empty result.
                if (tTime.End < tTime.Start)
                {
                    throw new CallApiException("GetFrames({0}). out of range", time);
                }
                frames = fb?.GetFrames(tTime, IntervalHandlingEnum.BeyondInterval, GeomChangeEnum.IgnoreGeomChanges) ?? frames;

                return frames;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("GetFrames failed. ex:{0}", ex);
                return DummyFrames;
            }
        }

        /// <summary>
        /// lineBuffer stays null when there is no data, the buffer ends before the requested start,
        /// no vectors are found, or an exception occurs. Only the exception message is logged.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void GetVectors(TimeInterval time, out TmLineBuffer lineBuffer, GeomChangeEnum geomChange = GeomChangeEnum.UseGeomChanges)
        {
            lineBuffer = null;

            try
            {
                var buffer = Buffer;
                if (buffer == null || !buffer.HasData())
                { return; }
                // Works on a fresh copy of the interval so the caller's value is not changed.
                var trueTime = new TimeInterval();
                trueTime.Set(time.Start, time.End);
                if (buffer.Time().End < trueTime.Start)
                { return; }

                var container = new VectorContainer();
                if (buffer.GetVectors(trueTime, container, IntervalHandlingEnum.BeyondInterval, geomChange) && container.Count > 0)
                {
                    int totalLines = container.Count;
                    var line = new IntPtr[totalLines];
                    var timeArray = new double[totalLines];
                    var vectorSize = new int[totalLines];
                    // Builds three parallel arrays, one entry per line: time, native address and
                    // vector size.
                    for (int i = 0; i < totalLines; i++)
                    {
                        timeArray[i] = (double)container[i].time;
                        line[i] = container[i].address;
                        if (line[i] == IntPtr.Zero)
                        {
                            line[i] = DummyVector.Address(0);
                        }
                        vectorSize[i] = container[i].VectorSize;
                    }

                    lineBuffer = new TmLineBuffer(line, timeArray, vectorSize);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("GetVectors failed. ex:{0}", ex.Message);
            }

        }

        /// <summary>
        /// Allocates a frame sized for the sample type. Its validTo is set to the first
        /// GeometryInfo update after dmTime, so the frame expires at the next geometry change. Any
        /// failure is logged and returns null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public Frame CreateFrame(TimeStamp dmTime, IVector3D gridSize, SampleTypeEnum sampleType)
        {
            try
            {
                var fb = GetFrameBuffer();
                if (fb == null)
                {
                    throw new InvalidOperationException("Frame buffer not found.");
                }
                var size = SampleSizeFromType(sampleType);
                var frame = fb.AllocateFrame(dmTime, gridSize, size, sampleType);
                if (frame == null)
                {
                    throw new InvalidOperationException(string.Format("CreateFrame({0},{1}) failed.", dmTime, gridSize));
                }
                // set frame valid to filed
                var uc = GetUpdateCache();
                lock (uc.SyncRoot)
                {
                    var index = FindUpdateEntryAfter(uc, dmTime, UpdateIdEnum.GeometryInfo);
                    // With no later geometry change, validTo is left as AllocateFrame set it.
                    if (index < uc.Count) frame.SetValidTo(uc[index].First);
                }

                // A 2D size mismatch is only logged, and the frame is still returned.
                if (gridSize.Dim == 2)
                {
                    if (frame.GridSize != gridSize)
                    {
                        Logger.WriteLineError("Create frame with inconsistent size, expect:{0}, actual:{1}", gridSize, frame.GridSize);
                    }
                }
                return frame;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("CreateFrame failed. ex:{0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Public wrapper that flushes every frame in this cache and in its broadcast peers.
        /// Exceptions are logged, not thrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void ExecuteFlushFrames()
        {
            try
            {
                FlushFrames(BroadCastTypeEnum.BroadCast, FlushType.FlushAll);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError("FlashFrames Failed, error:{0}.", ex);
            }
        }

        /// <summary>
        /// Exceptions are suppressed at this level, but the method has no try block, so exceptions
        /// from the calls below still propagate.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Callback of external DLL must not throw exception")]
        public int SampleSizeFromType(SampleTypeEnum sampleType)
        {
            int biLinesPerScanLine = 1;
            // For these two sample types only, the size also depends on the record's current
            // LineDensity (default 1). That value is passed on as lines per scan line.
            if ((int)sampleType == 1002 || (int)sampleType == 1007)
            {
                biLinesPerScanLine = ModeRecord.GetDirectValue(
                    DMParam.LineDensity,
                    TimeStamp.LastTime,
                    1,
                    true);
            }
            return DataPostProcess.SampleSizeFromType(sampleType, biLinesPerScanLine);
        }

        /// <summary>
        /// Only the two line-density-dependent types are recomputed, because the size of every
        /// other type stays the same after SetSampleType.
        /// </summary>
        internal void UpdateSampleSize()
        {
            if ((int)_sampleType == 1002 || (int)_sampleType == 1007)
            {
                _sampleSize = SampleSizeFromType(_sampleType);
            }
        }

        /// <summary>
        /// Recomputes the cached size whenever the type changes and reports whether it changed.
        /// Setting the same type again leaves the size untouched.
        /// </summary>
        public bool SetSampleType(SampleTypeEnum sampleType, double time = 1e21)
        {
            if (sampleType != _sampleType)
            {
                _sampleType = sampleType;
                _sampleSize = SampleSizeFromType(sampleType);
                return true;
            }
            return false;
        }

        public int GetSampleSize()
        {
            // A None type is logged, and it can break into an attached debugger when the
            // DebugBreaks/DMCriticalError resource is true. The stored size is still returned.
            if (_sampleType == SampleTypeEnum.None)
            {
                Logger.WriteLineError("DM Debug break 4");
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {
                    Debugger.Break();
                }
            }
            return _sampleSize;
        }

        /// <summary>
        /// Zero when there is no frame buffer.
        /// </summary>
        public int GetTotalFramesCount()
        {
            var fb = GetFrameBuffer();
            if (fb == null)
            {
                return 0;
            }

            return fb.TotalFrames();
        }

        /// <summary>
        /// Indices outside 0 to TotalFrames - 1, or a missing frame buffer, give ErrorTime instead
        /// of an exception.
        /// </summary>
        public TimeStamp GetFrameTime(int frameNo)
        {
            var bf = GetFrameBuffer();
            if (bf == null || frameNo < 0 || frameNo >= bf.TotalFrames())
            {
                return TimeStamp.ErrorTime;
            }

            return bf.Frames[frameNo].FrameTime;
        }

        #endregion

        /// <summary>
        /// Names the cache by mode type and role, for example "&lt;mode&gt;_RawInput", which makes
        /// the log lines above readable.
        /// </summary>
        public override string ToString()
        {
            var io = ModeRecord.RawInput == this ? "RawInput" : "ProcessingOutput";
            return string.Format("{0}_{1}",ModeType, io);
        }
    }
}
