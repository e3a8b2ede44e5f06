namespace Alsaren.Infrastructure.Collections
{
    /// <summary>
    /// An object that a NamedList finds by its name.
    /// </summary>
    public interface INamedObject<TKey>
    {
        TKey Name { get; }
    }
}
