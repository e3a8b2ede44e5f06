/*
 * Flags enum of mode kinds. Each member is one bit, so a value can hold several, for example
 * Tissue2D | Flow2D = 0x60; bit 0x200 is not assigned.
 */
using System;

namespace Alsaren.DataManager.Modes
{
    [Flags]
    public enum ModeTypeEnum
    {
        None      = 0x0000,
        Trace     = 0x0001,
        DopplerCW = 0x0002,
        DopplerPW = 0x0004,
        TissueMMode = 0x0008,
        FlowMMode = 0x0010,
        Tissue2D = 0x0020,
        Flow2D = 0x0040,
        Tissue3D = 0x0080,
        Flow3D   = 0x0100,
        DerivedTrace = 0x0400,
        DopplerAudio = 0x0800,
        FlowMAM = 0x1000
    }
}
