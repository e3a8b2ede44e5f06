namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Names a frame buffer answers itself, with the VerifyType results under the names the frame
    /// buffer reads them by: Redirect (not a frame-buffer name) and WrongPayloadType.
    /// </summary>
    public static class WellKnownRecordParams
    {
        public const RecordParams Redirect = RecordParams.NotFound;
        public const RecordParams WrongPayloadType = RecordParams.BadType;
        public const RecordParams FrameCount = RecordParams.FrameCount;
        public const RecordParams FrameIndex = RecordParams.FrameIndex;
        public const RecordParams FrameTime = RecordParams.FrameTime;
        public const RecordParams FrameTimes = RecordParams.FrameTimes;
        public const RecordParams FrameVectorIncrement = RecordParams.FrameVectorIncrement;
    }
}
