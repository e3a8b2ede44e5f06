/*
 * Gives the processing cache constants of type RecordParams, each an alias of a RecordParams
 * member. All but two keep the member's own name: WrongType stands for BadType and Direction for
 * RawInput_SampleType. Code written against DMParam and code written against RecordParams
 * therefore compare equal values under different names. Because these are const, the values are
 * copied into compiled callers, so renumbering RecordParams only reaches those callers after they
 * are rebuilt.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Names of the processing-cache parameters, with the VerifyType results under the names the
    /// processing cache reads them by.
    /// </summary>
    public static class DMParam
    {
        /// <summary>
        /// The two result codes head the list, outside the name order that the parameter names
        /// below follow.
        /// </summary>
        public const RecordParams NotFound = RecordParams.NotFound;
        /// <summary>
        /// A caller testing a result against WrongType is really testing against
        /// RecordParams.BadType, so the two names are interchangeable.
        /// </summary>
        public const RecordParams WrongType = RecordParams.BadType;
        /// <summary>
        /// From here on, the names are sorted ordinally, with upper case before lower case. Put a
        /// new name at its sorted place.
        /// </summary>
        public const RecordParams AcquisitionFramesPerSecone = RecordParams.AcquisitionFramesPerSecone;
        public const RecordParams BeamSpaceToProbe = RecordParams.BeamSpaceToProbe;
        public const RecordParams BeamSteering = RecordParams.BeamSteering;
        public const RecordParams BeamSteeringChange = RecordParams.BeamSteeringChange;
        /// <summary>
        /// BeamsNumber follows BeamSteeringChange because ordinal order puts the upper-case S of
        /// BeamSteering before the lower-case s of Beams.
        /// </summary>
        public const RecordParams BeamsNumber = RecordParams.BeamsNumber;
        public const RecordParams BottomOffset = RecordParams.BottomOffset;
        public const RecordParams CompensationImageFactor = RecordParams.CompensationImageFactor;
        public const RecordParams CompoundAngles = RecordParams.CompoundAngles;
        public const RecordParams CurrentModeType = RecordParams.CurrentModeType;
        public const RecordParams DepthChange = RecordParams.DepthChange;
        public const RecordParams DepthOffset = RecordParams.DepthOffset;
        public const RecordParams DepthRangeChange = RecordParams.DepthRangeChange;
        /// <summary>
        /// This shares its value with RecordParams.RawInput_SampleType, so one switch cannot use
        /// both names as case labels; the compiler rejects the duplicate value.
        /// </summary>
        public const RecordParams Direction = RecordParams.RawInput_SampleType; // the sample type, as VRD files store it
        public const RecordParams ElementPitch = RecordParams.ElementPitch;
        public const RecordParams FieldOfView = RecordParams.FieldOfView;
        public const RecordParams FlipHorizontal = RecordParams.FlipHorizontal;
        public const RecordParams FlipImageChange = RecordParams.FlipImageChange;
        public const RecordParams FlipVertical = RecordParams.FlipVertical;
        public const RecordParams FourDMode4AVisualEffects = RecordParams.FourDMode4AVisualEffects;
        public const RecordParams FourDVolumeAngle = RecordParams.FourDVolumeAngle;
        public const RecordParams FourDVolumeLines = RecordParams.FourDVolumeLines;
        public const RecordParams FrameRateChange = RecordParams.FrameRateChange;
        public const RecordParams GridSize = RecordParams.GridSize;
        public const RecordParams HeadingSampleNum = RecordParams.HeadingSampleNum;
        public const RecordParams IQSampleInterpolation = RecordParams.IQSampleInterpolation;
        public const RecordParams IQSampleInterpolationEnable = RecordParams.IQSampleInterpolationEnable;
        public const RecordParams ImageOrientation = RecordParams.ImageOrientation;
        public const RecordParams LineDensity = RecordParams.LineDensity;
        public const RecordParams LineDensityChange = RecordParams.LineDensityChange;
        /// <summary>
        /// OTVFFTrategySel sorts before Origin because upper-case T comes before lower-case r.
        /// </summary>
        public const RecordParams OTVFFTrategySel = RecordParams.OTVFFTrategySel;
        public const RecordParams Origin = RecordParams.Origin;
        public const RecordParams PrescanAngle = RecordParams.PrescanAngle;
        public const RecordParams PrescanDepth = RecordParams.PrescanDepth;
        public const RecordParams ProbeElements = RecordParams.ProbeElements;
        public const RecordParams ProbeRadius = RecordParams.ProbeRadius;
        public const RecordParams ProbeToBeamSpace = RecordParams.ProbeToBeamSpace;
        public const RecordParams ProbeToBeamSpaceNormal = RecordParams.ProbeToBeamSpaceNormal;
        public const RecordParams ResampleSize = RecordParams.ResampleSize;
        public const RecordParams RotateAngle = RecordParams.RotateAngle;
        public const RecordParams RotateImage = RecordParams.RotateImage;
        public const RecordParams SampleNumber = RecordParams.SampleNumber;
        public const RecordParams SampleSizeCZ = RecordParams.SampleSizeCZ;
        public const RecordParams ScanLineStart = RecordParams.ScanLineStart;
        public const RecordParams ScanLineStop = RecordParams.ScanLineStop;
        public const RecordParams SectorAngle = RecordParams.SectorAngle;
        public const RecordParams SectorEnd = RecordParams.SectorEnd;
        public const RecordParams SectorStart = RecordParams.SectorStart;
        public const RecordParams StartSample = RecordParams.StartSample;
        public const RecordParams SteerAngle = RecordParams.SteerAngle;
        public const RecordParams StopSample = RecordParams.StopSample;
        public const RecordParams SwapXY = RecordParams.SwapXY;
        public const RecordParams ThreeDFrameCount = RecordParams.ThreeDFrameCount;
        public const RecordParams ThreeDScanAngle = RecordParams.ThreeDScanAngle;
        public const RecordParams ThreeDScanMode = RecordParams.ThreeDScanMode;
        public const RecordParams ThreeDSweepSpeed = RecordParams.ThreeDSweepSpeed;
        public const RecordParams TopOffset = RecordParams.TopOffset;
        public const RecordParams TrapezoidalMode = RecordParams.TrapezoidalMode;
        public const RecordParams UserToProbePos = RecordParams.UserToProbePos;
        /// <summary>
        /// VCTDepth and VCTWidth come before VirtualApexX because upper-case C sorts before
        /// lower-case i.
        /// </summary>
        public const RecordParams VCTDepth = RecordParams.VCTDepth;
        public const RecordParams VCTWidth = RecordParams.VCTWidth;
        public const RecordParams VirtualApexX = RecordParams.VirtualApexX;
        public const RecordParams VirtualApexY = RecordParams.VirtualApexY;
        public const RecordParams WordsPerFrame = RecordParams.WordsPerFrame;
        public const RecordParams XSpacing = RecordParams.XSpacing;
        public const RecordParams YSpacing = RecordParams.YSpacing;
        /// <summary>
        /// A new alias can only name an existing RecordParams member, since the const initialiser
        /// must resolve at compile time.
        /// </summary>
        public const RecordParams Zoom = RecordParams.Zoom;
    }
}
