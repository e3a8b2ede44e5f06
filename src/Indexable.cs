/*
 * Read-only base for the store's collections, giving count, indexed access and in-order
 * enumeration over a protected list that subclasses fill.
 */
using System.Collections;
using System.Collections.Generic;

namespace Alsaren.DataManager
{
    internal abstract class Indexable<T> : IEnumerable<T>
    {
        protected readonly IList<T> Items = new List<T>();

        public int Count => this.Items.Count;

        public T this[int index] => this.Items[index];

        public IEnumerator<T> GetEnumerator()
        {
            return this.Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
