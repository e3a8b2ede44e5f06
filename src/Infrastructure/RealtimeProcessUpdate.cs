namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Update ids of the real-time processing threads.
    /// </summary>
    public static class RealtimeProcessUpdate
    {
        public const UpdateIdEnum ThreadedProcessQuery = UpdateIdEnum.ThreadedProcessQuery;
    }
}
