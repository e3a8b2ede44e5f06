/*
 * Coordinate levels: BeamLevel explicitly 0, then ScanLevel 1 and ProbeLevel 2.
 */
namespace Alsaren.DataManager.Processing
{
    public enum CoordTypeEnum
    {
        BeamLevel = 0,
        ScanLevel,
        ProbeLevel
    }
}
