namespace Alsaren.Models.Base
{
    /// <summary>
    /// The host's probe manager, fetched through ServiceManager.
    /// </summary>
    public interface IProbeManager
    {
        ScanImage ScanImage { get; }
    }
}
