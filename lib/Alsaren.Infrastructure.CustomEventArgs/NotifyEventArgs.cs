using System;

namespace Alsaren.Infrastructure.CustomEventArgs
{
    /// <summary>
    /// Event data carrying one value, e.g. the new current frame.
    /// </summary>
    public class NotifyEventArgs<T> : EventArgs
    {
        public NotifyEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
