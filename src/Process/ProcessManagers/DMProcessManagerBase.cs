/*
 * Defines the process manager contracts. The base IDMProcessManager covers the record, parameter
 * access, render manager creation, flow render suppression, last frame times and stopper scopes.
 * The master variant adds slave management, render promoter registration, scheduled replay, render
 * stopping and post-processing failure and recovery events. The slave variant binds to one master
 * and can break display sync through a disposable scope. Two internal enums mark the render update
 * outcome and the time-motion scroll kind.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Alsaren.Acq;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure.DataTypes;
using JetBrains.Annotations;
using Alsaren.DataManager.Process.RenderLayouts;
using Alsaren.DataManager.Geometry;
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using System.Runtime.CompilerServices;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Process.ProcessManagers
{
    public interface IDMProcessManager
    {
        /// <summary>
        /// Suppression is requested, returned to normal or backed out through these three calls,
        /// and IsFlowSuppressed reports the current state; the interface sets no call order.
        /// </summary>
        void SuppressFlowRender();
        void RequestNormalFlowRender();
        void BacktoNormalFlowRender();
        bool IsFlowSuppressed { get; }

        bool Terminating { get; set; }
        Record Record { get; set; }

        bool IsSlave { get; }
        bool WorkingModeChanging { get; set; } // has been moved from RenderManagerBase

        /// <summary>
        /// SetParameter reports a bool, while GetParameter returns the value as an object.
        /// </summary>
        bool SetParameter(DataModelBase dmObject, RecordParams paramName, object param);
        object GetParameter(DataModelBase dmObject, RecordParams paramName);
        IRenderManager CreateRenderManager();
        IRenderManager RenderManager { get; }
        void ClearProcessUnitList();

        TimeStamp Last2DFrameTime { get; set; }
        TimeStamp LastFrameTime { get; set; }
        /// <summary>
        /// Returns an IDisposable, so callers can bound the stop with a using block.
        /// </summary>
        IDisposable CreateStopper();
        event EventHandler TissueRenderUpdated;
        event EventHandler RecordChanged;
        void RequestSingleThreadCineloop(RecordParams paramName, bool singleThread);
    }

    public interface IMasterProcessManager : IDMProcessManager
    {
        bool IsSyncDisplay { get; set; }
        event EventHandler PostProcessingFailed;
        event EventHandler PostProcessingRecovered;
        event Action<RenderTypeEnum> RenderBegin;
        bool HasSlave { get; }
        /// <summary>
        /// Looks up a slave by predicate among those added through AddSlave.
        /// </summary>
        ISlaveProcessManager FindSlave(Predicate<ISlaveProcessManager> predicate);
        void AddSlave(ISlaveProcessManager slave);
        void RemoveSlave(ISlaveProcessManager slave);
        void ForceActivate(bool active);
        /// <summary>
        /// Pairs with IProcessUnit.IsRenderPromoter; register says whether the unit is added or
        /// removed.
        /// </summary>
        void RegisterRenderPromoter(IProcessUnit promoter, bool register);
        /// <summary>
        /// Replays at the given schedule times; the CancellationTokenSource lets the caller cancel.
        /// </summary>
        void ReplayByShedule(IReadableList<double> scheduleTime, System.Threading.CancellationTokenSource token);
        void StopRender();
        void UpdateReplayStrategy();
    }

    public interface ISlaveProcessManager : IDMProcessManager
    {
        /// <summary>
        /// Master is read-only here and changes only through SetMaster.
        /// </summary>
        IMasterProcessManager Master { get; }
        void SetMaster(IMasterProcessManager master);
        /// <summary>
        /// Returns an IDisposable whose lifetime bounds the break from master sync.
        /// </summary>
        IDisposable CreateSlaveSyncBreaker();
        bool IsZoomReference { get; }
        void ForceActivate(bool active);
    }

    internal enum RenderUpdateState
    {
        RenderDone,
        RedrawSlave,
    }

    /// <summary>
    /// Scroll kinds: no scroll, absolute or relative.
    /// </summary>
    internal enum TmScrollType
    {
        TmScrollNo,
        TmScrollAbsolute,
        TmScrollRelative
    }
}
