using System;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.Acq
{
    /// <summary>
    /// The data layer's side of acquisition: the acquisition side sets parameters (transactions
    /// between TAG_BEGIN and TAG_END), delivers frames directly or through the frame-context ring
    /// at DMFrameContextAddress, and ends quick updates.
    /// </summary>
    public interface IAcqReceiver
    {
        IntPtr DMFrameContextAddress { get; }

        void OnSetParam(int id, RecordParams name, object value);

        void OnFrameData(int dataId, double time, IntPtr frameAddress, int frameSize, int samples,
            int beams, int volumePos, AffiliateFrame[] affiliateFrames = null);

        void EndQuickUpdate(int id);

        /// <summary>Holds off frame-time updates until disposed.</summary>
        IDisposable LockOnUpdateTimetag();
    }
}
