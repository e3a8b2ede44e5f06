using System;

namespace Alsaren.DataManager.Threads
{
    /// <summary>
    /// A held lock, released by Dispose.
    /// </summary>
    public interface IWaitFor : IDisposable
    {
    }
}
