/*
 * Beam-level geometry kinds numbered from None = 0; the tilt and free 3D variants come last,
 * starting with Sector_3DTilt at 9.
 */
namespace Alsaren.DataManager.Geometry
{
    public enum BeamLevelGeomEnum
    {
        None,
        Trace,
        DopplerSector,
        DopplerLinear,
        MModeSector,
        MModeLinear,
        Video,
        Sector,
        Linear,
        Sector_3DTilt,
        Linear_3DTilt,
        Linear_Free3D,
        Linear_Flow3D,
        Sector_Free3D
    }
}
