/*
 * Adds mutation to Indexable; Insert, Add and Clear are virtual so subclasses can attach
 * bookkeeping such as index stamping.
 */
namespace Alsaren.DataManager
{
    internal class IndexableList<T> : Indexable<T>
    {
        public virtual void Insert(int index, T item)
        {
            this.Items.Insert(index, item);
        }

        public virtual void Add(T item)
        {
            this.Items.Add(item);
        }

        public virtual void Clear()
        {
            this.Items.Clear();
        }

        public bool RemoveAt(int index)
        {
            // An out-of-range index returns false instead of throwing.
            if (index >= 0 && index < this.Count)
            {
                this.Items.RemoveAt(index);
                return true;
            }

            return false;
        }
    }
}
