/*
 * Broadcast options NoBroadCast, BroadCast and BroadCastMsg, numbered 0 to 2.
 */
namespace Alsaren.DataManager.Base
{
    public enum BroadCastTypeEnum
    {
        NoBroadCast,
        BroadCast,
        BroadCastMsg
    }
}
