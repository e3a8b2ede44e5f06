using System;
using System.Collections.Generic;

namespace Alsaren.DataManager.Interfaces
{
    /// <summary>
    /// Optional host service that shows the process units of a chain and can disable some of
    /// them; the chain is rebuilt when it raises RestartProcessEvent.
    /// </summary>
    public interface IAnalysisDebugTool
    {
        /// <summary>
        /// Units shown by the tool, keyed by the item's ToString().
        /// </summary>
        IDictionary<string, IProcessUnitItem> DebugProcessCollection { get; }

        /// <summary>
        /// True while the tool decides which units run.
        /// </summary>
        bool IsDisableProcess { get; }

        event EventHandler RestartProcessEvent;

        void AddProcessUnitItem(IProcessUnitItem item);

        /// <summary>
        /// True when the unit named unitName, at sub-chain level level of item key, is disabled.
        /// </summary>
        bool ExamProcessDebugInfor(string key, string unitName, int level);

        void RaiseUpdateEvent();
    }
}
