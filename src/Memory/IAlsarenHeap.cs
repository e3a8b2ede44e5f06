using System;

namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// A private heap for large blocks; Dispose frees the blocks still allocated.
    /// </summary>
    public interface IAlsarenHeap : IDisposable
    {
        IntPtr Allocate(long size, object owner);

        void Deallocate(IntPtr address, long size);
    }
}
