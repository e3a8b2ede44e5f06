using System.Collections.Generic;

namespace Alsaren.Infrastructure.Collections
{
    /// <summary>
    /// A list that callers can read but not change.
    /// </summary>
    public interface IReadableList<T> : IReadOnlyList<T>
    {
        bool Contains(T item);

        int IndexOf(T item);
    }
}
