namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Order in which a VDispatcher runs queued work: higher values first.
    /// </summary>
    public enum VDispatcherPriority
    {
        Background = 4,
        Normal = 9,
        Send = 10
    }
}
