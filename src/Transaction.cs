using System;
using System.Collections.Generic;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager
{
    /// <summary>
    /// Record transaction class to handle transaction of parameter changes.
    /// Supports sending of callbacks and rolling back of parameter changes.
    /// </summary>
    public class Transaction
    {
        List<Entry> _entries;
        bool _sendCallbacks;
        bool _isAcqTransaction;

        public Entry this[int index] { get { return _entries[index]; } }

        public List<Entry> Entries { get { return _entries; } }

        internal Transaction(bool sendCallbacks = true, int reservedSize = 60)
        {
            _isAcqTransaction = false;
            _entries = new List<Entry>(reservedSize);
            _sendCallbacks = sendCallbacks;
        }

        internal Transaction ShallowCopy()
        {
            // Capacity is set to the current entry count, so copying needs no list growth.
            Transaction copy = new Transaction(_sendCallbacks, _entries.Count);
            copy._isAcqTransaction = _isAcqTransaction;
            // Entries are new objects, but each Value is shared by reference with the original
            // entry.
            foreach (var current in this.Entries)
            {
                // The Entry copy constructor carries no _done flag, so every copied entry starts
                // not done.
                copy.Entries.Add(new Entry(current));
            }
            return copy;
        }

        internal void SetIsAcqTransaction()
        {
            _isAcqTransaction = true;
        }
        internal bool IsAcqTransaction()
        {
            return _isAcqTransaction;
        }

        internal bool SendCallbacks()
        {
            return _sendCallbacks;
        }

        internal int Size()
        {
            return _entries.Count;
        }

        /// <summary>
        /// Set set parameter to a native type
        /// /// param name The parameter name
        /// /// param value The new parameter value
        /// <remarks>The value must be a native type or class with copy constructor.
        /// If the value is a class needed by callback, it must implement shallow copy constructor.
        /// /// see Record.setParameter()</remarks>
        /// </summary>
        public void SetParameter(ParamCategoryEnum category, RecordParams name, object value)
        {
            // Entries are appended in call order and never merged, so one name can appear several
            // times.
            Entry newEntry = new Entry();
            _entries.Add(newEntry);
            newEntry.SetParameter(category,name, value);
        }

        public T Get<T>(RecordParams name, T defVal)
        {
            // Throws InvalidCastException when the stored value cannot be cast to T.
            return (T)Get(name, (object)defVal);
        }

        /// <summary>
        /// Returns the first set-parameter entry with a matching name, so an earlier value wins
        /// over later ones; defVal if none match.
        /// </summary>
        internal object Get(RecordParams name, object defVal)
        {

            foreach (var current in this._entries)
            {
                if (current.IsSetParameter())
                {
                    if (name == current.Name)
                    {
                        return current.Value;
                    }
                }
            }

            return defVal;
        }

        /// <summary>
        /// Holds no resources; the body is empty.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A set parameter command.
        /// </summary>
        public class Entry
        {
            internal ParamCategoryEnum Category;                 // For set parameter only
            internal RecordParams Name;                   // For set parameter only
            internal object Value;
            internal bool _done;
            TransactionEntryType _type;

            /// <summary>
            /// Takes category, name, value and type from e; _done is left at its default of false.
            /// </summary>
            public Entry(Entry e)
            {
                Copy(e);
            }
            public Entry()
            {
                _done = false;
                _type = TransactionEntryType.SetParameter;
            }

            void Copy(Entry v)
            {
                Category = v.Category;
                Name = v.Name;
                Value = v.Value;
                _type = v._type;
            }
           
            /// <summary>
            /// Resets _done, so a reused entry counts as not yet applied.
            /// </summary>
            internal void SetParameter(ParamCategoryEnum category, RecordParams name, object value)
            {
                Category = category;
                Name = name;
                Value = value;
                _type = TransactionEntryType.SetParameter;
                _done = false;
            }

            internal bool GetDone()
            {
                return _done;
            }

            internal void SetDone()
            {
                _done = true;
            }
            
            internal bool IsSetParameter()
            {
                return _type == TransactionEntryType.SetParameter;
            }

            public override string ToString()
            {
                return $"{Name}:{Value},cat:{Category}";
            }

        }
    }
}
