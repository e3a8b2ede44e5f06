
/*
 * Scan-level geometry carries nothing beyond the dimension count inherited from GeomBase, set to
 * the given value or to zero. Its equality operators compare only that count. Two instances with
 * equal dimensions are therefore equal, whatever other state a subclass adds.
 */
namespace Alsaren.DataManager.Geometry
{
    public class ScanLevelGeometryBase : GeomBase
    {
        #region Construction and destruciton
        //////////////////////////////////////////////////////////////////////////
        public ScanLevelGeometryBase(int dim)
        {
            this.Dimensions(dim);
        }

        public ScanLevelGeometryBase()
        {
            this.Dimensions(0);
        }

        //////////////////////////////////////////////////////////////////////////
        #endregion

        #region Support methods, both public and internal
        //////////////////////////////////////////////////////////////////////////
        public static bool operator ==(ScanLevelGeometryBase a, ScanLevelGeometryBase ss)
        {
            if (a.Dimensions() != ss.Dimensions())
                return false;

            return true;
        }

        public static bool operator !=(ScanLevelGeometryBase a, ScanLevelGeometryBase ss)
        {
            return !(a == ss);
        }
        //////////////////////////////////////////////////////////////////////////
        #endregion
    }
}
