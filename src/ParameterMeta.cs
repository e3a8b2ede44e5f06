using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager
{
    /// <summary>
    /// /// brief Metadata for one record parameter.
    /// </summary>
    internal class ParameterMeta
    {
        bool _removeAllOnFlush;     // Default is false
        RecordParams _name;             // Parameter name
        Type _type;             // Parameter Type

        /// <summary>
        /// persistent and isSimple default to true; only Dummy passes persistent as false.
        /// </summary>
        public ParameterMeta(RecordParams name, Type type, bool persistent = true, bool isSimple = true)
        {
            _removeAllOnFlush = false;
            _name = name;
            _type = type;
            Persistent = persistent;
            IsSimple = isSimple;
        }

        /// <summary>
        /// Generic factory method creating the metadata of a parameter of type T.
        /// </summary>
        public static ParameterMeta Create<T>(RecordParams name, bool persistent = true, bool isSimple = true)
        {
            return new ParameterMeta(name, typeof(T), persistent, isSimple);
        }
        /// <summary>
        /// Builds metadata whose type is EmptyType.Type instead of a real value type.
        /// </summary>
        public static ParameterMeta Create2(RecordParams name, bool persistent = true, bool isSimple = true)
        {
            return new ParameterMeta(name, EmptyType.Type, persistent, isSimple);
        }

        /// <summary>
        /// Shared zero-length array, so callers can return it instead of allocating an empty one.
        /// </summary>
        internal static ParameterMeta[] DummyArray = new ParameterMeta[0];
        /// <summary>
        /// Placeholder with name -1, a null Type and persistent false; code reading Type from it
        /// gets null.
        /// </summary>
        internal static ParameterMeta Dummy = new ParameterMeta((RecordParams)(-1), null, false);

        public System.Type Type { get { return _type; } }

        public RecordParams Name { get { return _name; } }
        internal bool Persistent { get; private set; }
        internal bool IsSimple { get; private set; }

        /// <summary>
        /// Always false here, since the constructor clears the flag and nothing else sets it.
        /// </summary>
        internal bool RemoveAllOnFlush()
        {
            return _removeAllOnFlush;
        }
    }

    /// <summary>
    /// /// brief Predefined client pointer ids for use with Record::parameter<>() and notify<>().
    /// These ensure that callbacks will not crash if connections are not made correctly.
    /// </summary>
    internal class ClientIds
    {
        /// <summary>
        /// Null id, kept apart from s_noClientPtr, which is a distinct non-null object.
        /// </summary>
        internal static object s_nullClientPtr = null;
        /// <summary>
        /// Each sentinel is a unique object, so only a reference comparison tells them apart.
        /// </summary>
        internal static object s_noClientPtr = new object();
        internal static object s_savedClientPtr = new object();
    }
}
