/*
 * Allocates and releases frames, and reserves queue blocks of a given size flagged for doppler.
 */
using System;
using Alsaren.DataManager.ImageBuffer;

namespace Alsaren.DataManager.FrameProcess
{
    internal interface IFrameManager
    {
        bool ReleaseFrame(Frame frame);
        Frame AllocateFrame();
        IntPtr AllocateBlockInQueue(long size, bool doppler);
    }
}
