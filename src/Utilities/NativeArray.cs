using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Alsaren.DataManager.Utilities
{
    /// <summary>
    /// A zeroed native buffer of Length bytes at Start, freed by Dispose (or by the finalizer when
    /// the owner forgot). A length of 0 holds no memory and Start is zero.
    /// </summary>
    public class NativeArray : IDisposable
    {
        private IntPtr _start;

        public NativeArray(long length)
        {
            Resize(length);
            Memory.NativeMemory.MemZero(_start, length);
        }

        ~NativeArray()
        {
            Release();
        }

        public IntPtr Start => _start;

        public long Length { get; private set; }

        /// <summary>
        /// Address of the byte at offset.
        /// </summary>
        public IntPtr Address(int offset)
        {
            return _start + offset;
        }

        /// <summary>
        /// Changes the size; the bytes up to the smaller size are kept, Start may move.
        /// </summary>
        public void Resize(long length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (length == Length) return;
            if (length == 0)
            {
                Release();
                return;
            }
            _start = _start == IntPtr.Zero
                ? Marshal.AllocHGlobal(new IntPtr(length))
                : Marshal.ReAllocHGlobal(_start, new IntPtr(length));
            Length = length;
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        private void Release()
        {
            IntPtr start = Interlocked.Exchange(ref _start, IntPtr.Zero);
            Length = 0;
            if (start != IntPtr.Zero) Marshal.FreeHGlobal(start);
        }
    }
}
