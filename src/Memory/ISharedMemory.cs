using System;

namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// Allocator of native blocks for frames and stored data. A block is freed with the size it
    /// was allocated with.
    /// </summary>
    public interface ISharedMemory
    {
        IntPtr Allocate(int size, object owner = null);

        void Free(IntPtr address, int size);

        /// <summary>
        /// Logs an error when the block is not one of this allocator's, or has another size.
        /// </summary>
        void VerifyHeap(IntPtr address, int size, string where);

        /// <summary>
        /// Logs the number and total size of the blocks in use.
        /// </summary>
        void Dump();
    }
}
