/*
 * Static pass-through that forwards the simulated interrupt arguments unchanged to the AcqAdapter
 * singleton; affiliateFrames defaults to null and focus to 0.
 */
using System;
using Alsaren.Acq;

namespace Alsaren.DataManager.Acq
{
    public static class SimulationAcqAdapter
    {
        public static void InterruptSimu(int dsn, IntPtr address, int frameSize, int samples, int beams, double time, int volumeLocation, AffiliateFrame[] affiliateFrames = null, int focus = 0)
        {
            AcqAdapter.Instance.InterruptSimu(dsn, address, frameSize, samples, beams, time, volumeLocation, affiliateFrames, focus);
        }
    }
}
