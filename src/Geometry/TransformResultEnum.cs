/*
 * Outcome codes of a transform, with Success as the zero value.
 */
namespace Alsaren.DataManager.Geometry
{
    public enum TransformResultEnum
    {
        Success,
        Fail,
        WrongGridSize,
        WrongKind,
        WrongExtents,
        InputOutOfRange
    }
}
