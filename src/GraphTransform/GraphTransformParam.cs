/*
 * Bundles the inputs for one graph transform pass: frames, their mode records, the image LUT
 * proxy, a data manager time stamp and flags for zoom and color. The constructor fills all of
 * them.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;

namespace Alsaren.DataManager.GraphTransform
{
    public class GraphTransformParam
    {
        public TimeStamp DataMgrTimeStamp { get; private set; }
        internal ImagelutProxy ImgLutMsg { get; private set; }
        public Frame[] Frames { get; private set; }
        public ModeRecord[] ModeRecords { get; private set; }
        public bool RzOn { get; private set; }
        /// <summary>
        /// These two flags stay publicly writable after construction. ColorEnable is true when the
        /// constructor argument is omitted.
        /// </summary>
        public bool TissueCopiedFromCache { get; set; }
        public bool ColorEnable { get; set; }
        public GraphTransformParam(bool rzOn, Frame[] frames, ModeRecord[] modeRecords, ImagelutProxy encWrap, TimeStamp dataMgrTimeStamp, bool colorEnable = true)
        {
            RzOn = rzOn;
            Frames = frames;
            ModeRecords = modeRecords;
            ImgLutMsg = encWrap;
            DataMgrTimeStamp = dataMgrTimeStamp;
            ColorEnable = colorEnable;
        }
    }
}
