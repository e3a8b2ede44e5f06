using System;

namespace ProcessMgr
{
    /// <summary>
    /// Result of setting or getting a process-unit parameter. Errors are negative; zero and the
    /// positive flags (which may be ORed together) count as success.
    /// </summary>
    [Flags]
    public enum ParamResult
    {
        OK = 0,
        ChangeDefaultOK = 0x1,
        ValueAjusted = 0x2,
        OutOfRange = 0x4,
        MallocErr = 0x8,
        DrawingRequired = 0x10,
        SampleLineN = 0x20,
        View0BOffset = 0x40,
        OutputAreaN = 0x80,
        Ignored = 0x100,
        NotHandled = 0x200,
        InvalidParam = unchecked((int)0x80000001),
        PreCondErr = unchecked((int)0x80000002),
        NoRecord = unchecked((int)0x80000004),
        RDERR_NOTUSE = unchecked((int)0x80000008),
    }
}
