using System;
using System.Runtime.InteropServices;

namespace Alsaren.Acq
{
    /// <summary>
    /// One slot of the frame-context ring that the acquisition side fills and the receiver thread
    /// drains. A slot is ready when both Mask and Mask2 hold the marker 0x7F007F7E.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DMFrameContext
    {
        public int Mask;
        public int Index;
        public int stream;
        public double timetag;
        public IntPtr frameAddress;
        public int frameSize;
        public int GridSizeX;
        public int GridSizeY;
        public int volumePos;
        public int Focus;
        public IntPtr frameAddressCBI;
        public int sampleSize;
        public int Mask2;
    }
}
