namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Processing stage of stored frame data.
    /// </summary>
    public enum PostProcessingStage
    {
        AcqData = 0,
        IOData = 1,
    }
}
