/*
 * Pauses a master process manager for the span of a using block. The constructor waits for the
 * manager and stops it, and Dispose restarts it with the render state captured at construction. If
 * no manager is passed, both steps are skipped and only the optional log lines run.
 */
using System;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Process
{
    internal class ProcessStopper : IDisposable
    {
 #region Private Fields *********************************************

        private MasterProcessManager _processManager;
        private readonly RenderUpdateState _renderUpdateState;
        /// <summary>
        /// Static and never assigned here, so it stays false and the log lines stay off.
        /// </summary>
        private static bool _debugProcessStopper;

 #endregion 
        public ProcessStopper(MasterProcessManager processManager = null, RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone)
        {
            _processManager = processManager;
            _renderUpdateState = renderUpdateState;
            Logger.WriteLineInfoIf(_debugProcessStopper, "ProcessStopper run");
            if (_processManager != null)
            {
                _processManager.WaitAndStop();
            }
        }


 #region IDisposable Members *********************************************

        public void Dispose()
        {
            if (_processManager != null)
            {
                // Restarts with the state captured in the constructor, which is RenderDone unless
                // the caller passed another one.
                _processManager.Start(_renderUpdateState);
            }

            Logger.WriteLineInfoIf(_debugProcessStopper, "ProcessStopper end");
        }

 #endregion

    }
}
