/*
 * Builds a sliding window of live frames for three live modes. Each incoming frame contributes one
 * packet-sized slice to a native buffer. Once the buffer is full, the oldest slices are shifted
 * out and the new one is appended, so a complete window is reported every slide frames. Flow
 * rendering is suppressed until the first complete window and re-enabled whenever a window
 * completes. RequestReset only sets a flag, and the next SlideCombinePacket call acts on it.
 */
using System;
using static Alsaren.DataManager.Acq.AcqAdapter;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Memory;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Visuals;

namespace Alsaren.DataManager.ImageBuffer
{
    public class FrameSlideBuffer : IDisposable
    {
        private readonly NativeArray _frameBuffer = new NativeArray(0);
        /// <summary>
        /// Number of packet slices currently held in the buffer.
        /// </summary>
        private int _currentPacket;
        private IVector3D _gridSize;
        private bool _doReset;
        /// <summary>
        /// Becomes true at the first shift after the buffer has filled. Until then, completions are
        /// not reported.
        /// </summary>
        private bool _enable = false;

        // ReSharper disable once InconsistentNaming
        private ILiveFlowRenderCtrl _livevisual;

        // ReSharper disable once InconsistentNaming
        private ILiveFlowRenderCtrl LiveVisual =>
            _livevisual ?? (_livevisual =
                (ILiveFlowRenderCtrl) ServiceManager.Instance.GetService<IProbeManager>().ScanImage.LiveVisual);

        public FrameTimeTag FrameTime { get; set; }

        public IntPtr Buffer => _frameBuffer.Start;

        public void Dispose()
        {
            _frameBuffer.Dispose();
        }

        public void Reset()
        {
            _currentPacket = 0;
            _enable = false;
            // Releases the native frame buffer as well as restarting the packet count.
            Dispose();
        }

        private bool AddFrame(FrameInfoMsg msg, Frame input, int packetSize, int slidePackets)
        {
            // The first packet fixes the grid for the whole window.
            if (_currentPacket == 0)
            {
                _gridSize = input.GridSize;
            }
            else if (input.GridSize != _gridSize)
            {
                // A grid change restarts the window from empty. The frame is released and nothing
                // is reported.
                _currentPacket = 0;
                FrameTime = msg.Timetag;
                Frame.Release(input);
                return false;
            }


            var frameLengthInBytes = input.AllocatedSize();
            // The buffer only grows, so a smaller frame reuses the existing allocation.
            if (_frameBuffer.Length < frameLengthInBytes)
            {
                _frameBuffer.Resize(frameLengthInBytes);
            }

            // Each frame contributes only this many leading bytes. For example, a 1000-byte frame
            // with packetSize 4 gives 250 bytes per packet.
            var lengthPerPacket = frameLengthInBytes / packetSize;
            // Buffer full: the first slidePackets slices are dropped. With packetSize 4 and slide
            // 1, slices 1..3 move to 0..2 and the new frame goes into slot 3, which brings the
            // count back to 4 and reports a window. With slide 2, a window is reported every
            // second frame.
            if (_currentPacket >= packetSize)
            {
                _enable = true;
                _currentPacket = packetSize - slidePackets;
                FrameTime = msg.Timetag;
                NativeMemory.Copy(_frameBuffer.Start, _frameBuffer.Start + slidePackets * lengthPerPacket,
                    _currentPacket * lengthPerPacket);
            }

            NativeMemory.Copy(_frameBuffer.Start + _currentPacket * lengthPerPacket, msg.FrameAddress,
                lengthPerPacket);
            Frame.Release(input);
            _currentPacket++;
            return _enable && _currentPacket == packetSize;
        }

        public bool SlideCombinePacket(FrameInfoMsg msg, Modes.LiveModeRecord modeRecord, IPostProcess process)
        {
            var modeRecordLocal = modeRecord;
            // With no mode record, the frame passes through as if complete.
            if (modeRecordLocal == null) return true;
            // Modes other than these three are not windowed and always pass through.
            if ((modeRecordLocal.Kind().Description != N.Mpdi
                 && modeRecordLocal.Kind().Description != N.Mpdi_CBI
                 && modeRecordLocal.Kind().Description != N.Mcfi)) return true;
            if (_doReset)
            {
                _doReset = false;
                _enable = false;
                _currentPacket = 0;
            }

            var curTime = msg.Timetag.Time;
            // Window length in packets comes from the duration parameter. The slide step is looked
            // up at this frame's time.
            var totalPacket = modeRecordLocal.GetParameter<int>(RecordParams.SlideWindowDuration, 0);
            var slide =
                modeRecordLocal.GetParameter<int>(RecordParams.SlideWindowInterval, 0, curTime,
                    ParamCategoryEnum.BaseOn);
            if (!_enable)
            {
                LiveVisual.SuppressFlowRender();
            }

            if (totalPacket > 0 && slide > 0)
            {
                // If slide exceeds the duration, the window size becomes slide. packetSize -
                // slidePackets is then 0, so each shift replaces the whole window.
                int interval = Math.Max(totalPacket, slide);
                var frame = process.AllocateFrame(curTime, msg.DataNo, msg.Focus);

                if (AddFrame(msg, frame, interval, slide))
                {
                    LiveVisual.RequestNormalFlowRender();
                    return true;
                }

                return false;
            }

            // A non-positive duration or slide disables windowing and reports no completion.
            return false;
        }

        public void RequestReset()
        {
            _doReset = true;
        }
    }
}
