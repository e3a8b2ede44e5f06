/*
 * Wraps a native graph-transform object behind IGraphTransform. The constructor asks
 * GraphTransformer.dll for an object bound to an ImagePP handle, and every later call passes that
 * handle back with marshalled copies of its arguments. Before each transform, managed parameter
 * objects are copied into sequential structs. Time-motion calls pin their managed tables so the
 * native side can read them through raw pointers. A false result from a transform or PMVI call
 * becomes an InvalidOperationException, while SetParameter and both Initialize methods return the
 * native bool unchanged. Dispose deletes the native object once and clears the handle.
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
    /// Adapts IGraphTransform to the native converter in GraphTransformer.dll. Every call passes
    /// _handle, so nothing may be called before construction succeeds or after Dispose.
    /// </summary>
    public class GraphTransformerProxy : IGraphTransform, IDisposable
    {
        /// <summary>
        /// The pointer returned for the ImagePP handle is stored without inspection. The caller
        /// owns this instance and must Dispose it to release the native object.
        /// </summary>
        public GraphTransformerProxy(ImagePP imagePpRes)
        {
            _handle = PIA_CreateGraphTransformObj(imagePpRes.Handle);
        }

        public void Dispose()
        {
            // The handle is copied and cleared before the native delete. A second Dispose then
            // sees IntPtr.Zero and does nothing, so the same object is never deleted twice.
            if (_handle != IntPtr.Zero)
            {
                var tmpH = _handle;
                _handle = IntPtr.Zero;
                PIA_DeleteGraphTransformObj(tmpH);
            }
        }

        /// <summary>
        /// The enum is passed as its int value, and the value goes through VarParam.ToNative before
        /// it is marshalled to the native object parameter. The native bool is returned unchanged,
        /// and an exception from either the conversion or the call reaches the caller.
        /// </summary>
        public bool SetParameter(RecordParams param, string mode, object value)
        {
            try
            {
                return PIA_SetParameter(_handle, (int)param, mode, VarParam.ToNative(value));
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// A false result here is returned, not thrown, unlike the transform methods, so callers
        /// must check it themselves.
        /// </summary>
        public bool Initialize()
        {
            return PIA_Initialize(_handle);
        }

        /// <summary>
        /// Same contract as Initialize: the native result is returned directly.
        /// </summary>
        public bool InitializeTissueOnly()
        {
            return PIA_InitializeTissueOnly(_handle);
        }

        /// <summary>
        /// The value arrives through the ref object parameter and is the only thing returned; the
        /// native success flag held in ret is not passed on.
        /// </summary>
        public object GetParameter(RecordParams paramId, string mode)
        {
            object value = null;
            var ret = PIA_GetParameter(_handle, (int)paramId, mode, ref value);
            return value;
        }

        /// <summary>
        /// Each TransformParam is copied into a TransformParamNative struct. The destination
        /// NativeArray is reduced to its Start address, so the native side gets only that address
        /// and pitch, and the buffer size is not checked here. A false result throws.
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
        /// Uses the same two-parameter marshalling as TransformBFrameMix; a false native result
        /// becomes an InvalidOperationException.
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
        /// Uses the same two-parameter marshalling as TransformBFrameMix; a false native result
        /// throws.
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
        /// Converts a single parameter set. maskPtr and bDoNeedleEnhance are forwarded exactly as
        /// given, and a false result throws.
        /// </summary>
        public void Transform2DFrameOnly(TransformParam par, int pitch, NativeArray destination, IntRect dirtyRect, IntPtr maskPtr,
            bool bDoNeedleEnhance = false)
        {
            var ret = PIA_Transform2DFrameOnly(_handle, new TransformParamNative(par), pitch, destination.Start,
                dirtyRect, maskPtr, bDoNeedleEnhance);
            if (!ret)
                throw new InvalidOperationException("TransformB failed");
        }

        /// <summary>
        /// Converts a single parameter set and passes only the destination's start address with
        /// pitch and dirtyRect; a false result throws.
        /// </summary>
        public void TransformPMVIFrameOnly(TransformParam par, int pitch, NativeArray destination,
            IntRect dirtyRect)
        {
            var ret = PIA_TransformPMVIFrameOnly(_handle, new TransformParamNative(par), pitch, destination.Start,
                dirtyRect);
            if (!ret)
                throw new InvalidOperationException("TransformPMVI failed");
        }


        /// <summary>
        /// All buffers are raw pointers owned by the caller. They must stay valid for the duration
        /// of the call, and width and height are passed through unchecked.
        /// </summary>
        public void SetPMVIAccFirst(IntPtr stream, IntPtr outaccfirst, int width, int height)
        {
            var ret = PIA_SetAccFirst(_handle, stream, outaccfirst, width, height);
            if (!ret)
                throw new InvalidOperationException("SetPMVIAccFirst failed");
        }

        /// <summary>
        /// Forwards colorindex and the two caller-owned pointers unchanged; a false native result
        /// throws.
        /// </summary>
        public void GetPMVIAccFrame(IntPtr stream, int colorindex, IntPtr outacc)
        {
            var ret = PIA_GetAccdifference(_handle, stream, colorindex, outacc);
            if (!ret)
                throw new InvalidOperationException("GetPMVIAccFrame failed");
        }

        /// <summary>
        /// tmpTimeIndex starts at 0 and is written by the native call through the ref parameter.
        /// Because a false result throws, any value returned comes from a successful call.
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
        /// stream1._colorTable is dereferenced for its Address, so a null color table throws
        /// NullReferenceException before any native call.
        /// </summary>
        public void TransformTimeMotionLines(TransformParamTM stream1, int pitch, IntPtr destination,
            int destinationWidth, IntPtr preLine, bool upDown = false)
        {
            unsafe
            {
                // The fixed statement pins the three managed tables so the garbage collector
                // cannot move them. Their addresses are valid only inside this block, which is why
                // the native call must stay within it.
                fixed (void* pVectorTable = stream1.vectorTable, pVectorIndexTable = stream1.vectorIndexTable, pOffsetTable = stream1.vectorOffsetTable)
                {
                    // vectorNum comes from TotalVectors and tells the native side how many entries
                    // vectorTbl holds.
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


        /// <summary>
        /// All six tables from both streams are pinned in one fixed statement. This keeps both
        /// parameter sets' pointers valid at the same time for the single native call.
        /// </summary>
        public unsafe void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch,
            IntPtr destination,
            int destinationWidth, bool upDown = false)
        {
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
        /// Native object pointer, set by the constructor and reset to IntPtr.Zero by Dispose.
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Field order and marshalling must match the struct the DLL expects. _streamType goes as
        /// an ANSI char pointer and _isSecondary as a single byte, so changing either shifts every
        /// later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TransformParamNative
        {
            [MarshalAs(UnmanagedType.LPStr)] public string _streamType;
            public IntPtr _stream;
            public IntPtr _colorTable;
            [MarshalAs(UnmanagedType.I1)] public bool _isSecondary;
            public double _adjustGain;

            public TransformParamNative(TransformParam par)
            {
                _streamType = par._streamType;
                _stream = par._stream;
                _isSecondary = par._isSecondary;
                // A missing color table is sent as a null pointer rather than dereferenced.
                _colorTable = par._colorTable == null ? IntPtr.Zero : par._colorTable.Address;
                _adjustGain = par._adjustGain;
            }
        }



        /// <summary>
        /// Sequential layout: the native side reads these fields in declaration order, so
        /// reordering them changes what it receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TransformParamTMNative
        {
            [MarshalAs(UnmanagedType.LPStr)] public string streamType;
            public IntPtr vectorTbl; //输入, 256元素表, 二维插值
            public int vectorNum; //输入, vectorTbl数组长度
            public IntPtr vectorIndexTbl; //输入, vectorTbl里面的索引表, 长度等于扫查线数
            public IntPtr vectorOffsetTbl; //输入, vectorTbl里面的索引表, 长度等于扫查线数
            public IntPtr colorTbl; //输出, 主要是利用红色值
        }


        #region PInvoke Imports

        /// <summary>
        /// These imports use default DllImport settings: strings use the default character set, and
        /// bool returns are marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(dllName: "GraphTransformer.dll")]
        static extern IntPtr PIA_CreateGraphTransformObj(
            IntPtr imagePPHandle
        );

        [DllImport(dllName: "GraphTransformer.dll")]
        static extern void PIA_DeleteGraphTransformObj(
            IntPtr pObj
        );

        /// <summary>
        /// val is declared as object, so by default the marshaller passes it as a VARIANT.
        /// </summary>
        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_SetParameter(
            IntPtr p,
            int paramId,
            string mode,
            object val
        );

        /// <summary>
        /// ref object is marshalled as a VARIANT in both directions, which lets the native side
        /// return any supported type.
        /// </summary>
        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_GetParameter(
           IntPtr p,
           int paramId,
           string mode,
           ref object value
        );
        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_Initialize(
            IntPtr p
        );


        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_InitializeTissueOnly(
            IntPtr p
        );

        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_Transform2DFrameOnly(
            IntPtr p,
            TransformParamNative par,
            int                  pitch,
            IntPtr               destination,
            IntRect              dirtyRect,
            IntPtr               needleMask,
            bool                 doNeedleEnhance);



        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_TransformPMVIFrameOnly(
                IntPtr p,
                TransformParamNative par,
                int pitch,
                IntPtr destination,
                IntRect dirtyRect);


        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_SetAccFirst(
            IntPtr p,
            IntPtr stream,
            IntPtr outaccfirst,
            int width,
            int height
        );

        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_GetAccdifference(
            IntPtr p,
            IntPtr stream,
            int colorIndex,
            IntPtr outacc
        );





        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_GetPMVITimeIndex(
                IntPtr p,
                IntPtr stream,
                int x,
                int y,
                ref int timeindex);


        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_TransformBFrameMix(
            IntPtr               p,
            TransformParamNative par1,
            TransformParamNative par2,
            int                  pitch,
            IntPtr               destination,
            IntRect              dirtyRect);



        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_TransformBPPIFrame(
            IntPtr               p,
            TransformParamNative par1,
            TransformParamNative par2,
            int                  pitch,
            IntPtr               destination,
            IntRect              dirtyRect);

        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_TransformColorFrameOnly(
            IntPtr p,
            TransformParamNative par1,
            TransformParamNative par2,
            int pitch,
            IntPtr destination,
            IntRect dirtyRect);



        [DllImport(dllName: "GraphTransformer.dll")]
        static extern bool PIA_TransformTimeMotionLines(
            IntPtr p,
            TransformParamTMNative par,
            int pitch,
            IntPtr destination,
            int destinationWidth,
            IntPtr preLine,
            bool upDown = false);

        [DllImport(dllName: "GraphTransformer.dll")]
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
