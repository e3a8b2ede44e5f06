namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Names a frame buffer answers itself, with the VerifyType results under the names the frame
    /// buffer reads them by: Redirect (not a frame-buffer name) and WrongPayloadType. The frame count,
    /// the index of the frame at a time and the time of a frame number are the names the cine asks
    /// a mode for.
    /// </summary>
    public static class WellKnownRecordParams
    {
        public const RecordParams Redirect = RecordParams.NotFound;
        public const RecordParams WrongPayloadType = RecordParams.BadType;
        public const RecordParams FrameCount = RecordParams.NumberOfFrames;
        public const RecordParams FrameIndex = RecordParams.CurrentFrameNo;
        public const RecordParams FrameTime = RecordParams.FrameNoList;
        public const RecordParams FrameTimes = RecordParams.FrameTimes;
        public const RecordParams FrameVectorIncrement = RecordParams.FrameVectorIncrement;
    }
}
