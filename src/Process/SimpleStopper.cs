/*
 * Wraps a using block and, unlike a stopper that halts processing, leaves the manager running.
 * Construction only stores the manager and writes an optional log line. Dispose asks the manager
 * to redraw its frozen regions when the block ends.
 */
using System;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Process
{
    internal class SimpleStopper : IDisposable
    {
 #region Private Fields *********************************************

        private MasterProcessManager _processManager;
        private readonly RenderUpdateState _renderUpdateState;
        /// <summary>
        /// Static and never assigned here, so it stays false and both log lines stay off.
        /// </summary>
        private static bool _debugProcessStopper;

 #endregion 
        public SimpleStopper(MasterProcessManager processManager = null, RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone)
        {
            _processManager = processManager;
            _renderUpdateState = renderUpdateState;
            Logger.WriteLineInfoIf(_debugProcessStopper, "SimpleStopper run");
        }


 #region IDisposable Members *********************************************

        public void Dispose()
        {
            if (_processManager != null)
            {
                // With no manager passed, nothing is redrawn and only the log call runs.
                _processManager.RedrawFrozenRegions();
            }

            Logger.WriteLineInfoIf(_debugProcessStopper, "SimpleStopper end");
        }

 #endregion

    }
}
