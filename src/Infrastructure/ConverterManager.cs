using System;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Optional conversion of a stored parameter value to T, used by DataModelBase.GetParameter
    /// instead of a plain cast when set.
    /// </summary>
    public static class ConverterManager<T>
    {
        public static Func<object, T> Convert { get; set; }
    }
}
