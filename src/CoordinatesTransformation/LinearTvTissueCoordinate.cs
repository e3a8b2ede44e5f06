/*
 * Adds nothing to ConvexTvTissueCoordinate: the constructor passes the render cache and time stamp
 * straight to the base.
 */
namespace Alsaren.DataManager.CoordinatesTransformation
{
    using Alsaren.DataManager.Render;

    public class LinearTvTissueCoordinate : ConvexTvTissueCoordinate
    {
        public LinearTvTissueCoordinate(RenderCache renderCache, Data.TimeStamp tiemStamp) : base(renderCache, tiemStamp)
        {
        }
    }
}
