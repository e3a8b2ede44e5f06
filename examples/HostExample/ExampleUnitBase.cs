/*
 * Shared IProcessUnit plumbing for the example's units. They keep the mode record linked by
 * ProModeRecord, the viewport and the run mode, and look up the mode's raw frame for a render
 * time. Initialize succeeds only once a mode has been linked, so SetLinkParam must come first.
 * Parameters set on a unit are kept per name under a lock and read back. The other interface
 * members report success or do nothing, except GetLinkParam, which always reports false, and
 * CalcParameter, which returns RUN_ERROR.
 */
using Alsaren.DataManager;
using System.Collections.Generic;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Processing;
using Alsaren.Infrastructure.DataTypes;
using ProcessMgr;

namespace HostExample
{
    /// <summary>
    /// What the example's process units share: the mode record and viewport the chain hands in,
    /// and the parameters set on them (a name a unit was never given is NotHandled, so the
    /// manager asks the next unit).
    /// </summary>
    public abstract class ExampleUnitBase : IProcessUnit
    {
        /// <summary>
        /// Accessed only under its own lock in SetParam and GetParam.
        /// </summary>
        private readonly Dictionary<RecordParams, object> _params = new Dictionary<RecordParams, object>();

        protected ExampleUnitBase(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ModeRecord Mode { get; private set; }

        public IntRect ViewPort { get; private set; }

        public RunModeEnum RunMode { get; private set; }

        public string GetName()
        {
            return Name;
        }

        public void SetRunMode(RunModeEnum runMode)
        {
            RunMode = runMode;
        }

        public virtual void Clear()
        {
        }

        public virtual bool Initialize()
        {
            // False until a mode record has been linked.
            return Mode != null;
        }

        public virtual void SetLinkParam(ProcessorCmdEnum paramName, object param)
        {
            // Only the mode record is taken here; subclasses add their own link names, as the
            // display unit does for the render manager.
            if (paramName == ProcessorCmdEnum.ProModeRecord)
            {
                Mode = (ModeRecord)param;
            }
        }

        public bool GetLinkParam(ProcessorCmdEnum paramName, out object param)
        {
            // No link parameter is ever returned.
            param = null;
            return false;
        }

        /// <summary>The frame of the unit's mode at the given time, from its raw input.</summary>
        public virtual Frame Update(double dataManagerTime)
        {
            // Null when no mode is linked, and a null frame makes the display unit skip the draw.
            return Mode?.RawInput.GetFrame(new TimeStamp(dataManagerTime));
        }

        public abstract Frame Update(Frame frame);

        public virtual void SetViewPort(IntRect viewPort)
        {
            ViewPort = viewPort;
        }

        public TransactionResult StartTransaction()
        {
            return TransactionResult.OK;
        }

        public TransactionResult DoTransaction()
        {
            return TransactionResult.OK;
        }

        public ParamResult SetParam(DataModelBase dmObject, RecordParams paramName, object param)
        {
            lock (_params)
            {
                // The data model object is ignored; the last value set for a name wins.
                _params[paramName] = param;
            }
            return ParamResult.OK;
        }

        public ParamResult GetParam(DataModelBase dmObject, RecordParams paramName, out object param)
        {
            lock (_params)
            {
                return _params.TryGetValue(paramName, out param) ? ParamResult.OK : ParamResult.NotHandled;
            }
        }

        public RunResult CalcParameter(DataModelBase dmObject, RecordParams paramName, object placement, ref object returnValue)
        {
            // Calculates nothing and reports an error for every name.
            return RunResult.RUN_ERROR;
        }

        public virtual RunResult Release()
        {
            return RunResult.PROCESS_OK;
        }

        public void SetLinkOptions(IList<ProcessUnitOptions> options)
        {
        }

        public void SetScannerCtrl(UpdateIdEnum enumValue)
        {
        }

        public void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
        }

        public bool IsTimeDependent()
        {
            // Both flags report false for every unit.
            return false;
        }

        public bool IsRenderPromoter()
        {
            return false;
        }
    }
}
