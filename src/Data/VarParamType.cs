/*
 * Gives each parameter value type a numeric code. Scalars reuse VARENUM codes, custom types count
 * upward from UserDefType (201), and array types OR a base code with VT_ARRAY (8192). Some names
 * share one value: UnicodeStringValue and StringValue are both VT_BSTR (8).
 */
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.FileIO;
using Alsaren.DataManager.Base;

namespace Alsaren.DataManager.Data
{
        public enum VarParamType
    {
        Empty = (int)VARENUM.VT_EMPTY,

        ShortValue = (int)VARENUM.VT_I2,
        FloatValue = (int)VARENUM.VT_R4,
        DoubleValue = (int)VARENUM.VT_R8,
        DateTimeValue = (int)VARENUM.VT_DATE,
        UnicodeStringValue = (int)VARENUM.VT_BSTR,
        StringValue = (int)VARENUM.VT_BSTR,
        BoolValue = (int)VARENUM.VT_BOOL,

        IUnknownValue = (int)VARENUM.VT_UNKNOWN,
        CharValue = (int)VARENUM.VT_I1,
        ByteValue = (int)VARENUM.VT_UI1,
        UShortValue = (int)VARENUM.VT_UI2,
        Int64Value = (int)VARENUM.VT_I8,
        UInt64Value = (int)VARENUM.VT_UI8,
        IntValue = (int)VARENUM.VT_INT, 
        UIntValue = (int)VARENUM.VT_UINT,
        ErrorValue = (int)VARENUM.VT_HRESULT,
        __IntPtrValue__ = (int)VARENUM.UserDefType,
        /// <summary>
        /// These continue implicitly from 201: IVector3DValue is 202, DVector3DValue 203,
        /// IntervalValue 204, RecordNativeArrayValue 205, URMPointArrayValue 206 and DPointValue
        /// 207.
        /// </summary>
        IVector3DValue,
        DVector3DValue,
        IntervalValue,
        RecordNativeArrayValue,
        URMPointArrayValue,
        DPointValue,


        /// <summary>
        /// Example: FloatArrayValue is 8192 | 4, which gives 8196.
        /// </summary>
        FloatArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_R4,
        DoubleArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_R8,
        __StringArrayValue__ = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_BSTR,
        __VariantArrayValue__ = (int)VARENUM.VT_ARRAY | (int)VARENUM.__VT_VARIANT__,
        UCharArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_UI1,
        UShortArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_UI2,
        Int64ArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_I8,
        UInt64ArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_UI8,
        IntArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_INT,
        UIntArrayValue = (int)VARENUM.VT_ARRAY | (int)VARENUM.VT_UINT,
        __IntPtrArrayValue__ = (int)VARENUM.VT_ARRAY | (int)VARENUM.UserDefType,
        /// <summary>
        /// These continue from 8192 | 201 = 8393, so IVector3DArrayValue is 8394 and
        /// DVector3DArrayValue is 8395.
        /// </summary>
        IVector3DArrayValue,
        DVector3DArrayValue,


        /// <summary>
        /// Uses DPointValue (207) directly as the base, giving 8192 | 207 = 8399.
        /// </summary>
        DPointArrayValue = (int)VARENUM.VT_ARRAY | DPointValue,

        NotSupportedObject = 0x820,
    }
}
