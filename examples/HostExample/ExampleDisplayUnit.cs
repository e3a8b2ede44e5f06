/*
 * Scan-converts the frame that a render pass asks for into a 32-bit canvas the size of the
 * viewport, and records a checksum for each frame time. Initialize builds the native transformer
 * from the linked mode record's image parameters. Update(double) takes the frame from the base
 * class, resizes the canvas if the viewport area changed, and rebuilds the colour table from
 * ExampleImageLut through the render manager's gamma table. It then transforms, copies the pixels
 * out, checksums them and raises FrameDrawn. Release disposes the transformer and canvas, so
 * Initialize must run again before the next draw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Utilities;
using Alsaren.GraphTransform;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;
using ProcessMgr;

namespace HostExample
{
    /// <summary>
    /// The display unit of the example's chain: scan-converts its mode's frame for the time of a
    /// render pass into a canvas of its viewport's size (32-bit pixels, grey ramp through the
    /// render manager's gamma table) and keeps the count and a checksum of each drawn canvas.
    /// </summary>
    public class ExampleDisplayUnit : ExampleUnitBase
    {
        /// <summary>
        /// Guards the drawn map, the draw count and the native buffers, which Update and the
        /// property getters all touch.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by frame time, so a redraw of the same time overwrites its checksum; the count is
        /// of distinct frames, and the values come out in ascending time order.
        /// </summary>
        private readonly SortedDictionary<double, long> _drawn = new SortedDictionary<double, long>();
        /// <summary>
        /// Counts every completed draw, redraws included.
        /// </summary>
        private int _draws;
        private GraphTransformerProxyNative _transformer;
        /// <summary>
        /// Holds w * h * 4 bytes, one 32-bit pixel per point; a 400x300 viewport gives 480000
        /// bytes.
        /// </summary>
        private NativeArray _canvas;
        private ColorTable _colors;
        /// <summary>
        /// Set only through SetLinkParam; while it is null, no gamma is applied and no Dirty flag
        /// is set.
        /// </summary>
        private IRenderManager _renderManager;

        public ExampleDisplayUnit() : base(nameof(ExampleDisplayUnit))
        {
        }

        /// <summary>Number of frames drawn (a frame drawn again counts once).</summary>
        public int Drawn
        {
            get { lock (_lock) return _drawn.Count; }
        }

        /// <summary>Number of draws, redraws included.</summary>
        public int Draws
        {
            get { lock (_lock) return _draws; }
        }

        /// <summary>Raised after each draw with the time of the frame drawn.</summary>
        public event Action<double> FrameDrawn;

        /// <summary>Checksum of the canvas last drawn for each frame, in frame time order.</summary>
        public long[] Checksums
        {
            get { lock (_lock) return new List<long>(_drawn.Values).ToArray(); }
        }

        public double[] Times
        {
            get { lock (_lock) return new List<double>(_drawn.Keys).ToArray(); }
        }

        public override void SetLinkParam(ProcessorCmdEnum paramName, object param)
        {
            // The base call keeps the mode record handling, and this override adds the render
            // manager.
            base.SetLinkParam(paramName, param);
            if (paramName == ProcessorCmdEnum.RenderManager)
            {
                _renderManager = (IRenderManager)param;
            }
        }

        public override bool Initialize()
        {
            lock (_lock)
            {
                // The ??= keeps an existing transformer on a repeat call; with no mode linked, it
                // stays null and Initialize returns false.
                _transformer ??= Mode == null ? null : new GraphTransformerProxyNative(Mode.Record.ImagePP);
                return _transformer != null;
            }
        }

        public override Frame Update(double dataManagerTime)
        {
            Frame frame = base.Update(dataManagerTime);
            int w = ViewPort.Width, h = ViewPort.Height;
            // No frame, no transformer or an empty viewport means no draw, no count and no event.
            if (frame == null || _transformer == null || w <= 0 || h <= 0)
            {
                return null;
            }
            lock (_lock)
            {
                // The long arithmetic keeps the byte count from overflowing int on large
                // viewports; the canvas is reallocated only when the area changes.
                if (_canvas == null || _canvas.Length != (long)w * h * 4)
                {
                    _canvas?.Dispose();
                    _canvas = new NativeArray((long)w * h * 4);
                }
                // Rebuilt on every draw, so a change to invert or to the gamma table shows on the
                // next frame; the source table is disposed once ThroughGamma has copied its
                // entries.
                _colors?.Dispose();
                using (var table = ExampleImageLut.GetColorTable(Mode))
                {
                    _colors = new ColorTable(ThroughGamma(table, _renderManager?.GammaTable));
                }
                // The grid, vector increment and output size are set on every draw, since the
                // frame or the viewport can differ between passes.
                _transformer.SetParameter(RecordParams.RawInput_GridSize, "B", new IVector3D(frame.GridSize.X, frame.GridSize.Y));
                _transformer.SetParameter(RecordParams.VectorIncrement, "B", frame.VectorIncrement);
                _transformer.SetParameter(RecordParams.Grid_Out_Size, "B", new IVector3D(w, h));
                var par = new TransformParam { _streamType = "B", _stream = frame.FrameAddress(), _colorTable = _colors };
                // The row stride is w * 4 bytes, and the whole canvas rectangle is filled.
                _transformer.Transform2DFrameOnly(par, w * 4, _canvas, new IntRect(0, 0, w, h), IntPtr.Zero);
                var pixels = new byte[_canvas.Length];
                Marshal.Copy(_canvas.Start, pixels, 0, pixels.Length);
                // The checksum is taken from a managed copy of the canvas.
                _drawn[(double)frame.FrameTime] = LiveJob.Checksum(pixels);
                _draws++;
                if (_renderManager != null)
                {
                    _renderManager.Dirty = true;
                }
            }
            // Raised after the lock is released. Null is returned because this unit ends the chain
            // and passes no frame on.
            FrameDrawn?.Invoke((double)frame.FrameTime);
            return null;
        }

        public override Frame Update(Frame frame)
        {
            // Only the time of the given frame is used, so the frame that the mode's raw input
            // holds for that time is drawn.
            return Update((double)frame.FrameTime);
        }

        /// <summary>The colour table's entries with each channel through the gamma table, when there is one.</summary>
        private static int[] ThroughGamma(ColorTable table, int[] gamma)
        {
            // Copies the native table into managed ints; with a null gamma the loop never runs and
            // the entries come back unchanged.
            var colors = new int[table.Length];
            Marshal.Copy(table.Address, colors, 0, colors.Length);
            for (int i = 0; gamma != null && i < colors.Length; i++)
            {
                int c = colors[i];
                // Alpha is kept, and each colour byte is looked up in the gamma table; with
                // gamma[128] = 200, entry 0xFF808080 becomes 0xFFC8C8C8.
                colors[i] = (int)(c & 0xFF000000) | GammaChannel(c >> 16, gamma) << 16 | GammaChannel(c >> 8, gamma) << 8 | GammaChannel(c, gamma);
            }
            return colors;
        }

        private static int GammaChannel(int channel, int[] gamma)
        {
            // The mask strips the upper bytes that the shifts leave, including sign bits from c >>
            // 16.
            channel &= 0xFF;
            // A channel past the end of the gamma table is kept as is. The result is clamped to
            // 0..255 so that it cannot spill into a neighbouring channel.
            return channel < gamma.Length ? Math.Clamp(gamma[channel], 0, 255) : channel;
        }

        public override RunResult Release()
        {
            lock (_lock)
            {
                // Once the transformer is null, Update draws nothing until Initialize runs again.
                _transformer?.Dispose();
                _transformer = null;
                _canvas?.Dispose();
                _canvas = null;
            }
            return RunResult.PROCESS_OK;
        }
    }
}
