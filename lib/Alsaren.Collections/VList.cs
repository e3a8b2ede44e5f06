using System.Collections.Generic;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.Collections
{
    /// <summary>
    /// A List&lt;T&gt; that can be handed out as an IReadableList&lt;T&gt;.
    /// </summary>
    public class VList<T> : List<T>, IReadableList<T>
    {
    }
}
