/*
 * Whether geometry changes are ignored (0) or used (1).
 */
namespace Alsaren.DataManager.Render
{
    public enum GeomChangeEnum
    {
        IgnoreGeomChanges,
        UseGeomChanges
    }
}
