using System;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Options of a process unit link, given as numbers in the process configuration.
    /// </summary>
    [Flags]
    public enum ProcessUnitOptions
    {
        InParallelCandidate = 1,
        InPathParallelCandidate = 2,
        IsFrameProcessingCandicate = 4,
        TimeBasedUpdate = 8,
    }
}
