/*
 * Transaction entry kinds, with SetParameter as the only member.
 */
namespace Alsaren.DataManager
{
    public enum TransactionEntryType
    {
        SetParameter
    }
}
