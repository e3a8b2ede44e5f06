/*
 * Holds a sequence of beam numbers as an int array, and adds IntPtr helpers that do address
 * arithmetic and comparisons through 64-bit integers.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Data
{
    internal class BeamSequence
    {
        /// <summary>
        /// One shared instance with an empty array; calling Resize on it changes the array seen by
        /// every holder.
        /// </summary>
        internal static BeamSequence Dummy = new BeamSequence(null);

        private int[] _beams;

        public int[] Beams => _beams;

        public BeamSequence(int[] values)
        {
            // A null input becomes an empty array, so Beams is never null.
            _beams = values ?? new int[0];
        }

        public void Resize(int newSize)
        {
            // Keeps the leading elements and fills new slots with zero, so [4,7] resized to 3
            // gives [4,7,0]. A negative size throws.
            Array.Resize(ref _beams, newSize);
        }

        public void Clear()
        {
        }
    }
        internal static class IntPtrExtension
        {
            /// <summary>
            /// Each result is built from a 64-bit value. In a 32-bit process, new IntPtr throws
            /// OverflowException when that value does not fit.
            /// </summary>
            public static IntPtr Add(this IntPtr ptr, long offset)
            {
                return new IntPtr(ptr.ToInt64() + offset);
            }

            public static bool GreaterOrEqualThan(this IntPtr ptr, IntPtr other)
            {
                return ptr.ToInt64() >= other.ToInt64();
            }

            public static bool SmallerOrEqualThan(this IntPtr ptr, IntPtr other)
            {
                return ptr.ToInt64() <= other.ToInt64();

            }

            public static bool GreaterThan(this IntPtr ptr, IntPtr other)
            {
                return ptr.ToInt64() > other.ToInt64();

            }

            public static bool SmallerThan(this IntPtr ptr, IntPtr other)
            {
                return ptr.ToInt64() < other.ToInt64();
            }

            public static IntPtr Subst(this IntPtr ptr, long offset)
            {
                return new IntPtr(ptr.ToInt64() - offset);
            }
            public static IntPtr Subst(this IntPtr ptr, IntPtr offset)
            {
                return new IntPtr(ptr.ToInt64() - offset.ToInt64());
            }

            public static bool Equals(this IntPtr ptr, long value)
            {
                return ptr.ToInt64() == value;
            }

            public static bool NotEquals(this IntPtr ptr, long value)
            {
                return !Equals(ptr, value);
            }
        }
}
