/*
 * Converts parameter values to and from a byte layout made of an 8-byte header and a payload. The
 * header's first int holds the VarParamType code and its second int holds the payload length.
 * Serialize chooses an encoder from the type that VarParam.VType reports: struct marshalling for
 * scalars, UTF-16 for strings, block copies for primitive arrays, BinaryFormatter for dates and
 * struct arrays, three floats per URMPoint, and a plain native copy for RecordNativeArray. Each
 * encoder grows the caller's pooled buffer through EnsureSize. Deserialize reads the header and
 * dispatches to the matching decoder, binding BinaryFormatter payloads through StoredTypeBinder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.FileIO
{
    internal class ParameterSerializeUtility
    {
        /// <summary>
        /// Sentinel that Deserialize returns for a type code with no decoder and no external
        /// converter; callers detect it by reference comparison.
        /// </summary>
        internal static object Dummy = new object();

        /// <summary>
        /// Writes obj into cache from byte 0 and returns the total bytes used, header included.
        /// cache is passed by ref because it may be swapped for a larger rented array, so callers
        /// must keep the updated reference. Example: a double has an 8-byte payload, so the header
        /// reads DoubleValue, 8 and the result is 16.
        /// </summary>
        public static int Serialize(object obj, ref byte[] cache)
        {
            // The payload begins after two ints, the type code and the payload length.
            int offset = 2 * sizeof(int);

            VarParamType type = VarParam.VType(obj);
            int length = 0;

            switch (type)
            {
                case VarParamType.ShortValue:
                case VarParamType.FloatValue:
                case VarParamType.DoubleValue:
                case VarParamType.BoolValue:
                case VarParamType.CharValue:
                case VarParamType.ByteValue:
                case VarParamType.UShortValue:
                case VarParamType.Int64Value:
                case VarParamType.UInt64Value:
                case VarParamType.UIntValue:
                case VarParamType.IVector3DValue:
                case VarParamType.DVector3DValue:
                case VarParamType.IntervalValue:
                case VarParamType.DPointValue:
                    length = SerializeValue(obj, ref cache, offset);
                    break;
                case VarParamType.IntValue:
                    // The value is normalized with Convert.ToInt32 before marshalling, so the
                    // payload is a 4-byte int that DeserializeValue<int> reads back.
                    length = SerializeValue(Convert.ToInt32(obj), ref cache, offset);
                    break;
                case VarParamType.UnicodeStringValue:
                    length = SerializeString(obj, ref cache, offset);
                    break;
                case VarParamType.FloatArrayValue:
                case VarParamType.DoubleArrayValue:
                case VarParamType.UCharArrayValue:
                case VarParamType.UShortArrayValue:
                case VarParamType.Int64ArrayValue:
                case VarParamType.UInt64ArrayValue:
                case VarParamType.IntArrayValue:
                case VarParamType.UIntArrayValue:
                    length = SerializeArray(obj, ref cache, offset);
                    break;
                case VarParamType.DateTimeValue:
                case VarParamType.IVector3DArrayValue:
                case VarParamType.DVector3DArrayValue:
                case VarParamType.DPointArrayValue:
                    length = SerializeObject(obj, ref cache, offset);
                    break;
                case VarParamType.URMPointArrayValue:
                     length = SerializeURMPoint(obj, ref cache, offset);
                    break;
                // The record's native memory is copied byte for byte; its Length is cast to int,
                // so it must fit in an int.
                case VarParamType.RecordNativeArrayValue:
                    {
                        RecordNativeArray array = (RecordNativeArray)obj;
                        length = (int)array.Length;
                        EnsureSize(ref cache, length + offset);
                        Marshal.Copy(array.Start, cache, offset, length);
                        break;
                    }
                // Unrecognized types are written as Empty with a zero-length payload, so the
                // result is the 8-byte header alone.
                default:
                    type = VarParamType.Empty;
                    break;
            }

            // The header is written last because EnsureSize may have replaced cache with a fresh
            // array that does not carry over earlier bytes.
            WriteToBytes(cache, 0, (int)type);
            WriteToBytes(cache, 1, length);

            return length + offset;
        }

        /// <summary>
        /// offset is an int index, not a byte offset: index 0 covers bytes 0 to 3 and index 1
        /// covers bytes 4 to 7, in machine byte order.
        /// </summary>
        static unsafe void WriteToBytes(byte[] data, int offset, int value)
        {
            fixed (void* p = data)
            {
                int* pointer = (int*)p;
                pointer[offset] = value;
            }
        }

        /// <summary>
        /// Sizes the payload with Marshal.SizeOf of the boxed value and pins the array so the
        /// pointer stays valid while StructureToPtr writes at offset.
        /// </summary>
        static unsafe int SerializeValue(object obj, ref byte[] data, int offset)
        {
            int length = Marshal.SizeOf(obj);
            EnsureSize(ref data, length + offset);

            fixed (void* p = data)
            {
                Marshal.StructureToPtr(obj, new IntPtr(p) + offset, false);
            }

            return length;
        }

        static int SerializeString(object obj, ref byte[] data, int offset)
        {
            string param = (string)obj;
            // This length includes the header offset and only sizes the buffer; the return value
            // is the string's own byte count. Example: "ab" needs 4 bytes, so the buffer is
            // ensured to 12 and 4 is returned.
            int length = Encoding.Unicode.GetByteCount(param) + offset;
            EnsureSize(ref data, length);

            return Encoding.Unicode.GetBytes(param, 0, param.Length, data, offset);
        }

        /// <summary>
        /// Copies the raw bytes of a value-type array; the byte count is the element count times
        /// the element size, so an int[] of 5 gives 20 bytes. Buffer.BlockCopy accepts only
        /// primitive element types.
        /// </summary>
        static int SerializeArray(object obj, ref byte[] data, int offset)
        {
            Array array = (Array)obj;
            Type elementType = array.GetType().GetElementType();

            if (elementType.IsValueType)
            {
                int size = Marshal.SizeOf(elementType);
                int length = array.Length * size;

                EnsureSize(ref data, length + offset);
                Buffer.BlockCopy(array, 0, data, offset, length);

                return length;
            }

            throw new NotSupportedException("Array of element type:" + elementType.FullName + " not support to serialize.");
        }

        /// <summary>
        /// Only stream.Length bytes are copied, because GetBuffer can return a backing array larger
        /// than the data written.
        /// </summary>
        static int SerializeObject(object obj, ref byte[] data, int offset)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, obj);

                EnsureSize(ref data, (int)stream.Length + offset);
                Buffer.BlockCopy(stream.GetBuffer(), 0, data, offset, (int)stream.Length);
                return (int)stream.Length;
            }
        }

        /// <summary>
        /// Writes each point as three consecutive floats, X, Y and vel, in machine byte order,
        /// which is 12 bytes per point; for example 2 points give 24 bytes. DeserializeURMPoint
        /// reads back in the same order.
        /// </summary>
        static int SerializeURMPoint(object obj, ref byte[] data, int offset)
        {
            URMPoint[] ArrayURMPoints = (URMPoint[])obj;
            int length = ArrayURMPoints.Length * 3 * sizeof(Single);

            EnsureSize(ref data, length + offset);

            // Serilize each element URMPoint
            for (int i = 0; i < ArrayURMPoints.Length; i++)
            {
                byte[] bResult;

                // serialize X
                bResult = BitConverter.GetBytes(ArrayURMPoints[i].X);
                Array.Copy(bResult, 0, data, offset, bResult.Length);
                offset += bResult.Length;

                // serialize Y
                bResult = BitConverter.GetBytes(ArrayURMPoints[i].Y);
                Array.Copy(bResult, 0, data, offset, bResult.Length);
                offset += bResult.Length; 

                // serialize velocity
                bResult = BitConverter.GetBytes(ArrayURMPoints[i].vel);
                Array.Copy(bResult, 0, data, offset, bResult.Length);
                offset += bResult.Length;
            }

                return length;
        }

        /// <summary>
        /// When data is too small, it returns the array to ArrayCache.Byte and rents one of at
        /// least length bytes. Existing contents are not copied, so all sizing must happen before
        /// anything that has to survive is written.
        /// </summary>
        static void EnsureSize(ref byte[] data, int length)
        {
            if (data.Length < length)
            {
                ArrayCache.Byte.Return(data);
                data = ArrayCache.Byte.Rent(length);
            }
        }

        /// <summary>
        /// Reverses Serialize. data must hold the full 8-byte header and at least the declared
        /// payload length.
        /// </summary>
        public static object Deserialize(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                stream.Position = 0;

                byte[] iResult = new byte[sizeof(int)];
                stream.Read(iResult, 0, iResult.Length);
                VarParamType type = (VarParamType)BitConverter.ToInt32(iResult, 0);

                stream.Read(iResult, 0, iResult.Length);
                int length = BitConverter.ToInt32(iResult, 0);

                // Only the declared length is read, so trailing bytes from a larger pooled buffer
                // are ignored.
                byte[] bResult = new byte[length];
                stream.Read(bResult, 0, bResult.Length);

                switch (type)
                {
                    case VarParamType.ShortValue:
                        return DeserializeValue<short>(bResult);
                    case VarParamType.FloatValue:
                        return DeserializeValue<float>(bResult);
                    case VarParamType.DoubleValue:
                        return DeserializeValue<double>(bResult);
                    case VarParamType.BoolValue:
                        return DeserializeValue<bool>(bResult);
                    // CharValue decodes as sbyte, a one-byte signed value.
                    case VarParamType.CharValue:
                        return DeserializeValue<sbyte>(bResult);
                    case VarParamType.ByteValue:
                        return DeserializeValue<byte>(bResult);
                    case VarParamType.Int64Value:
                        return DeserializeValue<long>(bResult);
                    case VarParamType.UInt64Value:
                        return DeserializeValue<ulong>(bResult);
                    case VarParamType.IntValue:
                        return DeserializeValue<int>(bResult);
                    case VarParamType.UIntValue:
                        return DeserializeValue<uint>(bResult);
                    case VarParamType.UShortValue:
                        return DeserializeValue<ushort>(bResult);
                    case VarParamType.IVector3DValue:
                        return DeserializeValue<IVector3D>(bResult);
                    case VarParamType.DVector3DValue:
                        return DeserializeValue<DVector3D>(bResult);
                    case VarParamType.DPointValue:
                        return DeserializeValue<DPoint>(bResult);
                    case VarParamType.IntervalValue:
                        return DeserializeValue<TimeInterval>(bResult);
                    case VarParamType.UnicodeStringValue:
                        return DeserializeString(bResult);
                    case VarParamType.FloatArrayValue:
                        return DeserializeArray<float>(bResult);
                    case VarParamType.DoubleArrayValue:
                        return DeserializeArray<double>(bResult);
                    case VarParamType.UCharArrayValue:
                        return DeserializeArray<byte>(bResult);
                    case VarParamType.UShortArrayValue:
                        return DeserializeArray<ushort>(bResult);
                    case VarParamType.Int64ArrayValue:
                        return DeserializeArray<long>(bResult);
                    case VarParamType.UInt64ArrayValue:
                        return DeserializeArray<ulong>(bResult);
                    case VarParamType.IntArrayValue:
                        return DeserializeArray<int>(bResult);
                    case VarParamType.UIntArrayValue:
                        return DeserializeArray<uint>(bResult);
                    // These types were written with BinaryFormatter, so they go through
                    // DeserializeObject and its type binder.
                    case VarParamType.DateTimeValue:
                        return (DateTime)DeserializeObject(bResult);
                    case VarParamType.IVector3DArrayValue:
                        return (IVector3D[])DeserializeObject(bResult);
                    case VarParamType.DVector3DArrayValue:
                        return (DVector3D[])DeserializeObject(bResult);
                    case VarParamType.DPointArrayValue:
                        return (DPoint[])DeserializeObject(bResult);
                    case VarParamType.RecordNativeArrayValue:
                        {
                            // Allocates a native record of the payload length and copies the bytes
                            // into it, mirroring the Marshal.Copy in Serialize.
                            RecordNativeArray array = new RecordNativeArray(length);
                            Marshal.Copy(bResult, 0, array.Start, length);
                            return array;
                        }
                    case VarParamType.URMPointArrayValue:
                        return (URMPoint[])DeserializeURMPoint(bResult);
                    default:
                        // Type codes without a built-in decoder go to the optional external
                        // converter; if there is none, the Dummy sentinel is returned instead of
                        // throwing.
                        if (VrdReadWrite.Converter != null)
                        {
                            return VrdReadWrite.Converter.Deserialize(type, bResult);
                        }

                        return Dummy;
                }
            }
        }

        /// <summary>
        /// Copies the bytes into a temporary native block and marshals a T out of it.
        /// PtrToStructure reads Marshal.SizeOf(T) bytes, so data must be at least that long. The
        /// block is freed in finally even if marshalling throws.
        /// </summary>
        internal static T DeserializeValue<T>(byte[] data)
        {
            int length = data.Length;
            Type type = typeof(T);
            IntPtr ptr = MiscMemory.VCL_AlsarenMemoryAllocate("ParameterSerializeUtility.cs", 282, length);

            try
            {
                Marshal.Copy(data, 0, ptr, length);
                return (T)Marshal.PtrToStructure(ptr, type);
            }
            finally
            {
                MiscMemory.VCL_AlsarenMemoryDeallocate(ptr);
            }
        }

        static string DeserializeString(byte[] data)
        {
            return Encoding.Unicode.GetString(data);
        }

        static T[] ToArray<T>(byte[] data)
        {
            // The element count is the byte length divided by the element size, rounded down; for
            // int, 20 bytes give 5 elements. BlockCopy copies all data.Length bytes, so the length
            // must be a whole multiple of the element size.
            T[] result = new T[data.Length / Marshal.SizeOf(typeof(T))];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            return result;
        }

        /// <summary>
        /// Value-type elements use the raw byte copy; reference types fall back to BinaryFormatter.
        /// </summary>
        internal static T[] DeserializeArray<T>(byte[] data)
        {
            if (typeof(T).IsValueType)
            {
                return ToArray<T>(data);
            }

            return (T[])DeserializeObject(data);
        }

        internal static object DeserializeObject(byte[] data)
        {
            // A null or empty payload decodes to null without touching the formatter.
            if (data == null || data.Length == 0) return null;

            Logger.WriteLineInfo("Robin DeserializeObject.");

            using (MemoryStream stream = new MemoryStream(data))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder limits which types the formatter may bind while reading; any unlisted
                // type raises SerializationException.
                formatter.Binder = new StoredTypeBinder();
                return formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Each 12-byte group becomes one point, and bytes short of a full group are ignored.
        /// Example: 26 bytes give 26 / 3 / 4 = 2 points.
        /// </summary>
        internal static object DeserializeURMPoint(byte[] data)
        {
            int floatSize = 4;          // float is 4 bytes.
            int length = data.Length / 3 / floatSize;

            URMPoint[] resultPoints = new URMPoint[length];
            int offset = 0;
            for (int i = 0; i < length; i++)
            {
                resultPoints[i].X = BitConverter.ToSingle(data, offset);
                offset += floatSize;
                resultPoints[i].Y = BitConverter.ToSingle(data, offset);
                offset += floatSize;
                resultPoints[i].vel = BitConverter.ToSingle(data, offset);
                offset += floatSize;
            }

            return resultPoints;
        }

        /// <summary>
        /// Maps the type names recorded in a BinaryFormatter stream to types, matching on the name
        /// only, after array suffixes are stripped.
        /// </summary>
        private sealed class StoredTypeBinder : SerializationBinder
        {
            /// <summary>
            /// System types listed here are accepted but left to the formatter's default binding.
            /// </summary>
            private static readonly HashSet<string> AllowedSystemTypes = new HashSet<string>
            {
                "System.DateTime", "System.String", "System.Boolean", "System.Byte", "System.SByte", "System.Char",
                "System.Int16", "System.UInt16", "System.Int32", "System.UInt32", "System.Int64", "System.UInt64",
                "System.Single", "System.Double"
            };

            /// <summary>
            /// Data types keyed by full name; they bind to the types loaded in this process,
            /// whatever assembly name the stream records.
            /// </summary>
            private static readonly Dictionary<string, Type> AllowedDataTypes = new Dictionary<string, Type>
            {
                { typeof(IVector3D).FullName, typeof(IVector3D) },
                { typeof(DVector3D).FullName, typeof(DVector3D) },
                { typeof(DPoint).FullName, typeof(DPoint) }
            };

            /// <summary>
            /// Strips and counts every trailing [] pair, then wraps the matched element type that
            /// many times. Example: DPoint's full name followed by [] gives rank 1 and binds to
            /// DPoint[]. A null typeName is treated as empty and so is rejected.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                string elementName = typeName ?? string.Empty;
                int arrayRank = 0;
                while (elementName.EndsWith("[]", StringComparison.Ordinal))
                {
                    elementName = elementName.Substring(0, elementName.Length - 2);
                    arrayRank++;
                }

                Type dataType;
                if (AllowedDataTypes.TryGetValue(elementName, out dataType))
                {
                    for (int i = 0; i < arrayRank; i++)
                    {
                        dataType = dataType.MakeArrayType();
                    }

                    return dataType;
                }

                if (AllowedSystemTypes.Contains(elementName))
                {
                    // Returning null tells BinaryFormatter to resolve the type itself from
                    // assemblyName and typeName.
                    return null;
                }

                // Any other name, including [,] rank syntax or generic names, stops
                // deserialization here.
                throw new SerializationException("Type not allowed to deserialize: " + typeName);
            }
        }
    }
}
