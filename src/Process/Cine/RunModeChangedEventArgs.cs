/*
 * Event data carrying the run mode that was in effect before a run mode change.
 */
using System;

namespace Alsaren.DataManager.Process.Cine
{
    internal class RunModeChangedEventArgs : EventArgs
    {
        public RunModeChangedEventArgs(RunModeEnum preRunMode)
        {
            PreRunMode = preRunMode;
        }

        public RunModeEnum PreRunMode { get; private set; }
    }
}
