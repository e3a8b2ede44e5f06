/*
 * Declares the process unit contract. It covers lifecycle calls (Initialize, Clear, Release,
 * SetRunMode), frame updates, link parameters and options, viewport, transactions, and parameter
 * set, get and calculate calls that return ProcessMgr result types. FlushType chooses between
 * flushing everything and keeping one entry. ISubProcessUnit takes a map from mode type to lists
 * of sub units.
 */
using System.Collections.Generic;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Interfaces;
using Alsaren.Infrastructure;
using Alsaren.DataManager.UpdateFlags;
using Alsaren.Models.Base;

namespace Alsaren.DataManager.Processing
{
    internal enum FlushType
    {
        FlushAll,
        KeepOne
    }

    public interface IProcessUnit :IProcessUnitCore
    {
        void SetRunMode(RunModeEnum runMode);
        void Clear();
        bool Initialize();
        void SetLinkParam(ProcessorCmdEnum paramName, object param);
        /// <summary>
        /// Reports through the bool whether the out parameter was filled.
        /// </summary>
        bool GetLinkParam(ProcessorCmdEnum paramName, out object param);
        /// <summary>
        /// One overload processes a given frame; the other updates from a data manager time and
        /// returns a Frame.
        /// </summary>
        Frame Update(Frame frame);
        Frame Update(double dataManagerTime);
        void SetViewPort(IntRect viewPort);
        /// <summary>
        /// StartTransaction and DoTransaction both return ProcessMgr.TransactionResult.
        /// </summary>
        ProcessMgr.TransactionResult StartTransaction();
        ProcessMgr.TransactionResult DoTransaction();
        ProcessMgr.ParamResult SetParam(DataModelBase dmObject, RecordParams paramName, object param);
        ProcessMgr.ParamResult GetParam(DataModelBase dmObject, RecordParams paramName, out object param);
        /// <summary>
        /// Result comes back through the ref returnValue, with the outcome as ProcessMgr.RunResult.
        /// </summary>
        ProcessMgr.RunResult CalcParameter(DataModelBase dmObject, RecordParams paramName, object placement, ref object returnValue);
        ProcessMgr.RunResult Release();
        void SetLinkOptions(IList<ProcessUnitOptions> options);
        void SetScannerCtrl(UpdateIdEnum enumValue);

        void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting);
        bool IsTimeDependent();

        /// <summary>
        /// Read alongside IMasterProcessManager.RegisterRenderPromoter, which takes units of this
        /// interface.
        /// </summary>
        bool IsRenderPromoter();
    }

    public interface ISubProcessUnit
    {
        void SetSubProcessUnits(Dictionary<ModeType, IList<IProcessUnit>> subProcessUnits);
    }
}
