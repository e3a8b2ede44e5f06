/*
 * Builds a scan-level geometry whose only state is the dimension count taken from the processing
 * cache; the time stamp is not read.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;

namespace Alsaren.DataManager.Geometry
{
    public class ScanLevelGeometry : ScanLevelGeometryBase
    {
        #region Construction and destruciton
        public ScanLevelGeometry(ProcessingCache processingCache, TimeStamp time)
        {
            this.Dimensions(processingCache.Dimensions());
        }
        #endregion
    }
}
