/*
 * Beam-level 3D geometry choice, with None3D as the zero default.
 */
namespace Alsaren.DataManager.Geometry
{
    public enum BeamLevelGeom3DEnum
    {
        None3D,
        Tilted
    }
}
