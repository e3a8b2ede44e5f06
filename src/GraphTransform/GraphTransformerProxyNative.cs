/*
 * Wraps a native graph-transform object in the shared library behind IGraphTransform. The object
 * is created against an ImagePP handle, and every call passes that handle back. SetParameter
 * inspects the runtime type of the value and routes it to one of six typed native setters,
 * converting booleans, numbers and enums to double along the way. GetParameter reads back only
 * three parameter ids and returns null otherwise. Transform and PMVI calls marshal managed
 * parameters into sequential structs, pin the time-motion tables for the call, and turn a false
 * native result into an InvalidOperationException. Dispose deletes the native object once.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.GraphTransform;

namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>
    /// Linux counterpart of GraphTransformerProxy for libAlsaren_GraphTransformer_Native.so. The
    /// native API there has one typed entry point per value kind, not a single VARIANT setter.
    /// </summary>
    public class GraphTransformerProxyNative : IGraphTransform, IDisposable
    {
        /// <summary>
        /// The returned pointer is stored as is. The caller must Dispose this instance to release
        /// the native object.
        /// </summary>
        public GraphTransformerProxyNative(ImagePP imagePpRes)
        {
            _handle = PIA_CreateGraphTransformObj(imagePpRes.Handle);
        }

        public void Dispose()
        {
            // Clearing _handle before the delete makes a repeated Dispose a no-op instead of a
            // second native delete.
            if (_handle != IntPtr.Zero)
            {
                var tmpH = _handle;
                _handle = IntPtr.Zero;
                PIA_DeleteGraphTransformObj(tmpH);
            }
        }

        /// <summary>
        /// The type tests run in order and the first match wins. Vectors go to the point setters;
        /// bool, int, float, double and FImModesEnum all become a double; strings and double arrays
        /// have their own setters; anything else is unboxed as IntPtr. A null value or an unlisted
        /// type such as long reaches that last cast and throws, and the catch rethrows it
        /// unchanged.
        /// </summary>
        public bool SetParameter(RecordParams param, string mode, object value)
        {
            try
            {
                if (value is DVector3D dVector3D)
                {
                    var v = new Vector3DNative(dVector3D);
                    return PIA_SetParameterDPOINT(_handle, (int)param, mode, v);
                }
                // IVector3D components are widened to double, because Vector3DNative holds four
                // doubles even on the integer-point path.
                if (value is IVector3D iVector3D)
                {
                    var v = new Vector3DNative(iVector3D);
                    return PIA_SetParameterIPOINT(_handle, (int) param, mode, v);
                }
                // A bool travels as a number: true becomes 1 and false becomes 0, and the int is
                // implicitly widened to 1.0 or 0.0 for the double setter.
                if (value is bool)
                {
                    var b = (bool) value ? 1 : 0;
                    return PIA_SetParameterDouble(_handle, (int) param, mode, b);
                }

                // Only these exact boxed types match. Boxed short or long, for example, skip this
                // branch and fall through to the IntPtr cast.
                if (value is int ||
                    value is float ||
                    value is double ||
                    value is FImModesEnum)
                {
                    var d = 0d;
                    // An enum is turned into its underlying int first. An enum member whose value
                    // is 3 goes through "3" and becomes 3.0, rather than its name being parsed.
                    if (value is FImModesEnum val)
                    {
                        d = Convert.ToDouble(((int) val).ToString());
                    }
                    else d = Convert.ToDouble(value.ToString());
                    return PIA_SetParameterDouble(_handle, (int) param, mode, d);
                }

                if (value is string)
                {
                    return PIA_SetParameterString(_handle, (int)param, mode, (string)value);
                }
                // The array is passed with its own length, because the marshaller sends a double[]
                // as a pointer to its first element and the native side cannot otherwise know its
                // size.
                if (value is double[])
                {
                    if (value is double[] array)
                        return PIA_SetParameterArray(_handle, (int)param, mode, array, array.Length);
                    return false;
                }
                // The final fallback unboxes the value as IntPtr, so only a boxed IntPtr succeeds
                // here.
                return PIA_SetParameterPointer(_handle, (int)param, mode, (IntPtr)value);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public bool Initialize()
        {
            return PIA_Initialize(_handle);
        }

        /// <summary>
        /// There is no tissue-only initialisation in this library, so every call throws
        /// NotSupportedException.
        /// </summary>
        public bool InitializeTissueOnly()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only three parameter ids can be read back. Any other id, or a native read that returns
        /// false, gives null, so callers must handle null for every request.
        /// </summary>
        public object GetParameter(RecordParams paramId, string mode)
        {
            try
            {
                // This id is read as a point. The four doubles are truncated to int to build an
                // IVector3D, so X = 7.9 comes back as 7.
                if (paramId == RecordParams.BlwFrqEffDim)
                {
                    var vector = new Vector3DNative();
                    if (PIA_GetParameterIPOINT(_handle, (int) paramId, mode, ref vector))
                    {
                        return new IVector3D((int)vector.X, (int)vector.Y, (int)vector.Z, (int)vector.Dim);
                    }
                }
                else if (paramId == RecordParams.Angle || paramId == RecordParams.ImagingRange)
                {
                    var fValue = 0d;
                    if (PIA_GetParameterDouble(_handle, (int)paramId, mode, ref fValue))
                    {
                        return (int)fValue;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies both TransformParam values into this file's shorter TransformParamNative and
        /// passes the destination's start address; a false result throws.
        /// </summary>
        public void TransformBFrameMix(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect)
        {
            var ret = PIA_TransformBFrameMix(_handle, new TransformParamNative(par1), new TransformParamNative(par2),
                pitch,
                destination.Start, dirtyRect);
            if (!ret)
                throw new InvalidOperationException("TransformB failed");
        }


        /// <summary>
        /// Same two-parameter marshalling as TransformBFrameMix; a false result throws.
        /// </summary>
        public void TransformBPPIFrame(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect)
        {
            var ret = PIA_TransformBPPIFrame(_handle, new TransformParamNative(par1), new TransformParamNative(par2),
                pitch,
                destination.Start, dirtyRect);
            if (!ret)
                throw new InvalidOperationException("Transform B+PPI failed");
        }

        /// <summary>
        /// Same two-parameter marshalling as TransformBFrameMix; a false result throws.
        /// </summary>
        public void TransformColorFrameOnly(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect)
        {
            var ret = PIA_TransformColorFrameOnly(_handle, new TransformParamNative(par1), new TransformParamNative(par2),
                pitch,
                destination.Start, dirtyRect);
            if (!ret)
                throw new InvalidOperationException("TransformB failed");
        }

        /// <summary>
        /// The native entry point takes a single parameter set, the destination start address,
        /// pitch and dirtyRect; a false result throws.
        /// </summary>
        public void Transform2DFrameOnly(TransformParam par, int pitch, NativeArray destination, IntRect dirtyRect,
            IntPtr needleMask,
            bool doNeedleEnhance = false)
        {
            var ret = PIA_Transform2DFrameOnly(_handle, new TransformParamNative(par), pitch, destination.Start,
               dirtyRect);
            if (!ret)
                throw new InvalidOperationException("TransformB failed");
        }

        /// <summary>
        /// Converts one parameter set and forwards pitch and dirtyRect; a false native result
        /// throws.
        /// </summary>
        public void TransformPMVIFrameOnly(TransformParam par, int pitch, NativeArray destination,
            IntRect dirtyRect)
        {
            var ret = PIA_TransformPMVIFrameOnly(_handle, new TransformParamNative(par), pitch, destination.Start,
                dirtyRect);
            if (!ret)
                throw new InvalidOperationException("TransformB failed");
        }


        /// <summary>
        /// stream and outaccfirst are caller-owned raw pointers that must stay valid for the call;
        /// width and height are passed unchecked.
        /// </summary>
        public void SetPMVIAccFirst(IntPtr stream, IntPtr outaccfirst, int width, int height)
        {
            var ret = PIA_SetAccFirst(_handle, stream, outaccfirst, width, height);
            if (!ret)
                throw new InvalidOperationException("SetPMVIAccFirst failed");
        }

        /// <summary>
        /// Forwards colorindex and both caller-owned pointers unchanged; a false result throws.
        /// </summary>
        public void GetPMVIAccFrame(IntPtr stream, int colorindex, IntPtr outacc)
        {
            var ret = PIA_GetAccdifference(_handle, stream, colorindex, outacc);
            if (!ret)
                throw new InvalidOperationException("GetPMVIAccFrame failed");
        }

        /// <summary>
        /// The native call fills tmpTimeIndex through the ref parameter. A false result throws, so
        /// the initial 0 is never returned to signal failure.
        /// </summary>
        public int GetPMVITimeIndex(IntPtr stream, int x, int y)
        {
            var tmpTimeIndex = 0;
            var ret = PIA_GetPMVITimeIndex(_handle, stream, x, y, ref tmpTimeIndex);
            if (!ret)
                throw new InvalidOperationException("GetPMVIAccFrame failed");

            return tmpTimeIndex;
        }

        /// <summary>
        /// A null stream1._colorTable throws NullReferenceException when its Address is read,
        /// before pinning matters.
        /// </summary>
        public void TransformTimeMotionLines(TransformParamTM stream1, int pitch, IntPtr destination,
            int destinationWidth, IntPtr preLine, bool upDown = false)
        {
            unsafe
            {
                // Pinning keeps the three tables in place while native code reads them, and the
                // pointers are valid only inside this block.
                fixed (void* pVectorTable = stream1.vectorTable, pVectorIndexTable = stream1.vectorIndexTable, pOffsetTable = stream1.vectorOffsetTable)
                {
                    var par = new TransformParamTMNative()
                    {
                        streamType = stream1._streamType,
                        vectorNum = stream1.TotalVectors,
                        colorTbl = stream1._colorTable.Address,
                        vectorTbl = new IntPtr(pVectorTable),
                        vectorIndexTbl = new IntPtr(pVectorIndexTable),
                        vectorOffsetTbl = new IntPtr(pOffsetTable)
                    };
                    var ret = PIA_TransformTimeMotionLines(_handle, par, pitch, destination, destinationWidth, preLine,
                        upDown);
                    if (!ret)
                        throw new InvalidOperationException("TransformB failed");
                }
            }
        }


        public unsafe void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch,
            IntPtr destination,
            int destinationWidth, bool upDown = false)
        {
            // Both streams' six tables are pinned together so both parameter structs hold valid
            // pointers during the single native call.
            fixed (void* pVectorTable1 = stream1.vectorTable, pVectorIndexTable1 = stream1.vectorIndexTable,
                       pOffsetTable1 = stream1.vectorOffsetTable, pVectorTable = stream2.vectorTable, pVectorIndexTable = stream2.vectorIndexTable,
                       pOffsetTable = stream2.vectorOffsetTable)
            {
                var par1 = new TransformParamTMNative()
                {
                    streamType = stream1._streamType,
                    vectorNum = stream1.TotalVectors,
                    colorTbl = stream1._colorTable.Address,
                    vectorTbl = new IntPtr(pVectorTable1),
                    vectorIndexTbl = new IntPtr(pVectorIndexTable1),
                    vectorOffsetTbl = new IntPtr(pOffsetTable1)
                };
                var par2 = new TransformParamTMNative()
                {
                    streamType = stream2._streamType,
                    vectorNum = stream2.TotalVectors,
                    colorTbl = stream2._colorTable.Address,
                    vectorTbl = new IntPtr(pVectorTable),
                    vectorIndexTbl = new IntPtr(pVectorIndexTable),
                    vectorOffsetTbl = new IntPtr(pOffsetTable)
                };
                var ret = PIA_TransformTimeMotionLinesMix(_handle, par1, par2, pitch, destination, destinationWidth,
                    upDown);
                if (!ret)
                    throw new InvalidOperationException("TransformTimeMotion failed");
            }
        }

        /// <summary>
        /// Native object pointer: set in the constructor and cleared by Dispose.
        /// </summary>
        private IntPtr _handle;

        #region Nested Type

        /// <summary>
        /// Four sequential doubles form the point layout shared by both point setters and the point
        /// getter. The integer and double vector types therefore reach native code in the same
        /// format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Vector3DNative
        {
            public double X;
            public double Y;
            public double Z;
            public double Dim;

            public Vector3DNative(IVector3D vector3D)
            {
                X = vector3D.X;
                Y = vector3D.Y;
                Z = vector3D.Z;
                Dim = vector3D.Dim;
            }

            public Vector3DNative(DVector3D vector3D)
            {
                X = vector3D.X;
                Y = vector3D.Y;
                Z = vector3D.Z;
                Dim = vector3D.Dim;
            }

        }

        /// <summary>
        /// This struct has only stream type, stream and color table, with none of the extra fields
        /// in GraphTransformerProxy's version. It must match the struct this shared library reads,
        /// field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TransformParamNative
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string _streamType;
            public IntPtr _stream;
            public IntPtr _colorTable;

            public TransformParamNative(TransformParam par)
            {
                _streamType = par._streamType;
                _stream = par._stream;
                // A null color table is sent as a null pointer instead of being dereferenced.
                _colorTable = par._colorTable == null ? IntPtr.Zero : par._colorTable.Address;
            }
        }



        /// <summary>
        /// Sequential layout: the native side reads these fields in declaration order, so they must
        /// not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TransformParamTMNative
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string streamType;
            public IntPtr vectorTbl; //输入, 256元素表, 二维插值
            public int vectorNum;    //输入, vectorTbl数组长度
            public IntPtr vectorIndexTbl; //输入, vectorTbl里面的索引表, 长度等于扫查线数
            public IntPtr vectorOffsetTbl; //输入, vectorTbl里面的索引表, 长度等于扫查线数
            public IntPtr colorTbl;  //输出, 主要是利用红色值
        }
        #endregion

        #region PInvoke Imports

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern IntPtr PIA_CreateGraphTransformObj(
            IntPtr imagePPHandle
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern void PIA_DeleteGraphTransformObj(
            IntPtr pObj
        );

        /// <summary>
        /// The typed setters replace a single variant-based setter. Each receives the parameter id
        /// and mode with a value already converted on the managed side.
        /// </summary>
        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterDPOINT(
            IntPtr p,
            int paramId,
            string mode,
            Vector3DNative val
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterIPOINT(
            IntPtr p,
            int paramId,
            string mode,
            Vector3DNative val
        );


        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterString(
            IntPtr p,
            int paramId,
            string mode,
            string val
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterDouble(
            IntPtr p,
            int paramId,
            string mode,
            double val
        );

        /// <summary>
        /// arrayLen must equal the number of doubles behind val; SetParameter supplies
        /// array.Length.
        /// </summary>
        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterArray(
            IntPtr p,
            int paramId,
            string mode,
            double[] val,
            int arrayLen
        );

        /// <summary>
        /// val is passed as a raw address; what it points to is interpreted by the native side for
        /// the given parameter id.
        /// </summary>
        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetParameterPointer(
            IntPtr p,
            int paramId,
            string mode,
            IntPtr val
        );


        /// <summary>
        /// The marshaller copies the struct in and back out, so the four doubles written natively
        /// land in the managed vector.
        /// </summary>
        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_GetParameterIPOINT(
           IntPtr p,
           int paramId,
           string mode,
           ref Vector3DNative value
        );

        /// <summary>
        /// The double is written back through the ref parameter only if the native side stores it;
        /// GetParameter uses it only when the call returns true.
        /// </summary>
        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_GetParameterDouble(
           IntPtr p,
           int paramId,
           string mode,
           ref double value
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_Initialize(
            IntPtr p
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_Transform2DFrameOnly(
            IntPtr p,
            TransformParamNative par,
            int pitch,
            IntPtr destination,
            IntRect dirtyRect);

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformPMVIFrameOnly(
                IntPtr p,
                TransformParamNative par,
                int pitch,
                IntPtr destination,
                IntRect dirtyRect);


        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_SetAccFirst(
            IntPtr p,
            IntPtr stream,
            IntPtr outaccfirst,
            int width,
            int height
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_GetAccdifference(
            IntPtr p,
            IntPtr stream,
            int colorIndex,
            IntPtr outacc
        );

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_GetPMVITimeIndex(
                IntPtr p,
                IntPtr stream,
                int x,
                int y,
                ref int timeindex);


        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformBFrameMix(
            IntPtr p,
            TransformParamNative par1,
            TransformParamNative par2,
            int pitch,
                IntPtr destination,
            IntRect dirtyRect);



        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformBPPIFrame(
            IntPtr p,
            TransformParamNative par1,
            TransformParamNative par2,
            int pitch,
                IntPtr destination,
            IntRect dirtyRect);

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformColorFrameOnly(
            IntPtr p,
            TransformParamNative par1,
            TransformParamNative par2,
            int pitch,
            IntPtr destination,
            IntRect dirtyRect);

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformTimeMotionLines(
            IntPtr p,
            TransformParamTMNative par,
            int pitch,
            IntPtr destination,
            int destinationWidth,
            IntPtr preLine,
            bool upDown = false);

        [DllImport(dllName: "libAlsaren_GraphTransformer_Native.so")]
        static extern bool PIA_TransformTimeMotionLinesMix(
            IntPtr p,
            TransformParamTMNative par1,
            TransformParamTMNative par2,
            int pitch,
            IntPtr destination,
            int destinationWidth,
            bool upDown = false);
        #endregion
    }
}
