/*
 * Declares a scan converter: parameters are set per stream type, Initialize prepares it, and the
 * Transform calls then draw frames or time-motion columns into a destination addressed by pitch.
 * Drawing is limited to a dirty rectangle. The PMVI calls work on an accumulation buffer supplied
 * by the caller.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.GraphTransform
{
    /// <summary>
    /// A scan converter: parameters per stream type, then frames and time-motion lines drawn into a
    /// 32-bit image of the given pitch.
    /// </summary>
    public interface IGraphTransform
    {
        /// <summary>
        /// mode is the stream type string, such as "B", that TransformParam._streamType names
        /// later.
        /// </summary>
        bool SetParameter(RecordParams param, string mode, object value);

        object GetParameter(RecordParams paramId, string mode);

        /// <summary>
        /// In ScanConversionJob it is called after the SetParameter calls and before any transform.
        /// </summary>
        bool Initialize();

        bool InitializeTissueOnly();

        void Transform2DFrameOnly(TransformParam par, int pitch, NativeArray destination, IntRect dirtyRect,
            IntPtr needleMask, bool doNeedleEnhance = false);

        void TransformPMVIFrameOnly(TransformParam par, int pitch, NativeArray destination, IntRect dirtyRect);

        /// <summary>
        /// par1 and par2 are two streams drawn into one image, as B with C in ScanConversionJob.
        /// </summary>
        void TransformBFrameMix(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect);

        void TransformBPPIFrame(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect);

        void TransformColorFrameOnly(TransformParam par1, TransformParam par2, int pitch, NativeArray destination,
            IntRect dirtyRect);

        /// <summary>
        /// ScanConversionJob passes samples as width and beams as height, with an output buffer the
        /// size of the frame.
        /// </summary>
        void SetPMVIAccFirst(IntPtr stream, IntPtr outaccfirst, int width, int height);

        void GetPMVIAccFrame(IntPtr stream, int colorindex, IntPtr outacc);

        int GetPMVITimeIndex(IntPtr stream, int x, int y);

        void TransformTimeMotionLines(TransformParamTM stream1, int pitch, IntPtr destination,
            int destinationWidth, IntPtr preLine, bool upDown = false);

        void TransformTimeMotionLinesMix(TransformParamTM stream1, TransformParamTM stream2, int pitch,
            IntPtr destination, int destinationWidth, bool upDown = false);
    }
}
