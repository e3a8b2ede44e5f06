namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A lock object, held through MonitorWait.
    /// </summary>
    public sealed class MutexObject
    {
    }
}
