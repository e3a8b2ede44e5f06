/*
 * Base process manager that owns a RenderManager and a ProcessUnitController, both built in the
 * constructor. It forwards parameter get, set and compute calls for the current Record to the
 * controller under the shared Mutex, and reacts to the record's data manager callbacks. Record
 * switches go through SetRecord, which unhooks the old record's callback, clears single-thread
 * cineloop requests and hooks the new record, all inside a CreateStopper scope. Transactions and
 * activation are both counted, so only the outermost start/end or the first/last activation
 * reaches the controller. Flow render suppression is a three-state flag moved by the
 * IDMProcessManager members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Infrastructure.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.Cine;
using ProcessMgr;
using Alsaren.DataManager.Process.ProcessUnits;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Models.Base;
namespace Alsaren.DataManager.Process.ProcessManagers
{
    internal abstract class ProcessManagerBase : IDMProcessManager, IProcessManager, ICineManagerHost
    {
        /// <summary>
        /// Lock taken by parameter access, transactions, activation, viewport changes, destruction
        /// and several callback branches; Monitor locks are re-entrant, so OnDestroy can call
        /// SetRecord while holding it.
        /// </summary>
        protected readonly object Mutex = new object();
        /// <summary>
        /// Net count of Activate(true) minus Activate(false) calls; OnActivate fires only when it
        /// moves from 0 to 1 or from 1 to 0.
        /// </summary>
        protected int _activeCounter;
        /// <summary>
        /// When true, the explicit IDMProcessManager.SetParameter logs every call with its id and
        /// value.
        /// </summary>
        private bool _debugPMW = false;
        internal bool _debugThread = false;
        private bool _disposed;

        /// <summary>
        /// Set to true by OnProcessUnitsChanged when the controller reports a changed unit list.
        /// </summary>
        protected bool ProcessUnitsChanged;

        /// <summary>
        /// Managing request of single thread cineloop.
        /// - When SingleThreadCineloop=Multi-threading, MotionMap & EF carries out their complete processing for each ring buffer frame before moving to next one.
        /// - When SingleThreadCineloop=Single-threading, MotionMap & EF carries out a segment of their computing for a ring buffer frame before moving to extracting next one.
        /// </summary>
        private readonly HashSet<RecordParams> _singleThreadCineloopRequest = new HashSet<RecordParams>();
        /// <summary>
        /// Three states: false means normal rendering, true means suppressed by SuppressFlowRender,
        /// and null means normal rendering was requested but BacktoNormalFlowRender or
        /// OnLiveSetupEnd has not yet reset it; IsFlowSuppressed is true for both true and null.
        /// </summary>
        private bool? _suppressFlow = false;
        private bool _readCineLoop;
        /// <summary>
        /// Nesting depth of open transactions; only the 0 to 1 and 1 to 0 transitions reach the
        /// controller.
        /// </summary>
        protected int TransactionLevel;
        /// <summary>
        /// Last viewport accepted by DoSetViewPort; rejected rectangles leave it unchanged.
        /// </summary>
        private IntRect _viewPort;

        /// <summary>
        /// While true, AttributeChanged and ModeDeleting callbacks do not clear the process unit
        /// list.
        /// </summary>
        protected bool SavingToFile;
        private bool _firstFrameRendered = false;

        /// <summary>
        /// The process manager managing the top level record.
        /// </summary>
        /// <param name="probeManager">相应探头管理器</param>
        protected ProcessManagerBase(IProbeManager probeManager)
        {
            ProbeManager = probeManager;
            SavingToFile = false;
            TransactionLevel = 0;
            // The RenderManager is created first because the controller is constructed with it.
            RenderManager = new RenderManager(this);
            ProcessUnitController = new ProcessUnitController(this, RenderManager);
            // The unit list is fetched once here and kept in ProcessUnits for all later parameter
            // pushes.
            ProcessUnits = ProcessUnitController.GetProcessUnitList();
            ProcessUnitController.ProcessUnitsChanged += OnProcessUnitsChanged;
            Record = null;
            CineManager = null;
            _readCineLoop = false;
            // Both frame times start at TimeStamp.ErrorTime until a frame time is assigned.
            Last2DFrameTime = TimeStamp.ErrorTime;
            LastFrameTime = TimeStamp.ErrorTime;
        }

        internal IProbeManager ProbeManager { get; }

        bool IDMProcessManager.Terminating { get; set; }

        public string Description { get; private set; }

        public Record Record { get; private set; }

        public ProcessUnitController ProcessUnitController { get; private set; }

        public ProcessUnitCollection ProcessUnits { get; private set; }

        public RenderManager RenderManager { get; private set; }

        public CineManager CineManager { get; protected set; }

        public bool HasViewPort { get; private set; }

        public bool Activated { get; private set; }

        public bool TimeMotionDisplay { get; private set; }

        public TimeStamp Last2DFrameTime { get; set; }

        public TimeStamp LastFrameTime { get; set; }

        public bool WorkingModeChanging { get; set; }

        public double ScanStartTime { get; set; }

        /// <summary>
        /// Single-threading mode is needed by some multi-threading mode(color or color dynamic, cbi).
        /// </summary>
        internal bool SingleThreadCineloop => _singleThreadCineloopRequest.Count > 0;

        /// <summary>
        /// When input a flag like "ColorDynamic" to manage the calculation mode of CinePostProcess
        /// to reduce thread running schedules as much as possible.
        /// </summary>
        /// <param name="paramName">Color/ColorDynamic/CBIEnable/...</param>
        /// <param name="singleThread">The specified flag requeries single thread cineloop or not</param>
        public void RequestSingleThreadCineloop(RecordParams paramName, bool singleThread)
        {
            // HashSet.Add and Remove return false for a duplicate or an absent key, so only real
            // changes are logged; requesting Color twice logs once, and one cancel removes it.
            if (singleThread)
            {
                if (_singleThreadCineloopRequest.Add(paramName))
                {
                    Logger.ForceWriteLine($"PM, {paramName} request SingleThreadCineloop.");
                }
            }
            else
            {
                if (_singleThreadCineloopRequest.Remove(paramName))
                {
                    Logger.ForceWriteLine($"PM, {paramName} cancel SingleThreadCineloop.");
                }
            }
        }

        public event EventHandler RecordChanging;

        public event EventHandler RecordChanged;

        public event EventHandler TissueRenderUpdated;

        /// <summary>
        /// Returns a disposable scope; this class wraps record switches, run mode changes, viewport
        /// changes and scanner control updates in one.
        /// </summary>
        public abstract IDisposable CreateStopper(RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone);

        protected virtual void OnTissueRenderUpdated()
        {
            TissueRenderUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clear operation cell list.
        /// </summary>
        public void ClearProcessUnitList()
        {
            ProcessUnitController.ClearProcessUnitList();
        }

        protected virtual bool OnIsSlave()
        {
            return false;
        }

        protected void OnCineLoopComputed(object sender, EventArgs eventArgs)
        {
            // The three cine values are copied only when CineManager implements ICineController.
            if (CineManager is ICineController ctrl)
            {
                ProcessUnits.SetParameter(Record, RecordParams.CineStartTime, ctrl.CineStartTime);
                ProcessUnits.SetParameter(Record, RecordParams.CineEndTime, ctrl.CineEndTime);
                ProcessUnits.SetParameter(Record, RecordParams.CineSpeed, ctrl.CineSpeed);
            }
        }

        protected virtual void OnCineChanged(object sender, CineChangedEventArgs eventArgs)
        {
            // CineManager is read once, so every property in this event is pushed from the same
            // controller; only properties named in ChangedProperties are updated.
            var ctrl = CineManager;
            foreach (var prop in eventArgs.ChangedProperties)
            {
                switch (prop)
                {
                    case CineProperty.CineStartTime:
                        if (ctrl != null)
                        {
                            ProcessUnits.SetParameter(Record, RecordParams.CineStartTime, ((ICineController)ctrl).CineStartTime);
                        }
                        break;
                    case CineProperty.CineEndTime:
                        if (ctrl != null)
                        {
                            ProcessUnits.SetParameter(Record, RecordParams.CineEndTime, ((ICineController)ctrl).CineEndTime);
                        }
                        break;
                    case CineProperty.Speed:
                        if (ctrl != null)
                        {
                            ProcessUnits.SetParameter(Record, RecordParams.CineSpeed, ((ICineController)ctrl).CineSpeed);
                        }
                        break;
                }
            }
        }

        protected void OnRunModeChanged(object sender, RunModeChangedEventArgs eventArgs)
        {
            // SetRunMode runs before OnStarted and the derived hook, so both already see the new
            // run mode.
            using (CreateStopper())
            {
                ProcessUnitController.SetRunMode(CineManager.RunMode);
                // Only a Live to Freeze transition calls OnStarted; other transitions just set the
                // mode and call the hook.
                if (eventArgs.PreRunMode == RunModeEnum.Live && CineManager.RunMode == RunModeEnum.Freeze)
                {
                    ProcessUnitController.OnStarted();
                }
                OnRunModeChanged(eventArgs.PreRunMode, CineManager.RunMode);
            }
        }

        protected virtual void OnRunModeChanged(RunModeEnum preRunMode, RunModeEnum runMode)
        {
        }

        protected virtual void OnProcessUnitsChanged(object sender, EventArgs eventArgs)
        {
            ProcessUnitsChanged = true;
            // TimeMotionDisplay falls back to false unless the controller reports a value, which
            // is unboxed as bool.
            TimeMotionDisplay = false;
            if (ProcessUnitController.GetParamTimeMotionDisplay(out object val))
            {
                TimeMotionDisplay = (bool)val;
            }
            ProcessUnits.SetParameter(Record, RecordParams.TimeMotioVisible, TimeMotionDisplay);
            // CineManager is dereferenced here, so it must be set before the controller raises
            // ProcessUnitsChanged.
            ProcessUnits.SetParameter(Record, RecordParams.HorizontalSweep, CineManager.HorizontalSweep);
        }

        protected virtual void OnActivate(bool active)
        {
            using (new Performance("Activate PM to {0}", active))
            {
                // A null data object is passed, and Activated is updated only after the controller
                // call returns.
                ProcessUnitController.SetParamActivate(null, active);
            }

            Activated = active;
        }

        /// <summary>
        /// Scope object for a batch of parameter changes: the constructor opens a level and Dispose
        /// closes it, so nested using blocks commit once at the outermost Dispose.
        /// </summary>
        public class Transaction : IDisposable
        {
            private readonly ProcessManagerBase _processManager;


            public Transaction(ProcessManagerBase processManager)
            {
                if (processManager == null) throw new ArgumentNullException("processManager");

                _processManager = processManager;
                _processManager.StartTransaction();
            }

            public void Dispose()
            {
                _processManager.DoTransaction();
            }
        }


        protected virtual void StartTransaction()
        {
            lock (Mutex)
            {
                TransactionLevel++;
                // Example: two nested Transactions raise the level to 1 (controller starts) and
                // then 2 (no call); closing them drops it to 1 (no call) and then 0 (controller
                // commits).
                if (TransactionLevel == 1)
                {
                    ProcessUnitController.StartTransaction();
                }
            }
        }

        protected virtual bool SetParameter(DataModelBase dmObject, RecordParams paramId, object param)
        {
            // RecordDescription and ModeGammaTable are handled here without taking the Mutex and
            // always report success.
            if (paramId == RecordParams.RecordDescription)
            {
                Description = (string)param;
                return true;
            }

            if (paramId == RecordParams.ModeGammaTable)
            {
                int[] tableSegment = param as int[];
                // An int[] or null replaces the soft gamma table; any other type leaves it alone,
                // but OnGammaTableChanged still runs.
                if (tableSegment != null || param == null)
                {
                    RenderManager.SetSoftGammaTable(tableSegment);
                }
                OnGammaTableChanged();
                return true;
            }

            lock (Mutex)
            {
                // A null dmObject falls back to the current Record.
                ParamResult succ = ProcessUnitController.SetParameter(dmObject ?? Record, paramId, param);
                if (ResultCheck.ReturnCodeSet(succ, ParamResult.RDERR_NOTUSE))
                {
                    succ = ParamResult.OK;//if parameter set to a useless process cell, don't  return false., in case of clientRender's stopping when waiting for macroEcho.
                }
                return ResultCheck.SUCCEEDED(succ);
            }
        }

        internal virtual void OnGammaTableChanged()
        {
        }

        protected void SetRecord(Record record)
        {
            // Setting the same record again is a no-op, so no events fire and single-thread
            // requests survive.
            if (record == Record)
            {
                return;
            }
            using (CreateStopper())
            {
                OnRecordChanging();

                // Single-thread requests belong to the previous record, so they are cleared before
                // the new record is stored.
                if (SingleThreadCineloop)
                {
                    _singleThreadCineloopRequest.Clear();
                    Logger.ForceWriteLine("PM, SingleThreadCineloop requests cleared by SetRecord.");
                }

                Record = record;
                OnRecordChanged();
            }
        }

        /// <summary>
        /// 获取参数
        /// </summary>
        /// <param name="dmObject">对于原始数据，非LiveEyeRecord时传null</param>
        /// <param name="paramId">参数id</param>
        /// <returns>请求的值</returns>
        private object GetParameter(DataModelBase dmObject, RecordParams paramId)
        {
            // HorizontalSweep is answered from CineManager.SweepSpeed without asking the
            // controller.
            if (paramId == RecordParams.HorizontalSweep)
            {
                return CineManager.SweepSpeed;
            }

            object val = null;
            lock (Mutex)
            {
                // Only a result of exactly ParamResult.OK returns the value; any other result
                // yields null.
                if (ProcessUnitController.GetParameter(dmObject ?? Record, paramId, ref val) == ParamResult.OK)
                {
                    return val;
                }
            }
            return null;
        }

        protected virtual void DoTransaction()
        {
            lock (Mutex)
            {
                // An unmatched DoTransaction is logged and ignored, so the level never drops below
                // zero.
                if (!(TransactionLevel > 0))
                {
                    Logger.WriteLineError("ProcessManager _transactionLevel <=0 when doing Transaction");
                    return;
                }
                TransactionLevel--;
                if (TransactionLevel == 0)
                {
                    ProcessUnitController.DoTransaction();
                }
            }
        }

        protected virtual void DoSetViewPort(IntRect viewPort)
        {
            // Empty or inverted rectangles, such as Left 10 and Right 10, are ignored and the
            // previous viewport stays in effect.
            if (viewPort.Left >= viewPort.Right || viewPort.Top >= viewPort.Bottom)
            {
                return;
            }
            using (CreateStopper())
            {
                _viewPort = viewPort;
                // HasViewPort follows IntRect.IsValid, which may still reject a rectangle that
                // passed the ordering check above.
                HasViewPort = _viewPort.IsValid();
                ProcessUnitController.SetViewPort(_viewPort);
            }
        }

        private object ComputeParameter(DataModelBase dmObject, RecordParams paramName, object placement)
        {
            lock (Mutex)
            {
                // Without a record there is nothing to compute against, so null is returned after
                // a warning.
                if (Record == null)
                {
                    Logger.WriteLineWarning("Record is null when ComputeParameter :{0}", paramName);
                    return null;
                }

                if (dmObject == null) dmObject = Record;

                object val;
                // The out value is returned whatever the controller's result.
                ProcessUnitController.ComputeParameter(dmObject, paramName, placement, out val, true);
                return val;
            }
        }

        #region Interface IDisposable

        /// <summary>
        /// 执行与释放或重置非托管资源关联的应用程序定义的任务。
        /// </summary>
        public void Dispose()
        {
            // Repeated calls are ignored; the flag is set only after OnDestroy returns.
            if (!_disposed)
            {
                using (new Performance("Dispose PM Entry instance"))
                {
                    OnDestroy();
                }
                _disposed = true;
            }
        }
        #endregion
        #region Interface IDMProcessManager

        IDisposable IDMProcessManager.CreateStopper()
        {
            return CreateStopper(RenderUpdateState.RenderDone);
        }
        #endregion

        protected virtual void OnDestroy()
        {
            lock (Mutex)
            {
                // SetRecord(null) unhooks the callback and raises RecordChanging and RecordChanged
                // before the controller is disposed.
                if (Record != null)
                {
                    SetRecord(null);
                }

                if (ProcessUnitController != null)
                {
                    ProcessUnitController.Dispose();
                }
            }
        }
        protected virtual void OnStartCallback(DataManageMessage message)
        {

        }
        protected virtual void OnStopCallback(DataManageMessage message)
        {

        }
        protected virtual void OnFlushCallback(DataManageMessage message)
        {
        }

        protected virtual void OnDeleted(ModeRecord dmObject)
        {

        }
        public virtual void UnRegisterCallBack()
        {
            // Record is dereferenced, so this must only be called while a record is set.
            Record.TriggerCallbackEvent -= OnDataManagerCallback;
        }
        protected virtual void OnDataManagerCallback(object me, DataManageMessage message)
        {
            UpdateIdEnum id = message.Description;
            // Negative ids fail the assertion in debug builds and are ignored in all builds.
            Debug.Assert((int)id >= 0);
            if ((int)id < 0) return;
            switch (id)
            {
                #region 属性等改变
                case UpdateIdEnum.AttributeChanged:
                    // don't call these if we're in the middle of calling them ourselves
                    lock (Mutex)
                    {
                        bool processUnitNeedUpdate = false;
                        // The list is cleared only for a live record that is not being saved and
                        // whose controller is not in the middle of a call.
                        if (IsLiveRecord() && !SavingToFile && !ProcessUnitController.CallingProcessUnit)
                        {
                            // After a data manager stop that has ended while running Live,
                            // clearing also needs VolumeThumbNailRenderEnable to be present and
                            // false; in every other case it proceeds.
                            if (IsLiveRecord() && !ProcessUnitController.StoppedByDM &&
                                ProcessUnitController.HasBeenStoppedByDM &&
                                CineManager.RunMode == RunModeEnum.Live)
                            {
                                if (Record.TryGetParameter(RecordParams.VolumeThumbNailRenderEnable, out var vtr) &&
                                    !(bool)vtr)
                                {
                                    processUnitNeedUpdate = true;
                                }
                            }
                            else
                            {
                                processUnitNeedUpdate = true;
                            }
                        }
                        if (processUnitNeedUpdate)
                        {
                            var isRender = message.SourceObject is RenderRecord;
                            var isMode = message.SourceObject is ModeRecord;
                            // Only changes coming from a RenderRecord or a ModeRecord clear the
                            // list.
                            if (isRender || isMode)
                            {
                                ProcessUnitController.ClearProcessUnitList();
                            }
                        }
                    }
                    break;
                #endregion
                case UpdateIdEnum.ForwardHandleExport:
                    // The message value must be a bool here; it is unboxed directly.
                    ProcessUnitController.OnFrameProcessingSetupStart((bool)message.Value);
                    break;
                case UpdateIdEnum.FinishHandleExport:
                    ProcessUnitController.OnFrameProcessingSetupEnd();
                    break;
                case UpdateIdEnum.RecordStarted:
                    OnStartCallback(message);
                    break;
                case UpdateIdEnum.RecordStopped:
                    OnStopCallback(message);
                    break;
                case UpdateIdEnum.BandFreqChanged:
                case UpdateIdEnum.TxFreqChanged:
                case UpdateIdEnum.BodyDepthChanged:
                case UpdateIdEnum.CineSpeedChanged:
                    // Scanner changes are forwarded under the Mutex inside a stopper, so rendering
                    // is paused while the units update.
                    lock (Mutex)
                    {
                        using (CreateStopper(RenderUpdateState.RenderDone))
                        {
                            ProcessUnits.SetScannerCtrl(id, true);
                        }
                    }
                    break;
                case UpdateIdEnum.ChangeExportOption:
                    ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.ChangeExportOption, message.Value, true, false);
                    break;
                case UpdateIdEnum.ModeDeleting:
                    lock (Mutex)
                    {
                        // When the current record itself is deleted, the property is nulled
                        // directly, without raising RecordChanging or RecordChanged or unhooking
                        // the callback.
                        if (message.SourceObject == Record)
                        {
                            Record = null;
                        }
                        else if (message.SourceObject is ModeRecord rtMode)
                        {
                            OnDeleted(rtMode);
                            // This is the same condition as in AttributeChanged, except that
                            // VolumeThumbNailRenderEnable is not checked.
                            if (IsLiveRecord() && !SavingToFile && !ProcessUnitController.CallingProcessUnit
                                && !(IsLiveRecord() && !ProcessUnitController.StoppedByDM
                                    && ProcessUnitController.HasBeenStoppedByDM && CineManager.RunMode == RunModeEnum.Live))
                            {
                                using (CreateStopper(RenderUpdateState.RenderDone))
                                {
                                    ProcessUnitController.ClearProcessUnitList();
                                    ProcessUnits.SetConnectionParameter(ProcessorCmdEnum.RecordStopped, new object(), true, false);
                                    ProcessUnits.SetScannerCtrl(UpdateIdEnum.FormatChanged, true);
                                    ProcessUnitController.RemoveInvisibleMode(rtMode);
                                }
                            }
                        }
                        // Pending transaction parameters are dropped for any deleted data model,
                        // whether or not the list was cleared.
                        if (message.SourceObject is DataModelBase dataModel)
                        {
                            ProcessUnitController.RemoveTransactionParams(dataModel);
                        }
                    }
                    break;
                case UpdateIdEnum.FormatChanged:
                case UpdateIdEnum.RemoveFlashPoints:
                    OnFlushCallback(message);
                    break;

                case UpdateIdEnum.ModeInitDone:
                    break;
                case UpdateIdEnum.ModeSetupDone:
                    OnLiveSetupEnd();
                    break;
            }
        }

        protected virtual void OnLiveSetupEnd()
        {
            // Finishing live setup returns flow rendering to normal from any of the three states.
            _suppressFlow = false;
        }

        private bool GetConfigValue(string section, string paramName, IList<double> output, IList<double> def)
        {
            // The ImagePP call takes the default before the output list, the reverse of this
            // method's own parameter order.
            return Record.ImagePP.GetParameter(section, paramName, def, output);
        }

        public bool IsLiveRecord()
        {
            return Record is LiveRecord;
        }

        protected virtual void OnRecordChanged()
        {
            if (Record != null)
            {
                Record.TriggerCallbackEvent += OnDataManagerCallback;
            }
            else
            {
                //so that re-activated process manager (e.g. selecting the patient live record tab) always read LiveModeSlot from RM 
                ProcessUnitController.ClearCache();
            }
            RecordChanged?.Invoke(this, EventArgs.Empty);
        }
        protected virtual void OnRecordChanging()
        {
            if (Record != null)
            {
                Record.TriggerCallbackEvent -= OnDataManagerCallback;
            }
            RecordChanging?.Invoke(this, EventArgs.Empty);
        }
        protected virtual void SetReadCineLoop(bool value)
        {
            _readCineLoop = value;
        }

        void IDMProcessManager.SuppressFlowRender()
        {
            _suppressFlow = true;
        }

        void IDMProcessManager.RequestNormalFlowRender()
        {
            // Only a suppressed state moves to null; false stays false.
            if (_suppressFlow == true)
            {
                _suppressFlow = null;
            }
        }

        /// <summary>
        /// MasterPm重画心肌强化状态下得环区域；
        /// </summary>
        void IDMProcessManager.BacktoNormalFlowRender()
        {
            // Only the pending null state resets to false; a suppression set after the request
            // stays in force.
            if (!_suppressFlow.HasValue)
            {
                _suppressFlow = false;
            }
        }

        bool IDMProcessManager.IsFlowSuppressed
        {
            get
            {
                return _suppressFlow != false;
            }
        }

        public int GetCurrentInParallelTissueMaxThreads()
        {
            // Defaults to 3 threads when the PostProcessing setting is absent.
            var maxthreads = ResourceManager.GetValue("PostProcessing", "InParallelTissueMaxThreads", 3);
            // Without a probe manager, or with a replay-only scan image, the base value is used
            // and the modes are not checked.
            if (ProbeManager == null || ProbeManager.ScanImage is IReplayOnlyScanImage)
            {
                return maxthreads;
            }
            if (Record != null && Record.Modes.Any(x => IsFastCbi(x.Kind())))
            {
                // Example: with the base setting at 3 and a fast CBI mode present, the _Fast key
                // is read, and it falls back to 3 if missing.
                maxthreads = ResourceManager.GetValue("PostProcessing", "InParallelTissueMaxThreads_Fast", maxthreads);
            }
            return maxthreads;
        }

        private bool IsFastCbi(ModeType type)
        {
            return type.Description == N.UltrafastCBI || type.Description == N.UrmCBI;
        }


        Record IDMProcessManager.Record
        {
            get
            {
                return Record;
            }
            set
            {
                SetRecord(value);
            }
        }

        IRenderManager IDMProcessManager.RenderManager
        {
            get
            {
                return RenderManager;
            }
        }

        object IDMProcessManager.GetParameter(DataModelBase dmObject, RecordParams paramId)
        {
            return GetParameter(dmObject, paramId);
        }

        bool IDMProcessManager.SetParameter(DataModelBase dmObject, RecordParams paramId, object param)
        {
            Logger.WriteLineInfoIf(_debugPMW, "PM.SetParam({0},{1})", paramId, param);
            return SetParameter(dmObject, paramId, param);
        }

        IRenderManager IDMProcessManager.CreateRenderManager()
        {
            return new RenderManager(this);
        }

        bool IDMProcessManager.IsSlave
        {
            get { return OnIsSlave(); }
        }

        #region Interface IProcessManager
        ICineController IProcessManager.CineController
        {
            get
            {
                return CineManager;
            }
        }

        bool IProcessManager.IsActive
        {
            get { return Activated; }
        }

        LayoutSections IProcessManager.LayoutSection
        {
            get
            {
                // The value from GetParameter is unboxed straight to LayoutSections.
                return (LayoutSections)GetParameter(null, RecordParams.LayoutSection);
            }
        }

        string IProcessManager.ProcessUnitSection
        {
            get
            {
                // Convert.ToString turns a null result into an empty string.
                return Convert.ToString(GetParameter(null, RecordParams.SetProcessUnitSection));
            }
        }

        bool IProcessManager.ReadCineLoop
        {
            get
            {
                return _readCineLoop;
            }
            set
            {
                SetReadCineLoop(value);
            }
        }

        IntRect IProcessManager.GetViewPort(string processUnitName)
        {
            var list = ProcessUnitController.GetProcessUnitList().GetProcessUnitList();
            foreach (var item in list)
            {
                // The first unit whose name ends with the given text wins; when none matches, a
                // default IntRect is returned.
                if (item.Name.EndsWith(processUnitName))
                {
                    return item.ViewPort;
                }
            }
            return new IntRect();
        }

        void IProcessManager.Activate(bool active)
        {
            lock (Mutex)
            {
                bool activeAction = false;
                // Example: two Activate(true) calls take the counter to 2 but activate once; the
                // second of two later Activate(false) calls brings it to 0 and deactivates.
                if (active && _activeCounter++ == 0)
                {
                    activeAction = true;
                }
                else if (!active && --_activeCounter == 0)
                {
                    activeAction = true;
                }

                // With no record the counter still changes, but OnActivate is not called.
                if (activeAction && Record != null)
                {
                    OnActivate(active);
                }
                Logger.WriteLineInfo("Process Manager:{3}, activate {0}, counter:{1}, sent:{2}", active, _activeCounter,
                    activeAction, Record);
            }
        }

        double IProcessManager.GetConfigValue(string section, string sectionSuffix, string paramName, double def)
        {
            double val = def;
            // Any exception, including a missing record, is logged and the default is returned.
            try
            {
                val = Record.ImagePP.GetValue(section, sectionSuffix, paramName, def);
            }
            catch (Exception e)
            {
                Logger.WriteLineError("{0}", e);
            }
            return val;
        }

        string IProcessManager.GetConfigValue(string section, string sectionSuffix, string paramName, string def)
        {
            string val = def;
            try
            {
                val = Record.ImagePP.GetValue(section, sectionSuffix, paramName, def);
            }
            catch (Exception e)
            {
                Logger.WriteLineError("{0}", e);
            }
            return val;
        }

        IList<double> IProcessManager.GetConfigValue(string section, string paramName, IList<double> def)
        {
            List<double> ret = new List<double>();
            // Exceptions are swallowed, so the caller gets whatever was filled in, possibly an
            // empty list.
            try
            {
                GetConfigValue(section, paramName, ret, def);
            }
            catch { }
            return ret;
        }

        IDisposable IProcessManager.CreateTransaction()
        {
            return new Transaction(this);
        }

        object IProcessManager.ComputeParameter(RecordParams name, object placememt)
        {
            return ComputeParameter(null, name, placememt);
        }
        void IProcessManager.SetWindow(IntRect region)
        {
            // The viewport update runs under the Mutex, so it cannot interleave with parameter
            // calls.
            lock (Mutex)
            {
                DoSetViewPort(region);
            }
        }
        #endregion
    }
}
