using System;
using System.Collections.Generic;

namespace Alsaren.DataManager.Process.ProcessUnits
{
    /// <summary>
    /// Two items are equal when they have the same name and the same options in the same order.
    /// </summary>
    internal class ProcessUnitItemComparer : IEqualityComparer<ProcessUnitItem>
    {
        /// <summary>
        ///     Instance of <see cref="ProcessUnitItemComparer" />
        /// </summary>
        public static readonly ProcessUnitItemComparer Instance = new ProcessUnitItemComparer();

        private ProcessUnitItemComparer()
        {
        }

        #region Implementation of IEqualityComparer<in ProcessUnitItem>

        /// <summary>
        ///     Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        /// <returns>true if x and y are equal; otherwise, false.</returns>
        public bool Equals(ProcessUnitItem x, ProcessUnitItem y)
        {
            // x or y must not be null unless both are the same reference, because Name is read
            // directly.
            if (ReferenceEquals(x, y)) return true;
            if (x.Name == y.Name)
            {
                // Both option lists being null counts as equal, but only one being null does not.
                if (x.Options == null && y.Options == null)
                {
                    return true;
                }
                if (x.Options != null && y.Options != null && x.Options.Count == y.Options.Count)
                {
                    for (int i = 0; i < x.Options.Count; i++)
                    {
                        if (x.Options[i] != y.Options[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        ///     Returns a hash code for the specified object.
        /// </summary>
        /// <param name="obj">The <see cref="ProcessUnitItem" /> for which a hash code is to be returned.</param>
        /// <returns>
        ///     A hash code for the specified object.
        /// </returns>
        public int GetHashCode(ProcessUnitItem obj)
        {
            // A null item hashes to 0. Otherwise the name, and the options when present, feed the
            // hash.
            if (obj == null)
            {
                return 0;
            }
            if (obj.Options != null)
            {
                return obj.Name.GetHashCode() ^ obj.Options.Count;
            }
            return obj.Name.GetHashCode();
        }

        #endregion
    }
}
