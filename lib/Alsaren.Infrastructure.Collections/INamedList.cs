namespace Alsaren.Infrastructure.Collections
{
    /// <summary>
    /// A readable list whose items can also be found by name.
    /// </summary>
    public interface INamedList<TKey, TValue> : IReadableList<TValue>
    {
        /// <summary>
        /// The item with that name; throws KeyNotFoundException when there is none.
        /// </summary>
        TValue this[TKey key] { get; }

        bool ContainsKey(TKey key);

        /// <summary>
        /// The item with that name, or default when there is none.
        /// </summary>
        TValue TryGetItem(TKey key);
    }
}
