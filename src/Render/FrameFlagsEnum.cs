/*
 * Frame state bits; each is one bit, so states combine, for example 0x03.
 */
using System;

namespace Alsaren.DataManager.Render
{
    [Flags]
    public enum FrameFlagsEnum
    {
        Occupied     = 0x01,
        Enabled      = 0x02,
        AllocatedData= 0x04,
        DelayRelease = 0x08
    }
}
