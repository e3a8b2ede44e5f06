/*
 * Holds one frame's sample data together with its grid size, vector increment and time. The data
 * is held in one of three ways: by referencing a frame's memory, by copying it into owned native
 * memory, or by pinning a byte array loaded from serialized form. ToBytes writes a header and then
 * the copied data into a rented array. LoadFrom reads that header back and pins the same array, so
 * FrameData points just past the header. Only instances built with copyData true can be
 * serialized.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using NativeMemory = Alsaren.DataManager.Memory.NativeMemory;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.ImageBuffer
{
    public class FrameCache : IDisposable
    {
        /// <summary>
        /// Rents a byte array from ArrayCache and gives it back on Dispose; a length of zero or
        /// less rents nothing and leaves Array null.
        /// </summary>
        private class ArrayRenter : IDisposable
        {
            private byte[] _array;

            public byte[] Array => _array;

            public ArrayRenter(long length)
            {
                if (length > 0) _array = ArrayCache.Byte.Rent((uint)length);
            }

            public void Dispose()
            {
                if (_array != null)
                {
                    ArrayCache.Byte.Return(_array);
                    _array = null;
                }
            }
        }

        /// <summary>
        /// Byte offset where the sample data starts in the serialized form; the header fields
        /// written by ToBytes fit within it, and LoadFrom uses the same offset.
        /// </summary>
        internal const int HeaderLength = 48;

        private GCHandle _pinnedArray;
        private readonly NativeArray _nativeArray;
        private IntPtr _data;

        private readonly Frame _frame;

        private bool _disposed;

        public IVector3D GridSize { get; private set; }

        public TimeStamp FrameTime { get; set; }

        public int VectorIncrement { get; private set; }

        public IntPtr FrameData => _data;

        /// <summary>
        /// Pins the whole array instead of copying it, so the address past the header stays valid
        /// until Dispose frees the handle.
        /// </summary>
        private FrameCache(byte[] data, IVector3D gridSize, int vectorInc, TimeStamp frameTime)
        {
            _pinnedArray = GCHandle.Alloc(data, GCHandleType.Pinned);
            _data = Marshal.UnsafeAddrOfPinnedArrayElement(data, HeaderLength);
            GridSize = gridSize;
            VectorIncrement = vectorInc;
            FrameTime = frameTime;
        }

        /// <summary>
        /// With copyData, the frame's allocated bytes are copied into owned native memory and the
        /// frame is not kept; otherwise the frame is kept and is disposed along with this cache.
        /// </summary>
        public FrameCache(Frame frame, bool copyData)
        {
            if (copyData)
            {
                _nativeArray = new NativeArray(frame.AllocatedSize());
                _data = _nativeArray.Start;
                NativeMemory.Copy(_data, frame.FrameAddress(), _nativeArray.Length);
            }
            else
            {
                _frame = frame;
                _data = _frame.FrameAddress();
            }

            GridSize = frame.GridSize;
            VectorIncrement = frame.VectorIncrement;
            FrameTime = frame.FrameTime;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Cleared first so FrameData no longer points into memory that is released below.
            _data = IntPtr.Zero;

            if (_pinnedArray.IsAllocated)
                _pinnedArray.Free();

            if (_nativeArray != null)
                _nativeArray.Dispose();

            if (_frame != null)
                ((IDisposable)_frame).Dispose();

            GridSize = IVector3D.Zero;
            FrameTime = TimeStamp.ErrorTime;
        }

        /// <summary>
        /// The caller must dispose the returned object to give the rented array back; on failure,
        /// content is empty and the returned renter holds nothing.
        /// </summary>
        public IDisposable ToBytes(out byte[] content)
        {
            if (_disposed || _nativeArray == null)
            {
                Logger.WriteLineError("FrameCache.ToBytes failed.");
                content = Array.Empty<byte>();
                return new ArrayRenter(0);
            }

            ArrayRenter renter = new ArrayRenter(_nativeArray.Length + HeaderLength);
            content = renter.Array;

            using (MemoryStream ms = new MemoryStream(content))
            {
                using (BinaryWriter br = new BinaryWriter(ms))
                {
                    br.Write(GridSize.X);
                    br.Write(GridSize.Y);
                    br.Write(GridSize.Z);
                    br.Write(GridSize.Dim);

                    br.Write(FrameTime.Time);
                    br.Write(VectorIncrement);
                    br.Write(_nativeArray.Length);
                }
            }

            // The data goes at HeaderLength no matter how many header bytes were written before
            // it.
            Marshal.Copy(_nativeArray.Start, content, HeaderLength, (int)_nativeArray.Length);

            return renter;
        }

        public static FrameCache LoadFrom(byte[] data)
        {
            FrameCache result;
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // Reads the fields in the order ToBytes wrote them; the stored data length is
                    // not read back, and the data is taken to start at HeaderLength.
                    IVector3D gridSize = new IVector3D(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    double frameTimeValue = br.ReadDouble();
                    int frameVecInc = br.ReadInt32();

                    result = new FrameCache(data, gridSize, frameVecInc, new TimeStamp(frameTimeValue));
                }
            }
            return result;
        }
    }
}
