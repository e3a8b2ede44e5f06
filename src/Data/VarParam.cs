/*
 * Maps .NET values onto VarParamType codes and converts them into the forms those codes describe.
 * Two lookup tables, filled in the static constructor before any member runs, drive the mapping:
 * primitive types are keyed by TypeCode and everything else by exact Type. TryConvert coerces a
 * boxed simple value to a requested code with Convert. Serialize packs structured values into a
 * one-row array whose first element is the type code and whose remaining elements are the fields;
 * the matching DeSerialize methods check only the row length. The allocation helpers create a
 * typed array and also store it in the caller's object slot.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Data {
    /// <summary>
    /// Marker type whose private constructor stops instances; VType maps typeof(EmptyType) to
    /// Empty, just like a null type.
    /// </summary>
    public class EmptyType
    {
        private EmptyType()
        {
        }

        public static Type Type
        {
            get { return typeof(EmptyType); }
        }
    }

    public static class VarParam
    {
        private static Dictionary<TypeCode, VarParamType> _simpleComTypeMap;

        private static Dictionary<Type, VarParamType> _complexComTypeMap;

        static VarParam()
        {
            _simpleComTypeMap = new Dictionary<TypeCode, VarParamType>();
            InitializeComTypeMap();
            _complexComTypeMap = new Dictionary<Type, VarParamType>();
            InitializeComplexTypeMap();
        }

        #region value type convert

        /// <summary>
        /// An unmapped expected type becomes NotSupportedObject. A value whose type is also
        /// unmapped then matches it and is returned unchanged with true.
        /// </summary>
        public static bool TryConvert(ref object value, Type expectType)
        {
            return TryConvert(ref value, VType(expectType));
        }

        /// <summary>
        /// Returns true when the value already has the requested code, after a successful
        /// conversion, or when the code has no conversion here (complex and array codes, and
        /// unlisted codes after a warning); in the last case the value is left as is. Returns false
        /// only when a conversion throws, for example 300 to ByteValue overflows. Numeric targets
        /// round, so 3.7 to IntValue gives 4.
        /// </summary>
        public static bool TryConvert(ref object value, VarParamType expectType)
        {
            // A TimeStamp already counts as DoubleValue, so asking for DoubleValue returns it
            // unconverted.
            if (VType(value) == expectType)
            {
                return true;
            }
            try
            {
                switch (expectType)
                {
                    case VarParamType.Int64Value:
                        value = Convert.ToInt64(value);
                        break;
                    case VarParamType.UInt64Value:
                        value = Convert.ToUInt64(value);
                        break;
                    case VarParamType.IntValue:
                        value = Convert.ToInt32(value);
                        break;
                    case VarParamType.UIntValue:
                        value = Convert.ToUInt32(value);
                        break;
                    case VarParamType.ShortValue:
                        value = Convert.ToInt16(value);
                        break;
                    case VarParamType.UShortValue:
                        value = Convert.ToUInt16(value);
                        break;
                    case VarParamType.CharValue:
                        value = Convert.ToSByte(value);
                        break;
                    case VarParamType.ByteValue:
                        value = Convert.ToByte(value);
                        break;
                    case VarParamType.BoolValue:
                        // The strings "0" and "1", and any value that prints as them such as the
                        // integer 1, are read as false and true first. Other values go to
                        // Convert.ToBoolean, where 2 gives true and "yes" throws, so the method
                        // returns false.
                        if (value.ToString() == "0") value = false;
                        else if (value.ToString() == "1") value = true;
                        else value = Convert.ToBoolean(value);
                        break;
                    case VarParamType.FloatValue:
                        value = Convert.ToSingle(value);
                        break;
                    case VarParamType.DoubleValue:
                        value = Convert.ToDouble(value);
                        break;
                    case VarParamType.DateTimeValue:
                        value = Convert.ToDateTime(value);
                        break;
                    case VarParamType.UnicodeStringValue:
                        value = Convert.ToString(value);
                        break;
                    case VarParamType.Empty:
                    case VarParamType.IntervalValue:
                    case VarParamType.DPointValue:
                    case VarParamType.IVector3DValue:
                    case VarParamType.DVector3DValue:
                    case VarParamType.FloatArrayValue:
                    case VarParamType.DoubleArrayValue:
                    case VarParamType.DPointArrayValue:
                    case VarParamType.IVector3DArrayValue:
                    case VarParamType.DVector3DArrayValue:
                    case VarParamType.UCharArrayValue:
                    case VarParamType.UShortArrayValue:
                    case VarParamType.Int64ArrayValue:
                    case VarParamType.UInt64ArrayValue:
                    case VarParamType.UIntArrayValue:
                    case VarParamType.IntArrayValue:
                        break;
                    default:
                        Logger.WriteLineWarning("VarParam try convert val:{0}. type {1} to type {2}. Not supported", value, value.GetType().Name, expectType);
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                // A null value that must be converted is logged with the type name "null".
                Logger.WriteLineError("VarParam try convert val:{0}. type {1} to type {2} failed. ex:{3}"
                                    , value, value == null ? "null" : value.GetType().Name, expectType, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets newValue to 0 and returns false if the conversion throws. A null value converts to
        /// 0 and returns true.
        /// </summary>
        internal static bool TryConvert(object value, out int newValue)
        {
            newValue = 0;
            try
            {
                newValue = Convert.ToInt32(value);
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal static bool Is(object value, VarParamType paramType)
        {
            return VType(value) == paramType;
        }

        /// <summary>
        /// Unlike Is, a null value always gives false here.
        /// </summary>
        internal static bool Is<T>(object value)
        {
            if (value == null)
                return false;
            var paramType = VType(typeof(T));
            return VType(value) == paramType;
        }

        /// <summary>
        /// Casts pointObject according to the given code, so the code must match the runtime type
        /// or the cast throws InvalidCastException. Null, Empty, simple values and plain arrays
        /// come back unchanged. DoubleValue turns only a TimeStamp into a double.
        /// </summary>
        internal static object Serialize(object pointObject,
            VarParamType complexNativeType)
        {
            if (pointObject == null)
                return pointObject;

            switch (complexNativeType)
            {
                case VarParamType.Empty:
                    return pointObject;
                case VarParamType.IVector3DValue:
                    return Serialize((IVector3D)pointObject);
                case VarParamType.IVector3DArrayValue:
                    return Serialize((IVector3D[])pointObject);
                case VarParamType.DVector3DValue:
                    return Serialize((DVector3D)pointObject);
                case VarParamType.DVector3DArrayValue:
                    return Serialize((DVector3D[])pointObject);
                case VarParamType.DPointValue:
                    return Serialize((DPoint)pointObject);
                case VarParamType.DPointArrayValue:
                    return Serialize((DPoint[])pointObject);
                case VarParamType.IntervalValue:
                    return Serialize((TimeInterval)pointObject);
                case VarParamType.DoubleValue:
                    if (pointObject is TimeStamp)
                    {
                        return (double)(TimeStamp)pointObject;
                    }
                    break;
            }
            return pointObject;
        }

        #region serialize and deserialize

        /// <summary>
        /// Layout is double[1,3] holding code, start, end, so an interval from 2 to 5 becomes one
        /// row of code, 2, 5.
        /// </summary>
        private static object Serialize(TimeInterval interval)
        {
            var array = new double[1, 3];
            array[0, 0] = (double)VarParamType.IntervalValue;
            array[0, 1] = (double)interval.Start;
            array[0, 2] = (double)interval.End;
            return array;
        }

        /// <summary>
        /// Accepts only three columns and throws ArgumentException otherwise; the code in column 0
        /// is not checked.
        /// </summary>
        private static TimeInterval DeSerializeTimeInterval(double[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length != 2)
                throw new ArgumentException();
            return new TimeInterval(array[0, 1], array[0, 2]);
        }

        /// <summary>
        /// Each vector takes four ints (X, Y, Z, Dim) after the code. Two vectors give an int[1,9],
        /// with the second vector in columns 5 to 8.
        /// </summary>
        private static object Serialize(IVector3D[] point)
        {
            var ary = new int[1, 4 * point.Length + 1];
            ary[0, 0] = (int)VarParamType.IVector3DArrayValue;
            for (int n = 0; n < point.Length; n++)
            {
                ary[0, 4 * n + 1] = point[n].X;
                ary[0, 4 * n + 2] = point[n].Y;
                ary[0, 4 * n + 3] = point[n].Z;
                ary[0, 4 * n + 4] = point[n].Dim;
            }
            return ary;
        }

        /// <summary>
        /// The column count minus the code column must be a multiple of four, else
        /// InvalidOperationException. A row holding only the code yields an empty array.
        /// </summary>
        private static IVector3D[] DeSerializeIVector3Ds(int[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length % 4 != 0)
                throw new InvalidOperationException();
            var points = new IVector3D[length / 4];
            for (int n = 0; n < points.Length; n++)
            {
                points[n] = new IVector3D(array[0, 4 * n + 1], array[0, 4 * n + 2], array[0, 4 * n + 3], array[0, 4 * n + 4]);
            }
            return points;
        }

        /// <summary>
        /// Same layout as the IVector3D array form but in doubles; the code is cast to int and then
        /// stored as a double.
        /// </summary>
        private static object Serialize(DVector3D[] point)
        {
            var ary = new double[1, 4 * point.Length + 1];
            ary[0, 0] = (int)VarParamType.DVector3DArrayValue;
            for (int n = 0; n < point.Length; n++)
            {
                ary[0, 4 * n + 1] = point[n].X;
                ary[0, 4 * n + 2] = point[n].Y;
                ary[0, 4 * n + 3] = point[n].Z;
                ary[0, 4 * n + 4] = point[n].Dim;
            }
            return ary;
        }

        /// <summary>
        /// Dim is read back by truncating the stored double to int.
        /// </summary>
        private static DVector3D[] DeSerializeDVector3Ds(double[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length % 4 != 0)
                throw new InvalidOperationException();
            var points = new DVector3D[length / 4];
            for (int n = 0; n < points.Length; n++)
            {
                points[n] = new DVector3D(array[0, 4 * n + 1], array[0, 4 * n + 2], array[0, 4 * n + 3], (int)array[0, 4 * n + 4]);
            }
            return points;
        }

        /// <summary>
        /// Two doubles per point follow the code, so three points give double[1,7].
        /// </summary>
        private static object Serialize(DPoint[] point)
        {
            var ary = new double[1, 2 * point.Length + 1];
            ary[0, 0] = (int)VarParamType.DPointArrayValue;
            for (int n = 0; n < point.Length; n++)
            {
                ary[0, 2 * n + 1] = point[n].X;
                ary[0, 2 * n + 2] = point[n].Y;
            }
            return ary;
        }

        /// <summary>
        /// Needs an even payload length, for example 7 columns hold three points; an odd payload
        /// throws.
        /// </summary>
        private static DPoint[] DeSerializeDPoints(double[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length % 2 != 0)
                throw new InvalidOperationException();
            var points = new DPoint[length / 2];
            for (int n = 0; n < points.Length; n++)
            {
                points[n] = new DPoint(array[0, 2 * n + 1], array[0, 2 * n + 2]);
            }
            return points;
        }

        /// <summary>
        /// Layout is int[1,5] holding code, X, Y, Z, Dim.
        /// </summary>
        internal static object Serialize(IVector3D point)
        {
            var array = new int[1, 5];
            array[0, 0] = (int)VarParamType.IVector3DValue;
            array[0, 1] = point.X;
            array[0, 2] = point.Y;
            array[0, 3] = point.Z;
            array[0, 4] = point.Dim;
            return array;
        }

        /// <summary>
        /// Requires exactly five columns and rebuilds the vector from columns 1 to 4.
        /// </summary>
        private static IVector3D DeSerializeIVector3D(int[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length != 4)
                throw new InvalidOperationException();
            return new IVector3D(array[0, 1], array[0, 2], array[0, 3], array[0, 4]);
        }

        /// <summary>
        /// Same five-column layout as the IVector3D form, in doubles.
        /// </summary>
        private static object Serialize(DVector3D point)
        {
            var array = new double[1, 5];
            array[0, 0] = (double)VarParamType.DVector3DValue;
            array[0, 1] = point.X;
            array[0, 2] = point.Y;
            array[0, 3] = point.Z;
            array[0, 4] = point.Dim;
            return array;
        }

        private static DVector3D DeSerializeDVector3D(double[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length != 4)
                throw new InvalidOperationException();
            return new DVector3D(array[0, 1], array[0, 2], array[0, 3], (int)array[0, 4]);
        }

        /// <summary>
        /// Layout is double[1,3] holding code, X, Y.
        /// </summary>
        private static object Serialize(DPoint point)
        {
            var array = new double[1, 3];
            array[0, 0] = (double)VarParamType.DPointValue;
            array[0, 1] = point.X;
            array[0, 2] = point.Y;
            return array;
        }

        private static DPoint DeSerializeDPoint(double[,] array)
        {
            int length = array.GetLength(1) - 1;
            if (length != 2)
                throw new InvalidOperationException();
            return new DPoint(array[0, 1], array[0, 2]);
        }
        #endregion

        /// <summary>
        /// Uses object.Equals: two nulls are equal, and otherwise the first value's Equals decides.
        /// Arrays therefore compare by reference, so two distinct arrays with equal contents are
        /// unequal.
        /// </summary>
        internal static bool AreEqual(object x, object y)
        {
            return object.Equals(x, y);
        }

        /// <summary>
        /// Looks up the TypeCode first. Arrays, IntPtr and other non-primitive types report
        /// TypeCode.Object, which has no entry, so they fall through to the exact-type table. An
        /// enum reports its underlying TypeCode and maps like that integer type. decimal and char
        /// are in neither table and give NotSupportedObject.
        /// </summary>
        public static VarParamType VType(Type netType)
        {
            VarParamType varParam;
            if (netType == null || netType == EmptyType.Type)
            {
                return VarParamType.Empty;
            }
            var code = Type.GetTypeCode(netType);
            if (_simpleComTypeMap.TryGetValue(code, out varParam))
            {
                return varParam;
            }
            if (_complexComTypeMap.TryGetValue(netType, out varParam))
            {
                return varParam;
            }
            return VarParamType.NotSupportedObject;
        }

        /// <summary>
        /// Null gives Empty; otherwise the runtime type decides, so a boxed int gives IntValue.
        /// </summary>
        public static VarParamType VType(this object testObject)
        {
            if (testObject == null)
            {
                return VarParamType.Empty;
            }
            return VType(testObject.GetType());
        }

        /// <summary>
        /// Keys are exact types, so a List&lt;double&gt; does not match double[] and is not
        /// supported. TimeStamp is registered as DoubleValue, which lets Serialize turn it into a
        /// double.
        /// </summary>
        private static void InitializeComplexTypeMap()
        {
            _complexComTypeMap[typeof(IVector3D)] = VarParamType.IVector3DValue;
            _complexComTypeMap[typeof(IVector3D[])] = VarParamType.IVector3DArrayValue;
            _complexComTypeMap[typeof(DVector3D)] = VarParamType.DVector3DValue;
            _complexComTypeMap[typeof(DVector3D[])] = VarParamType.DVector3DArrayValue;
            _complexComTypeMap[typeof(DPoint)] = VarParamType.DPointValue;
            _complexComTypeMap[typeof(DPoint[])] = VarParamType.DPointArrayValue;
            _complexComTypeMap[typeof(TimeInterval)] = VarParamType.IntervalValue;
            _complexComTypeMap[typeof(TimeStamp)] = VarParamType.DoubleValue;
            _complexComTypeMap[typeof(float[])] = VarParamType.FloatArrayValue;
            _complexComTypeMap[typeof(double[])] = VarParamType.DoubleArrayValue;
            _complexComTypeMap[typeof(byte[])] = VarParamType.UCharArrayValue;
            _complexComTypeMap[typeof(ushort[])] = VarParamType.UShortArrayValue;

            _complexComTypeMap[typeof(Int64[])] = VarParamType.Int64ArrayValue;
            _complexComTypeMap[typeof(UInt64[])] = VarParamType.UInt64ArrayValue;
            _complexComTypeMap[typeof(Int32[])] = VarParamType.IntArrayValue;
            _complexComTypeMap[typeof(UInt32[])] = VarParamType.UIntArrayValue;
            _complexComTypeMap[typeof(RecordNativeArray)] = VarParamType.RecordNativeArrayValue;
            _complexComTypeMap[typeof(URMPoint[])] = VarParamType.URMPointArrayValue;
            _complexComTypeMap[typeof(IntPtr)] = VarParamType.__IntPtrValue__;
        }

        private static void InitializeComTypeMap()
        {
            // The Char, Decimal, DBNull and Object codes are left out. SByte is the type
            // registered as CharValue, and it is what TryConvert produces for that code.
            _simpleComTypeMap[TypeCode.Boolean] = VarParamType.BoolValue;
            _simpleComTypeMap[TypeCode.Int16] = VarParamType.ShortValue;
            _simpleComTypeMap[TypeCode.UInt16] = VarParamType.UShortValue;

            _simpleComTypeMap[TypeCode.SByte] = VarParamType.CharValue;

            _simpleComTypeMap[TypeCode.Byte] = VarParamType.ByteValue;
            _simpleComTypeMap[TypeCode.Double] = VarParamType.DoubleValue;
            _simpleComTypeMap[TypeCode.Single] = VarParamType.FloatValue;
            _simpleComTypeMap[TypeCode.DateTime] = VarParamType.DateTimeValue;
            _simpleComTypeMap[TypeCode.Int32] = VarParamType.IntValue;
            _simpleComTypeMap[TypeCode.UInt32] = VarParamType.UIntValue;
            _simpleComTypeMap[TypeCode.Int64] = VarParamType.Int64Value;
            _simpleComTypeMap[TypeCode.UInt64] = VarParamType.UInt64Value;
            _simpleComTypeMap[TypeCode.String] = VarParamType.UnicodeStringValue;
        }
        #endregion

        /// <summary>
        /// IntPtr is turned into its 64-bit value before the type lookup, so it never reaches the
        /// __IntPtrValue__ code. Other values are serialized by their own code: a DVector3D becomes
        /// a double[1,5], a TimeStamp a double, and an int stays an int.
        /// </summary>
        [Obsolete("Use simple value type but not this general object.")]
        public static object ToNative(object managedValue)
        {
            if (managedValue is IntPtr)
            {
                var temp = (IntPtr)managedValue;
                return temp.ToInt64();
            }
            var paramType = VarParam.VType(managedValue);
            return VarParam.Serialize(managedValue, paramType);
        }

        #region alloc array method

        /// <summary>
        /// Creates a new array, stores it in value and returns the same array, so the caller fills
        /// it while value already holds it. The default length is 0.
        /// </summary>
        internal static double[] AsArray(ref object value, int length = 0)
        {
            var array = new double[length];
            value = array;
            return array;
        }

        internal static DVector3D[] AsDVectorArray(ref object value, int length)
        {
            var array = new DVector3D[length];
            value = array;
            return array;
        }
        /// <summary>
        /// Allocates a flat int array of the given length, not IVector3D elements.
        /// </summary>
        internal static int[] AsIVectorArray(ref object value, int length)
        {
            var array = new int[length];
            value = array;
            return array;
        }

        internal static TraceDataInfo[] AsEcgDataInfoArray(ref object value, int length)
        {
            var array = new TraceDataInfo[length];
            value = array;
            return array;
        }

        internal static object[] AllocVarArray(ref object value, int length)
        {
            var array = new object[length];
            value = array;
            return array;
        }
        #endregion
    }
}
