/*
 * Action kinds NoOfCine, CineFromInt and CineFromTime, numbered 0 to 2.
 */
namespace Alsaren.DataManager.Records
{
    internal enum ActionTypeEnum
    {
        NoOfCine,
        CineFromInt,
        CineFromTime
    }
}
