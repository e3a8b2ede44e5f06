using System.Collections;

namespace Alsaren.DataManager.Utilities
{
    public static class Math2
    {
        /// <summary>
        /// Arrays are equal when their elements are; other values by Equals.
        /// </summary>
        public static bool ArrayAwareEquals(object a, object b)
        {
            if (a is IStructuralEquatable sa && b != null && a.GetType() == b.GetType())
            {
                return sa.Equals(b, StructuralComparisons.StructuralEqualityComparer);
            }
            return Equals(a, b);
        }

        /// <summary>
        /// -1 for a flipped direction, else 1.
        /// </summary>
        public static double ToReverted(bool reverted)
        {
            return reverted ? -1.0 : 1.0;
        }
    }
}
