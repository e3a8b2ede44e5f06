using System;
using System.Collections.Generic;

namespace Alsaren.DataManager.Process.Cine
{
    /// <summary>
    /// This class provide all properties of cine which can be changed.
    /// </summary>
    internal class CineChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The sequence is stored as given, not copied, so a lazy sequence is evaluated on each
        /// read.
        /// </summary>
        public CineChangedEventArgs(IEnumerable<CineProperty> changedProperties)
        {
            ChangedProperties = changedProperties;
        }

        public IEnumerable<CineProperty> ChangedProperties { get; private set; }
    }
}
