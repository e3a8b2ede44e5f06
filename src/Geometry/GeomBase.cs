/*
 * Stores a dimension count shared by every geometry level; it starts at zero and subclasses set it
 * through Dimensions(int).
 */
namespace Alsaren.DataManager.Geometry
{
    public class GeomBase
    {
        #region Member Variables
        private int _dimensions = 0;
        #endregion

        protected GeomBase()
        {
        }

        #region Accessors
        protected internal void Dimensions(int dim)
        {
            this._dimensions = dim;
        }

        protected internal int Dimensions()
        {
            return this._dimensions;
        }
        #endregion
    }
}
