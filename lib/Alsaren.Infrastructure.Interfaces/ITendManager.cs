namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// An optional host service telling whether the system runs in tend mode, which has its own
    /// live queue memory size.
    /// </summary>
    public interface ITendManager
    {
        bool IsTendMode { get; }
    }
}
