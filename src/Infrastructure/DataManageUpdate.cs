namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Update ids of the frame data flow.
    /// </summary>
    public static class DataManageUpdate
    {
        public const UpdateIdEnum RawframeEvent = UpdateIdEnum.RawframeEvent;
        public const UpdateIdEnum ProcessFrame = UpdateIdEnum.ProcessFrame;
    }
}
