/*
 * Hands out zeroed native blocks from Marshal.AllocHGlobal and records each live block's address
 * and requested size under one lock. Deallocate checks that record before releasing a block,
 * VerifyHeap only checks and logs, and Dispose releases whatever is still recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// Named native heap: zeroed blocks from the process heap, with their sizes kept so that a
    /// free of a foreign block or with a wrong size is caught and logged instead of done.
    /// </summary>
    internal sealed class AlsarenHeap : ISharedMemory, IAlsarenHeap
    {
        private readonly string _name;
        /// <summary>
        /// Maps each live block's address to the size the caller asked for, not the one-byte
        /// minimum actually reserved.
        /// </summary>
        private readonly Dictionary<IntPtr, long> _blocks = new Dictionary<IntPtr, long>();
        /// <summary>
        /// The sum of the requested sizes of all live blocks, which Dump reports.
        /// </summary>
        private long _bytes;

        public AlsarenHeap(string name)
        {
            _name = name;
        }

        public IntPtr Allocate(int size, object owner = null)
        {
            return Allocate((long)size, owner);
        }

        public IntPtr Allocate(long size, object owner)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            // A zero-byte request still reserves one byte, so each call gets its own address to
            // key the record by.
            IntPtr address = Marshal.AllocHGlobal(new IntPtr(Math.Max(size, 1)));
            NativeMemory.MemZero(address, size);
            lock (_blocks)
            {
                _blocks.Add(address, size);
                _bytes += size;
            }
            return address;
        }

        public void Free(IntPtr address, int size)
        {
            Deallocate(address, size);
        }

        public void Deallocate(IntPtr address, long size)
        {
            if (address == IntPtr.Zero) return;
            lock (_blocks)
            {
                if (!_blocks.TryGetValue(address, out long allocated))
                {
                    // An unknown address is logged and left alone, and it is never passed to
                    // FreeHGlobal.
                    Logger.WriteLineError("Heap {0}: free of unknown block 0x{1:X}.", _name, address.ToInt64());
                    return;
                }
                if (allocated != size)
                {
                    // A wrong size is only logged. The block is still freed, and the recorded
                    // size, not the given one, is subtracted.
                    Logger.WriteLineError("Heap {0}: block 0x{1:X} of {2} bytes freed as {3} bytes.", _name, address.ToInt64(), allocated, size);
                }
                _blocks.Remove(address);
                _bytes -= allocated;
            }
            // The block is released after the lock is left. Its entry is already gone, so a second
            // free of the same address is caught as unknown.
            Marshal.FreeHGlobal(address);
        }

        public void VerifyHeap(IntPtr address, int size, string where)
        {
            long allocated;
            bool known;
            lock (_blocks)
            {
                known = _blocks.TryGetValue(address, out allocated);
            }
            if (!known || allocated != size)
            {
                Logger.WriteLineError("Heap {0}: {1} found block 0x{2:X} of {3} bytes, expected {4}.", _name, where, address.ToInt64(), known ? allocated : -1, size);
            }
        }

        public void Dump()
        {
            lock (_blocks)
            {
                // For example, 3,145,728 bytes in use prints as 3.0 MB.
                Logger.ForceWriteLine("Heap {0}: {1} blocks, {2:F1} MB in use.", _name, _blocks.Count, _bytes / (1024.0 * 1024.0));
            }
        }

        public void Dispose()
        {
            lock (_blocks)
            {
                // Releases every live block without logging, so any addresses callers still hold
                // are invalid afterwards.
                foreach (IntPtr address in _blocks.Keys)
                {
                    Marshal.FreeHGlobal(address);
                }
                _blocks.Clear();
                _bytes = 0;
            }
        }
    }
}
