/*
 * Justification choices, numbered Left 0, Center 1 and Right 2.
 */
namespace Alsaren.DataManager.Geometry
{
    internal enum JustificationEnum
    {
        Left,
        Center,
        Right
    }
}
