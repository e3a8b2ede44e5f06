/*
 * Fills the probe-level fields from the processing cache's mode record at one time stamp. These
 * are the scan origin, elevation, roll and tilt, each zero when the record lacks it. The
 * constructor runs Initialize immediately.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;

namespace Alsaren.DataManager.Geometry
{
    public class ProbeLevelGeometry : ProbeLevelGeometryBase
    {
        #region  Construction

        public ProbeLevelGeometry(ProcessingCache processingCache, TimeStamp time)
        {
            Initialize(processingCache, time);
        }

        #endregion

        #region Non-public methods central to algorithm that files are expected to access.


        /// <summary>
        /// Always returns true, and it never sets the dimension count, which therefore stays at the
        /// GeomBase default of zero.
        /// </summary>
        internal bool Initialize(ProcessingCache processingCache, TimeStamp time)
        {
            ModeRecord mode = processingCache.ModeRecord;

            this._ssOrigo = mode.GetDirectValue(RecordParams.ScanOrigo, time, new DVector3D(0.0, 0.0, 0.0), false);

            this._ssElevation = mode.GetDirectValue(RecordParams.Elevation, time, 0.0, false);
            this._ssRoll = mode.GetDirectValue(RecordParams.Roll, time, 0.0, false);
            this._ssTilt = mode.GetDirectValue(RecordParams.Tilt, time, 0.0, false);

            return true;
        }

        #endregion
    }
}
