using System;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.Acq
{
    /// <summary>
    /// A second data block that arrives with a main frame (e.g. the CBI samples), copied into a
    /// frame of its own by the post-processing.
    /// </summary>
    public class AffiliateFrame
    {
        public int DataId { get; set; }

        public IntPtr FrameAddress { get; set; }

        /// <summary>Bytes per sample.</summary>
        public int SampleSize { get; set; }

        public SampleTypeEnum SampleType { get; set; }

        /// <summary>Seconds after the main frame's time.</summary>
        public double TimeOffset { get; set; }
    }
}
