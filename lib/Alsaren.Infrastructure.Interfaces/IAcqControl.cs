namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// Marks the object that controls acquisition (the transfer manager) for the live queue
    /// processes it owns.
    /// </summary>
    public interface IAcqControl
    {
    }
}
