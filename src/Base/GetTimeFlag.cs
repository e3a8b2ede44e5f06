/*
 * Bit flags for first, last and current; All sets all three bits, giving 7.
 */
using System;

namespace Alsaren.DataManager.Base
{
    [Flags]
    public enum GetTimeFlag
    {
        No = 0,
        First = 1,
        Last = 2,
        FirstLast = First | Last,
        Current = 4,
        All = FirstLast | Current
    }
}
