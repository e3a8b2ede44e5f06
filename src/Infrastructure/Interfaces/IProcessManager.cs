using System;
using System.Collections.Generic;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.DataManager.Infrastructure.Interfaces
{
    /// <summary>
    /// What a client sees of a process manager: activation, cine control, viewport and the
    /// image-processing settings of the bound record.
    /// </summary>
    public interface IProcessManager
    {
        ICineController CineController { get; }
        bool IsActive { get; }
        LayoutSections LayoutSection { get; }
        string ProcessUnitSection { get; }
        bool ReadCineLoop { get; set; }

        /// <summary>
        /// Activation is counted: each Activate(true) needs a matching Activate(false).
        /// </summary>
        void Activate(bool active);
        IntRect GetViewPort(string processUnitName);
        void SetWindow(IntRect region);
        IDisposable CreateTransaction();
        object ComputeParameter(RecordParams name, object placememt);
        double GetConfigValue(string section, string sectionSuffix, string paramName, double def);
        string GetConfigValue(string section, string sectionSuffix, string paramName, string def);
        IList<double> GetConfigValue(string section, string paramName, IList<double> def);
    }
}
