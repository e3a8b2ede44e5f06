using System;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Optional conversion of a stored parameter value to T, used by DataModelBase.GetParameter
    /// instead of a plain cast when set. Numbers convert between their types (an int frame rate
    /// reads as a double).
    /// </summary>
    public static class ConverterManager<T>
    {
        public static Func<object, T> Convert { get; set; } =
            typeof(T).IsPrimitive ? o => (T)System.Convert.ChangeType(o, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : null;
    }
}
