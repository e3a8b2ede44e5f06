/*
 * Disposable post-processing contract: allocate frames by time and data id (focus defaults to 0)
 * or as affiliate frames, release frames, and signal frame events.
 */
using System;
using Alsaren.Acq;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;

namespace Alsaren.DataManager.FrameProcess
{
    public interface IPostProcess:IDisposable
    {
        Frame AllocateFrame(TimeStamp time, int dataId, int focus = 0);
        bool ReleaseFrame(Frame frame);
        bool FrameEvent(Frame frame);
        Frame AllocateAffiliateFrame(TimeStamp time, AffiliateFrame affiliateFrame);
    }
}
