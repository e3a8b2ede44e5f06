/*
 * Holds parallel arrays of vector addresses, times and sizes for a set of time-stamped vectors.
 * One constructor allocates a single native block and slices it into equal vectors. The other
 * wraps addresses supplied by the caller. Dispose frees only the block that the first constructor
 * allocated. Empty is a shared zero-length instance.
 */
using System;
using Alsaren.DataManager.Utilities;

namespace Alsaren.DataManager.ImageBuffer
{
    public class TmLineBuffer : IDisposable
    {
        /// <summary>
        /// Shared zero-length instance that owns no native block.
        /// </summary>
        public static TmLineBuffer Empty = new TmLineBuffer(new IntPtr[0], new double[0], new int[0]);
        private readonly IntPtr[] _addresses;
        private double[] _times;
        private int[] _vectorSize;

        private NativeArray _dataBuffer;

        public double[] Times => _times;
        public IntPtr[] Vectors
        {
            get { return _addresses; }
        }

        public int[] VectorSize => _vectorSize;

        public TmLineBuffer(double[] times, int bytesPerVector)
        {
            _times = times;
            _dataBuffer = new NativeArray(times.Length * bytesPerVector);
            _addresses = new IntPtr[times.Length];
            _vectorSize = new int[times.Length];
            for (var i = 0; i < times.Length; i++)
            {
                // Vectors are laid out back to back. For example, with 128 bytes per vector,
                // vector 2 starts at offset 256.
                _addresses[i] = _dataBuffer.Address(i * bytesPerVector);
                _vectorSize[i] = bytesPerVector;
            }
        }

        public TmLineBuffer(IntPtr[] addressArray, double[] timeArray, int[] vectorSize)
        {
            if (addressArray == null || timeArray == null || vectorSize == null)
            {
                throw new ArgumentNullException();
            }

            // All three arrays must have one entry per vector.
            if (addressArray.Length != timeArray.Length || vectorSize.Length != timeArray.Length)
            {
                throw new ArgumentException(
                    $"address length:{addressArray.Length}, times:{timeArray.Length}");
            }

            // The arrays are stored as given, and no native block is owned, so Dispose frees
            // nothing here.
            _addresses = addressArray;
            _times = timeArray;
            _vectorSize = vectorSize;
        }

        public void Dispose()
        {
            if (_dataBuffer != null)
            {
                _dataBuffer.Dispose();
                // Nulled so a repeated Dispose does nothing.
                _dataBuffer = null;
            }
        }
    }
}
