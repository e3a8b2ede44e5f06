/*
 * Mirrors the COM VARTYPE numbering. Unassigned members take the previous value plus one, so
 * VT_EMPTY through VT_DECIMAL run 0 to 14, VT_I1 through VT_LPWSTR run 16 to 31, VT_RECORD through
 * VT_UINT_PTR run 36 to 38, and VT_FILETIME through VT_VERSIONED_STREAM run 64 to 73.
 */
using Alsaren.DataManager.Interfaces;

namespace Alsaren.DataManager.Data
{
    internal enum VARENUM
    {
        VT_EMPTY,
        VT_NULL,
        VT_I2,
        VT_I4,
        VT_R4,
        VT_R8,
        VT_CY,
        VT_DATE,
        VT_BSTR,
        VT_DISPATCH,
        VT_ERROR,
        VT_BOOL,
        __VT_VARIANT__,
        VT_UNKNOWN,
        VT_DECIMAL,
        VT_I1 = 16,
        VT_UI1,
        VT_UI2,
        VT_UI4,
        VT_I8,
        VT_UI8,
        VT_INT,
        VT_UINT,
        VT_VOID,
        VT_HRESULT,
        VT_PTR,
        VT_SAFEARRAY,
        VT_CARRAY,
        VT_USERDEFINED,
        VT_LPSTR,
        VT_LPWSTR,
        VT_RECORD = 36,
        VT_INT_PTR,
        VT_UINT_PTR,
        VT_FILETIME = 64,
        VT_BLOB,
        VT_STREAM,
        VT_STORAGE,
        VT_STREAMED_OBJECT,
        VT_STORED_OBJECT,
        VT_BLOB_OBJECT,
        VT_CF,
        VT_CLSID,
        VT_VERSIONED_STREAM,
        UserDefType = 201,
        VT_BSTR_BLOB = 0xfff, 
        /// <summary>
        /// VT_VECTOR, VT_ARRAY and VT_BYREF are high bits ORed onto a base type; VT_TYPEMASK, which
        /// shares 0xfff with VT_BSTR_BLOB and VT_ILLEGALMASKED, keeps only the base type.
        /// </summary>
        VT_VECTOR = 4096, // 存储数组的基本类型
        VT_ARRAY = 8192, // 数组的存储类型
        VT_BYREF = 16384,
        VT_RESERVED = 32768, // Bits reserved for future use
        VT_ILLEGAL = 65535,
        VT_ILLEGALMASKED = 0xfff, // VARIANT TYPE
        VT_TYPEMASK = 0xfff 
    }
}
