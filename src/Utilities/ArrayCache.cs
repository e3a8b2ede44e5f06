/*
 * Pools byte arrays behind a lock on the free list. Rent hands out the smallest pooled array at
 * least as long as asked and removes it from the pool, or allocates a new one on a miss. Return
 * puts an array back unless it is already pooled; when 16 are held, the incoming array only
 * displaces the smallest if it is longer. Take removes an array from the pool by reference so a
 * later Rent cannot hand it out.
 */
using System;
using System.Collections.Generic;

namespace Alsaren.DataManager.Utilities
{
    /// <summary>
    /// Pool of reusable arrays. Rent may hand out an array longer than asked for; Return gives it
    /// back for later Rents; Take withdraws an array that is kept for good.
    /// </summary>
    public sealed class ArrayCache
    {
        private const int MaxPooled = 16;

        public static readonly ArrayCache Byte = new ArrayCache();

        private readonly List<byte[]> _free = new List<byte[]>();

        public byte[] Rent(long length)
        {
            lock (_free)
            {
                int best = -1;
                for (int i = 0; i < _free.Count; i++)
                {
                    // Best fit: with pooled lengths 100, 64 and 256 and a request for 50, index 1
                    // (length 64) wins.
                    if (_free[i].Length >= length && (best < 0 || _free[i].Length < _free[best].Length)) best = i;
                }
                if (best >= 0)
                {
                    byte[] array = _free[best];
                    _free.RemoveAt(best);
                    return array;
                }
            }
            // A miss allocates exactly the requested length, outside the lock.
            return new byte[length];
        }

        public void Return(byte[] array)
        {
            if (array == null || array.Length == 0) return;
            lock (_free)
            {
                // The check is by reference, so one array returned twice is pooled once and cannot
                // reach two renters.
                if (_free.Exists(x => ReferenceEquals(x, array))) return;
                if (_free.Count >= MaxPooled)
                {
                    int smallest = 0;
                    for (int i = 1; i < _free.Count; i++)
                    {
                        if (_free[i].Length < _free[smallest].Length) smallest = i;
                    }
                    // Full-pool example: if the smallest pooled array is 32 bytes, a returned
                    // 16-byte array is dropped, while a 64-byte one replaces the 32-byte one.
                    if (_free[smallest].Length >= array.Length) return;
                    _free.RemoveAt(smallest);
                }
                _free.Add(array);
            }
        }

        public void Take(byte[] array)
        {
            lock (_free)
            {
                // Removes every pooled reference to the array; an array that is not pooled leaves
                // the list unchanged.
                _free.RemoveAll(x => ReferenceEquals(x, array));
            }
        }
    }
}
