/*
 * Insert rules: RemoveEqual is 0 and KeepSecondValue is 1.
 */
namespace Alsaren.DataManager
{
    public enum ValueInsertRuleEnum
    {
        RemoveEqual,
        KeepSecondValue
    }
}
