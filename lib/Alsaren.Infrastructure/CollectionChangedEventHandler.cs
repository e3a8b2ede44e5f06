using System;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Raised by a NotificationList&lt;T&gt; after its content changed.
    /// </summary>
    public delegate void CollectionChangedEventHandler<T>(object sender, EventArgs e);
}
