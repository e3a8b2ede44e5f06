/*
 * Wraps a List<T> and, when built with a handler, calls it after each completed mutation with the
 * list itself and EventArgs.Empty. Reads, searches and CopyTo never call it. The two constructors
 * without a handler make a plain list whose changes go unreported.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alsaren.Infrastructure.Collections
{
    /// <summary>
    /// A list that calls its change handler after every change of its content.
    /// </summary>
    public class NotificationList<T> : IList<T>, IReadableList<T>
    {
        private readonly List<T> _items;
        /// <summary>
        /// Set only by the handler constructor; it is null otherwise, which OnChanged treats as no
        /// handler.
        /// </summary>
        private readonly CollectionChangedEventHandler<T> _changed;

        public NotificationList()
        {
            _items = new List<T>();
        }

        /// <summary>
        /// A list holding a copy of the items; null gives an empty list.
        /// </summary>
        public NotificationList(IEnumerable<T> items)
        {
            // The items are copied, so later changes to the source are not seen.
            _items = items == null ? new List<T>() : new List<T>(items);
        }

        /// <summary>
        /// capacity only presizes the list; it does not limit it.
        /// </summary>
        public NotificationList(CollectionChangedEventHandler<T> changed, int capacity = 4)
        {
            _items = new List<T>(capacity);
            _changed = changed;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            // Notifies even when the new value equals the old one. An index out of range throws
            // before the handler runs.
            set
            {
                _items[index] = value;
                OnChanged();
            }
        }

        public void Add(T item)
        {
            _items.Add(item);
            OnChanged();
        }

        /// <summary>
        /// Appends the items and calls the change handler once.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            // Notifies once even when items is empty; a null items throws from List.AddRange
            // before any notification.
            _items.AddRange(items);
            OnChanged();
        }

        public void Insert(int index, T item)
        {
            _items.Insert(index, item);
            OnChanged();
        }

        public bool Remove(T item)
        {
            // When nothing is removed, no notification is sent.
            if (!_items.Remove(item))
            {
                return false;
            }
            OnChanged();
            return true;
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            OnChanged();
        }

        public void Clear()
        {
            // Notifies even when the list was already empty.
            _items.Clear();
            OnChanged();
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Runs after the change, so the handler sees the new content; an exception from the
        /// handler reaches the caller after the change is already done.
        /// </summary>
        private void OnChanged()
        {
            CollectionChangedEventHandler<T> changed = _changed;
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }
    }
}
