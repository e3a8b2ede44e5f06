/*
 * Chooses whether time intervals combine by union or by intersection.
 */
namespace Alsaren.DataManager.Base
{
    public enum TimeIntervalType
    {
        Union,
        Intersection // 重和
    }
}
