namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// The render data of one display unit, with an id that the client attaches to it.
    /// </summary>
    public interface IRenderCache
    {
        string Description { get; }
        void SetClientId(object id);
        object GetClientId();
    }
}
