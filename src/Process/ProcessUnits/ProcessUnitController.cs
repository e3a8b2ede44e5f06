/*
 * Owns the chain of process units for one process manager's current record: it builds the units
 * from configuration, connects them to the record's modes, lays out the visualizers on the
 * viewport and routes parameter reads and writes to them. Record-changing and record-changed
 * events first reset the per-record state and then force a rebuild through DelayOrInitialize,
 * which runs Initialize at once or only raises the _delayProcessUnits and _delayLayout flags.
 * Parameter writes are queued in _paramList while a StartTransaction/DoTransaction pair is open
 * with units delayed, or while OnStopped is in effect. The queue is replayed after the next
 * rebuild or when the transaction closes. RegisterEventHandlers must be called before record
 * events reach this controller.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProcessMgr;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.DataManager.Process.RenderLayouts;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Processing;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;

#endregion

namespace Alsaren.DataManager.Process.ProcessUnits
{
    /// <summary>
    /// Shared state between the methods is mostly flags: _transaction, _processUnitTransaction,
    /// _delayProcessUnits, _delayLayout and _stoppedByDM together decide whether a call acts on the
    /// units now or is deferred.
    /// </summary>
    public class ProcessUnitController : IDisposable
    {
        /// <summary>
        /// One queued parameter write. It is replayed in order by
        /// SendTransactionParamsToProcessUnits, and it is read back by GetParameterProcessUnits
        /// before the units ever receive it.
        /// </summary>
        private class ParamEntry
        {
            public DataModelBase DataManagerObject { get; private set; }
            public RecordParams ParamName { get; private set; }
            /// <summary>
            /// Settable so that a zoom parameter written again for the same object overwrites its
            /// queued value instead of adding a second entry.
            /// </summary>
            public object Param { get; set; }

            internal ParamEntry(DataModelBase dmObject, RecordParams paramName, object param)
            {
                DataManagerObject = dmObject;
                ParamName = paramName;
                Param = param;
            }
        }

        private bool _beDisposed = false;
        private const string _2D = "B";

        /// <summary>
        /// Raised after Initialize rebuilds the units, and by SetRunMode when the run mode enters
        /// or leaves Live.
        /// </summary>
        public event EventHandler ProcessUnitsChanged;

        /// <summary>
        /// Set by OnStopped and cleared by OnStarted. While it is true, unit parameter writes and
        /// run-mode changes are queued, and layout is only marked as delayed.
        /// </summary>
        private bool _stoppedByDM;
        public int DispFormat { get { return _dispFormat; } }
        public int DispPriority { get { return _dispPriority; } }
        public bool CallingProcessUnit { get { return _callingProcessUnit; } }
        public IEnumerable<DataModelBase> InvisibleModes { get { return _invisibleModes; } }

        internal bool IsActivated { get; private set; }
        public bool StoppedByDM { get { return _stoppedByDM; } }

        /// <summary>
        /// Unlike _stoppedByDM, this flag is not cleared by OnStarted; only
        /// OnProcessManagerRecordChanging resets it.
        /// </summary>
        private bool _hasBeenStoppedByDM;
        public bool HasBeenStoppedByDM { get { return _hasBeenStoppedByDM; } }

        /// <summary>
        /// Set when Initialize rebuilds the units and cleared by OnStopped.
        /// OnFrameProcessingSetupStart rebuilds again whenever it is still set.
        /// </summary>
        private bool _hasInitialized;

        private RunModeEnum _runMode;

        /// <summary>
        /// Nesting depth of StartTransaction calls. Only the outermost call opens a transaction on
        /// _processUnits, and _processUnitTransaction records whether that collection transaction
        /// is currently open.
        /// </summary>
        private int _transaction;
        private bool _processUnitTransaction;

        /// <summary>
        /// Pending-work flags. _delayProcessUnits means the units must be rebuilt, and _delayLayout
        /// means only the visualizer layout must be redone. Both start true, so the first
        /// Initialize does a full rebuild.
        /// </summary>
        private bool _delayLayout;
        private bool _delayProcessUnits;

        private int _dispFormat;
        private int _dispPriority;

        /// <summary>
        /// _scanPattern holds the value read at the last rebuild and _originalScanPattern the one
        /// before it. OnFrameProcessingSetupStart compares the record's current pattern with
        /// _scanPattern.
        /// </summary>
        private ScanPatternEnum _originalScanPattern;
        private ScanPatternEnum _scanPattern = ScanPatternEnum.Unknown;
        private OTVFStrategy _otvfStrategy = OTVFStrategy.Undefined;

        private string _processUnitSection = string.Empty;
        private LayoutSections _layoutSection;

        private bool _callingProcessUnit;

        private IntRect _viewPort;
        private int _viewportBorderWidth;

        /// <summary>
        /// Queue of deferred unit parameter writes, in the order they were made.
        /// </summary>
        private List<ParamEntry> _paramList = new List<ParamEntry>();

        private bool _recordVisible;
        private bool _isLiveRecord;
        private bool _stateRestored;
        /// <summary>
        /// Modes hidden through CheckParamVisible. The set survives rebuilds and is pushed to every
        /// newly connected unit, and it is emptied only when the record changes or the controller
        /// is disposed.
        /// </summary>
        private HashSet<ModeRecord> _invisibleModes = new HashSet<ModeRecord>();

        private FImModesEnum _flowType;

        /// <summary>
        /// _processUnits is the active chain. _debugProcessUnits also keeps units that were
        /// disabled by the debug tool, so the tool can list every unit that was built.
        /// </summary>
        private readonly ProcessUnitCollection _processUnits = new ProcessUnitCollection();
        private readonly List<ProcessUnitItem> _debugProcessUnits = new List<ProcessUnitItem>();

        private IRenderManager _renderManager;
        private ProcessManagerBase _processManager;
        private RenderLayout _renderLayout = new RenderLayout();
        private readonly IAnalysisDebugTool _analysisDebugTool;
        /// <summary>
        /// Set when a run-mode change had to be deferred. SendTransactionParamsToProcessUnits
        /// applies the current _runMode and then clears it.
        /// </summary>
        private bool _setRunModeTranscation = false;

        private static string Flow = "Flow";
        private static string MMode = "MMode";
        private static string MModeFlow = MMode + Flow;

        private readonly Dictionary<ProcessUnitItem, ProcessingCache> _itemToCaches = new Dictionary<ProcessUnitItem, ProcessingCache>();
        internal static bool DebugPlugInInfo = false;
        /// <summary>
        /// Serialises Initialize, so that two rebuilds never clear and refill _processUnits at the
        /// same time.
        /// </summary>
        private readonly object _initSyncObj = new object();

        // parameters which can be set even provided processing caches are freezed
        private static readonly HashSet<RecordParams> ZoomParams = new HashSet<RecordParams>()
        {
            RecordParams.View20BOffset,
                RecordParams.V3D20BOffsetDip,
                RecordParams.V3D20BOffsetRise,
                RecordParams.View30BOffset,
                RecordParams.View40BOffsetDip,
                RecordParams.View40BOffsetRise,
        };

        /// <summary>
        /// Starts in Freeze run mode with both delay flags raised, so the first Initialize rebuilds
        /// everything. No events are subscribed here; RegisterEventHandlers does that.
        /// _dispPriority keeps its default of 0.
        /// </summary>
        internal ProcessUnitController(ProcessManagerBase processManager, IRenderManager renderManager)
        {
            _processManager = processManager;
            _renderManager = renderManager;

            _viewportBorderWidth = 0;
            _stoppedByDM = false;
            _hasBeenStoppedByDM = false;

            _runMode = RunModeEnum.Freeze;

            _transaction = 0;
            _processUnitTransaction = false;
            _delayLayout = true;
            _delayProcessUnits = true;
            _hasInitialized = false;
            _layoutSection = LayoutSections.General;
            _callingProcessUnit = false;
            _dispFormat = 1;
            _recordVisible = true;
            _isLiveRecord = false;
            _stateRestored = false;

            // May be null when no debug tool service is registered; every use below checks for
            // that.
            _analysisDebugTool = ServiceManager.Instance.GetService<IAnalysisDebugTool>();
        }

        /// Register event handler
        public void RegisterEventHandlers()
        {
            // A restart from the debug tool goes through the same handler as a record change, so
            // it rebuilds the whole unit chain.
            _processManager.RecordChanging += OnProcessManagerRecordChanging;
            _processManager.RecordChanged += OnProcessManagerRecordChanged;
            if (_analysisDebugTool != null)
            {
                _analysisDebugTool.RestartProcessEvent += OnProcessManagerRecordChanged;
            }
        }

        /// Unregister event handler
        public void UnregisterEventHandlers()
        {
            _processManager.RecordChanging -= OnProcessManagerRecordChanging;
            _processManager.RecordChanged -= OnProcessManagerRecordChanged;
            if (_analysisDebugTool != null)
            {
                _analysisDebugTool.RestartProcessEvent -= OnProcessManagerRecordChanged;
            }
        }

        /// <summary>
        /// Runs before the manager switches records. It clears everything tied to the old record,
        /// including the hidden-mode set and the units. ClearProcessUnitList also raises
        /// _delayProcessUnits, so the next Initialize does a full rebuild.
        /// </summary>
        private void OnProcessManagerRecordChanging(object sender, EventArgs eventArgs)
        {
            _invisibleModes.Clear();
            ClearProcessUnitList();
            _originalScanPattern = ScanPatternEnum.Unknown;
            _flowType = FImModesEnum._undefined_;
            _isLiveRecord = false;
            _recordVisible = true;
            _stateRestored = false;
            _hasBeenStoppedByDM = false;
            _stoppedByDM = false;
        }

        /// <summary>
        /// _isLiveRecord is only ever set here and reset in the record-changing handler, so it
        /// reflects the record that was current at the last change. Passing true forces a rebuild;
        /// inside a transaction or while stopped, this only marks the work as pending.
        /// </summary>
        private void OnProcessManagerRecordChanged(object sender, EventArgs eventArgs)
        {
            if (_processManager.Record != null)
            {
                if (_processManager.Record is LiveRecord)
                {
                    _isLiveRecord = true;
                }
                DelayOrInitialize(true);
            }
        }

        /// <summary>
        /// Clamps val into [min, max] using IComparable. For example, with 0 and 10 as bounds, 12
        /// gives 10, -3 gives 0 and 7 stays 7.
        /// </summary>
        private static T RangeCheck<T>(T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }

        /// <summary>
        /// A slave manager builds only the modes whose render record is also a slave; see
        /// InitializeDataCaches.
        /// </summary>
        private bool IsSlave()
        {
            return _processManager is ISlaveProcessManager;
        }

        #region IDisposable implementation

        /// <summary>
        /// Repeated calls do nothing after the first. The process manager's callback is
        /// unregistered only when a record is present.
        /// </summary>
        public void Dispose()
        {
            if (_beDisposed == false)
            {
                //dispose managed resource
                Logger.WriteLineInfo("ProcessUnitController disposing");

                UnregisterEventHandlers();

                if (_processManager.Record != null)
                {
                    _processManager.UnRegisterCallBack();
                }
                _invisibleModes.Clear();
                _beDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// The counter goes up even when there is no record or render manager, so every call still
        /// needs a matching DoTransaction. Example: two nested calls leave _transaction at 2, and
        /// only the first call opens the collection transaction.
        /// </summary>
        internal void StartTransaction()
        {
            _transaction++;

            if (_transaction > 1)
                return;

            if (_processManager.Record != null && _renderManager != null)
            {
                if (_processUnitTransaction == false)
                {
                    _processUnits.StartTransaction();
                    _processUnitTransaction = true;
                }
            }
        }

        ///Must call if StartTransaction() is called in order to resume the transaction
        public void DoTransaction()
        {
            // Inner calls only decrement. Example: with a depth of 2, the first call drops it to 1
            // and returns, and the second drops it to 0 and does the work below.
            _transaction--;
            if (Transaction())
                return;

            if (_processManager.Record != null && _renderManager != null)
            {
                // The stopper is held for the whole commit, so rendering does not pick up a
                // half-rebuilt chain.
                using (_processManager.CreateStopper(RenderUpdateState.RenderDone))
                {
                    // A pending rebuild must run outside the collection transaction, because
                    // Initialize empties and refills _processUnits. A new transaction is then
                    // opened so that the queued writes reach the rebuilt units as one batch, which
                    // is committed at the end.
                    bool delayAll = _delayProcessUnits;
                    if (delayAll && _processUnitTransaction)
                    {
                        _processUnits.DoTransaction();
                        _processUnitTransaction = false;
                    }
                    if (delayAll || _delayLayout)
                    {
                        // When not stopped, this runs Initialize, which already replays the queue
                        // and, for a full rebuild, lowers _delayProcessUnits. When stopped, it
                        // only sets _delayLayout, so _delayProcessUnits stays true and the send
                        // below is skipped, which keeps the queue.
                        DelayOrInitialize(delayAll);
                    }
                    if (delayAll && !_processUnitTransaction)
                    {
                        _processUnits.StartTransaction();
                        _processUnitTransaction = true;
                    }

                    // For a plain transaction with no rebuild pending, this is where the queued
                    // writes are finally delivered.
                    if (!_delayProcessUnits)
                        SendTransactionParamsToProcessUnits();

                    if (_processUnitTransaction)
                        _processUnits.DoTransaction();
                    _processUnitTransaction = false;
                }
            }
            else
            {
                Logger.WriteLineError("ProcessUnitController.DoTransaction 1");
            }
        }

        /// <summary>
        /// Only updates the local set; the units are not told. Compare ChangeParamVisible, which
        /// also forwards the change.
        /// </summary>
        public void RemoveInvisibleMode(ModeRecord dmObject)
        {
            if (_invisibleModes.Contains(dmObject))
            {
                _invisibleModes.Remove(dmObject);
            }
        }
        public bool Transaction()
        {
            return _transaction > 0;
        }

        /// <summary>
        /// Drops every queued write for this object, for example when it goes away before the queue
        /// is replayed.
        /// </summary>
        public void RemoveTransactionParams(DataModelBase dmObject)
        {
            _paramList.RemoveAll(h => h.DataManagerObject == dmObject);
        }

        /// <summary>
        /// Replays the queue in order. The returned status is that of the last entry. The
        /// SampleLineN, View0BOffset and OutputAreaN flags collected from successful entries are
        /// added only if that last entry succeeded. Example: A returns OK|SampleLineN and B fails,
        /// so the result is B's failure without SampleLineN. An empty queue returns OK.
        /// </summary>
        private ParamResult SendTransactionParamsToProcessUnits()
        {
            ParamResult result = ParamResult.OK;
            ParamResult tempResult = ParamResult.OK;

            foreach (ParamEntry entry in _paramList)
            {
                result = _processUnits.SetParameter(entry.DataManagerObject, entry.ParamName, entry.Param);
                if (ResultCheck.SUCCEEDED(result))
                {
                    tempResult |= result & (ParamResult.SampleLineN | ParamResult.View0BOffset | ParamResult.OutputAreaN);
                }
            }
            // While a live record is in the ChangingProbeApp state, the queue is kept, so the same
            // writes are replayed again after the next rebuild.
            LiveRecord lRecord = _processManager.Record as LiveRecord;
            if (lRecord == null || lRecord.RunState != RecordRunState.ChangingProbeApp)
                _paramList.Clear();

            // A run mode deferred by SetProcessUnitsRunMode is applied after the parameters, using
            // the latest _runMode value rather than the one that was requested at the time.
            if (_setRunModeTranscation)
            {
                _processUnits.SetRunMode(_runMode);
                _setRunModeTranscation = false;
            }

            if (ResultCheck.SUCCEEDED(result))
                result |= tempResult;

            return result;
        }

        /// <summary>
        /// Handles controller-level parameters itself, and forwards the rest through
        /// SetParameterProcessUnits, which may queue them. Some cases also force a full rebuild,
        /// some only a relayout, and a few are ignored.
        /// </summary>
        internal ParamResult SetParameter(DataModelBase dmObject, RecordParams paramId, object param)
        {
            object paramObject = param;

            ParamResult result = ParamResult.OK;
            int inputInt;

            switch (paramId)
            {
                case RecordParams.CineEnd:
                case RecordParams.CineStart:
                    result = ParamResult.Ignored;
                    break;

                case RecordParams.Command_Write:
                    // Accepted with OK but has no effect here.
                    break;

                case RecordParams.DispFormat:
                    result = SetParamDispFormat((int)paramObject);
                    break;

                case RecordParams.DispPriority:
                    result = SetParamDispPriority((int)paramObject);
                    break;



                case RecordParams.SampleLines:
                    // The new value is read from the record, not from param. The first non-zero
                    // value only stores it; later changes force a rebuild. Example: 0 then 128
                    // just stores 128, while 128 then 256 calls DelayOrInitialize(true).
                    inputInt = _processManager.Record.GetParameter<int>(RecordParams.SampleLines);
                    if (_renderLayout.SampleLines != inputInt)
                    {
                        bool hadSampleLines = _renderLayout.SampleLines != 0;
                        _renderLayout.SampleLines = inputInt;
                        if (hadSampleLines)
                            result = DelayOrInitialize(true);
                    }
                    break;

                case RecordParams.SampleLines_Real:
                    //如果多个模式采样线称同步的场景MC、用户做多个次谐波、Triplex模式等。需要注意各个模式采样先的同步。
                    inputInt = Convert.ToInt32(paramObject);
                    // Unlike SampleLines, the value comes from param, and any change, including
                    // the first one from 0, forces a rebuild.
                    if (_renderLayout.SampleLines != inputInt)
                    {
                        _renderLayout.SampleLines = inputInt;
                        result = DelayOrInitialize(true);
                    }
                    break;

                case RecordParams.FlowType: //flow type
                    if (_processManager.Record == null)
                        return ParamResult.NoRecord;

                    inputInt = Convert.ToInt32(paramObject);

                    // Only the listed flow types are accepted; any other value returns NoRecord. A
                    // live record takes any listed type. A stored record accepts only the type its
                    // flow modes already hold, so an attempt to switch it is rejected with
                    // NoRecord.
                    if (inputInt == (int)FImModesEnum.PARAMETAR_FX || inputInt == (int)FImModesEnum.Volume_Flow || inputInt == (int)FImModesEnum.PARAMETER_VELOCITY || inputInt == (int)FImModesEnum.PARAMETER_DIRECTION || inputInt == (int)FImModesEnum.VELOCITY || inputInt == (int)FImModesEnum.DIRECTION || inputInt == (int)FImModesEnum.TISSUE_VELOCITY || inputInt == (int)FImModesEnum.AMPLITUDE || inputInt == (int)FImModesEnum.CVI_V || inputInt == (int)FImModesEnum.FLOW_AREA)
                    {
                        if (IsLiveRecord())
                            result = ParamResult.OK;
                        else
                        {
                            if (GetDMFlowType() != (FImModesEnum)inputInt)
                            {
                                result = ParamResult.NoRecord; //when loading a new record, its param set 
                            }
                        }

                        if (result == ParamResult.OK)
                        {
                            // The accepted type is written into every flow mode of the record and
                            // then forwarded to the units.
                            _flowType = (FImModesEnum)inputInt;
                            SetDMFlowType();
                            result = SetParameterProcessUnits(dmObject, paramId, param);
                        }
                    }
                    else
                    {
                        result = ParamResult.NoRecord;
                    }
                    break;

                case RecordParams.SetProcessUnitSection:
                    string name = (string)paramObject;
                    if (_processUnitSection != name)
                    {
                        // A different process-unit section selects different units, so the chain
                        // is rebuilt.
                        _processUnitSection = name;
                        DelayOrInitialize(true);
                    }
                    break;

                case RecordParams.CheckParamVisible:
                    if (_processManager.Record == null)
                        return ParamResult.NoRecord;
                    // The cast assumes the object is a ModeRecord; the visibility set is keyed by
                    // mode.
                    result = SetParamVisible((ModeRecord)dmObject, (bool)paramObject);
                    break;

                case RecordParams.ZoomInOutDone:
                    // The rebuild is requested before the notice is forwarded, so inside a
                    // transaction the notice is queued and reaches the rebuilt units.
                    DelayOrInitialize(true);
                    result = SetParameterProcessUnits(dmObject, paramId, param);
                    break;

                case RecordParams.CineReplay:    //only image zoom call it   false--unfreeze    true---freeze
                    // Only true triggers a rebuild. false returns OK and does nothing else.
                    if ((bool)param)
                    {
                        DelayOrInitialize(true);
                    }
                    break;

                case RecordParams.LayoutSection:
                    LayoutSections section = (LayoutSections)paramObject;
                    if (_layoutSection != section)
                    {
                        _layoutSection = section;
                        // A layout section change needs only a new layout, so the units are not
                        // rebuilt.
                        DelayOrInitialize(false);
                    }
                    break;

                default:
                    // Parameters listed in CommandEnum are not passed on to the units here and
                    // return Ignored.
                    if (CommandEnum.Contains(paramId) == false)
                    {
                        result = SetParameterProcessUnits(dmObject, paramId, param);
                    }
                    else
                    {
                        result = ParamResult.Ignored;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds only when the owning render record as a whole changes visibility. Example: if a
        /// render record references two modes and one of them is hidden, the other keeps the record
        /// visible, so there is no rebuild. The frame controller is released whether or not the
        /// change succeeded.
        /// </summary>
        private ParamResult SetParamVisible(ModeRecord modeRecord, bool visible)
        {
            if (_processManager.Record == null)
            {
                return ParamResult.NoRecord;
            }

            bool visBefore = GetRenderRecordVisibility(modeRecord.RenderRecord);

            ParamResult result = ChangeParamVisible(modeRecord, visible);

            _processManager.CineManager.ReleaseFrameController();

            if (ResultCheck.SUCCEEDED(result))
            {
                bool visAfter = GetRenderRecordVisibility(modeRecord.RenderRecord);
                if (visBefore != visAfter)
                {
                    DelayOrInitialize(true);
                }
            }

            return result;
        }

        /// <summary>
        /// The render record counts as visible if any of its referenced modes is not in the hidden
        /// set. With no referenced modes it is invisible.
        /// </summary>
        private bool GetRenderRecordVisibility(RenderRecord renderRecord)
        {
            bool visible = false;
            foreach (ModeRecord modeRecord in renderRecord.GetReferenceModes())
            {
                bool visTemp = false;
                GetParamVisible(modeRecord, ref visTemp);
                if (visTemp)
                {
                    visible = true;
                    break;
                }
            }
            return visible;
        }

        /// <summary>
        /// Updates the hidden set and then tells the units. Ignored is turned into OK, because a
        /// chain where no unit handles visibility still succeeds.
        /// </summary>
        private ParamResult ChangeParamVisible(ModeRecord dmObject, bool visible)
        {
            if (visible)
            {
                if (_invisibleModes.Contains(dmObject))
                {
                    _invisibleModes.Remove(dmObject);
                }
            }
            else
            {
                if (!_invisibleModes.Contains(dmObject))
                {
                    _invisibleModes.Add(dmObject);
                }
            }

            ParamResult result = SetParameterProcessUnits(dmObject, RecordParams.CheckParamVisible, visible);
            if (result == ParamResult.Ignored)
                result = ParamResult.OK;
            return result;
        }

        private void SetProcessUnitsRunMode(RunModeEnum runMode)
        {
            // && binds tighter than ||, so this reads as stopped, or in a transaction while the
            // units are delayed. This is the same condition that queues parameter writes.
            if (_stoppedByDM || Transaction() && _delayProcessUnits)
            {
                _setRunModeTranscation = true;
            }
            else
            {
                _processUnits.SetRunMode(runMode);
            }
        }

        /// <summary>
        /// Repeating the current mode is a no-op. ProcessUnitsChanged fires only when crossing the
        /// Live boundary: Freeze to Live raises it, while Freeze to another non-Live mode does not.
        /// </summary>
        internal void SetRunMode(RunModeEnum runMode)
        {
            if (_runMode == runMode)
                return;

            RunModeEnum oldRunMode = _runMode;
            _runMode = runMode;
            SetProcessUnitsRunMode(runMode);

            if ((oldRunMode == RunModeEnum.Live) != (_runMode == RunModeEnum.Live))
            {
                OnProcessUnitsChanged();
            }
        }

        /// <summary>
        /// Queuing returns OK at once, before any unit has seen the value. Zoom parameters are
        /// merged per object and parameter, so only the latest value is kept. All other parameters
        /// are appended, duplicates included, and replayed in order.
        /// </summary>
        private ParamResult SetParameterProcessUnits(DataModelBase dmObject, RecordParams paramId, object param)
        {
            if (_stoppedByDM || Transaction() && _delayProcessUnits)
            {
                ParamEntry entry;
                if (ZoomParams.Contains(paramId) && ((entry = _paramList.Find(x => x.ParamName == paramId && x.DataManagerObject == dmObject)) != null))
                {
                    entry.Param = param;
                }
                else
                {
                    _paramList.Add(new ParamEntry(dmObject, paramId, param));
                }
                return ParamResult.OK;
            }
            else
                return _processUnits.SetParameter(dmObject, paramId, param);
        }

        /// <summary>
        /// Writes the chosen type into every 2D, 3D and M flow mode of the record. If no type has
        /// been chosen yet, the modes are left unchanged.
        /// </summary>
        private void SetDMFlowType()
        {
            if (_flowType == FImModesEnum._undefined_)
                return;

            foreach (ModeRecord modeRecord in _processManager.Record.Modes)
            {
                if (modeRecord.Kind() == ModeType.Flow2D || modeRecord.Kind() == ModeType.Flow3D
                    || modeRecord.Kind() == ModeType.FlowM)
                {
                    modeRecord.SetParameter(RecordParams.FlowType, (int)_flowType);
                }
            }
        }

        /// <summary>
        /// Returns the type held by the first flow mode that has one. If there is none, it returns
        /// undefined, which a stored record's FlowType check then treats as a mismatch.
        /// </summary>
        private FImModesEnum GetDMFlowType()
        {
            foreach (ModeRecord modeRecord in _processManager.Record.Modes)
            {
                if (modeRecord.Kind() == ModeType.Flow2D || modeRecord.Kind() == ModeType.Flow3D
                    || modeRecord.Kind() == ModeType.FlowM)
                {
                    object value;
                    if (modeRecord.TryGetParameter(RecordParams.FlowType, out value))
                    {
                        return (FImModesEnum)Convert.ToInt32(value);
                    }
                }
            }
            return FImModesEnum._undefined_;
        }

        /// <summary>
        /// Clamped to 0–10 and ignored if unchanged, so 15 becomes 10 and does nothing when the
        /// priority is already 10. A change needs only a relayout.
        /// </summary>
        private ParamResult SetParamDispPriority(int dispPriority)
        {
            ParamResult result = ParamResult.OK;

            dispPriority = RangeCheck(dispPriority, 0, 10);

            if (_dispPriority == dispPriority)
                return result;

            _dispPriority = dispPriority;
            if (result == ParamResult.OK)
            {
                result = DelayOrInitialize(false);
            }

            return result;
        }

        /// <summary>
        /// Same rule as display priority: clamp to 0–10, skip if the value is unchanged, otherwise
        /// relayout without rebuilding the units.
        /// </summary>
        private ParamResult SetParamDispFormat(int dispFormat)
        {
            ParamResult result = ParamResult.OK;

            dispFormat = RangeCheck(dispFormat, 0, 10);

            if (_dispFormat == dispFormat)
                return result;

            _dispFormat = dispFormat;
            if (result == ParamResult.OK)
            {
                result = DelayOrInitialize(false);
            }

            return result;
        }

        /// <summary>
        /// Activation runs any pending rebuild or relayout now. It then flushes queued writes
        /// through a one-level transaction, unless an outer transaction will flush them later. The
        /// activation flag itself is forwarded in every case, but it is only queued while stopped.
        /// Deactivation returns OK.
        /// </summary>
        internal ParamResult SetParamActivate(DataModelBase dmObject, bool active)
        {
            ParamResult result = ParamResult.OK;

            IsActivated = active;
            if (IsActivated && !_stoppedByDM)
            {
                if (_delayProcessUnits || _delayLayout)
                {
                    Initialize(_delayProcessUnits, false);
                }
                if (_paramList.Count != 0 && !Transaction())
                {
                    StartTransaction();
                    DoTransaction();
                }
                result = ParamResult.DrawingRequired
                    | ParamResult.OutputAreaN
                    | ParamResult.SampleLineN;
            }

            SetParameterProcessUnits(dmObject, RecordParams.Activate, active);

            return result;
        }

        /// <summary>
        /// Controller-level values are answered from local state. Everything else needs a record
        /// and is then read from the queue or the units.
        /// </summary>
        internal ParamResult GetParameter(DataModelBase dmObject, RecordParams paramId, ref object param)
        {
            ParamResult result = ParamResult.OK;
            switch (paramId)
            {
                case RecordParams.Activate:
                    param = IsActivated;
                    break;

                case RecordParams.DispFormat:
                    param = _dispFormat;
                    break;

                case RecordParams.DispPriority:
                    param = _dispPriority;
                    break;

                case RecordParams.FlowType:
                    if (_processManager.Record == null)
                        return ParamResult.NoRecord;

                    // Read back from the record's flow modes, not from _flowType.
                    param = (int)GetDMFlowType();
                    break;

                case RecordParams.GetProcessManager:
                    param = _processManager;
                    break;

                case RecordParams.LayoutSection:
                    param = GetLayoutSection();
                    break;

                case RecordParams.SetProcessUnitSection:
                    param = GetProcessUnitSection();
                    break;

                case RecordParams.CheckParamVisible:
                    if (_processManager.Record == null)
                        return ParamResult.NoRecord;
                    bool visible0 = false;
                    result = GetParamVisible((ModeRecord)dmObject, ref visible0);
                    if (result == ParamResult.OK)
                        param = visible0;
                    break;

                default:
                    if (_processManager.Record == null)
                    {
                        result = ParamResult.NoRecord;
                    }
                    else
                        result = GetParameterProcessUnits(dmObject, paramId, out param);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Queued values take precedence, so a read inside a transaction returns the value just set
        /// even though the units have not yet received it. The last match in the queue wins.
        /// </summary>
        private ParamResult GetParameterProcessUnits(DataModelBase dmObject, RecordParams paramName, out object param)
        {
            if (_paramList.Count != 0)
            {
                // Enumerable.Reverse yields the items in reverse without reordering _paramList
                // itself, so the newest matching entry is found first.
                foreach (ParamEntry entry in Enumerable.Reverse(_paramList))
                {
                    if (entry.DataManagerObject == dmObject && entry.ParamName == paramName)
                    {
                        param = entry.Param;
                        return ParamResult.OK;
                    }
                }
            }

            return _processUnits.GetParameter(dmObject, paramName, out param);
        }

        /// <summary>
        /// Joins the non-empty display modes reported by the units with "+". For example, units
        /// reporting "X", an empty string and "Y" give "X+Y". With no units it returns an empty
        /// string.
        /// </summary>
        [Obsolete("Should query modes from datamanager object but not process unit.")]
        public string GetDisplayMode()
        {
            string modes = string.Empty;

            foreach (ProcessUnitItem entry in _processUnits.GetProcessUnitList())
            {
                object param;
                if (entry.GetParameter(_processManager.Record, RecordParams.DisplayMode, out param) == ParamResult.OK)
                {
                    string displayMode = param as string;

                    if (displayMode == null) 
                    {
                    }
                    else if (displayMode.Length == 0)
                    {
                    }
                    else if (modes.Length == 0)
                    {
                        modes = displayMode;
                    }
                    else
                    {
                        modes += "+" + displayMode;
                    }
                }
            }

            return modes;
        }

        /// <summary>
        /// The canvas is reinitialised with the new viewport right away. While stopped, the units
        /// only get a viewport notice and the layout is deferred. Otherwise Initialize runs,
        /// rebuilding the units too if a rebuild is still pending.
        /// </summary>
        internal void SetViewPort(IntRect viewPort)
        {
            using (_processManager.CreateStopper(RenderUpdateState.RenderDone))
            {
                _viewPort = viewPort;
                _renderLayout.SetLayoutViewPort(_viewPort);

                _renderManager.Initialize(_viewPort);
                if (_stoppedByDM)
                {
                    _delayLayout = true;
                    _processUnits.SetConnectionParameter(ProcessorCmdEnum.ViewPort, null, true, false);
                }
                else
                {
                    Initialize(_delayProcessUnits, false);
                }
            }
        }

        /// <summary>
        /// Returns null while the record is hidden. Otherwise the units are asked from last to
        /// first, and the search stops at the first unit that answers PROCESS_OK or a code whose
        /// number equals NoRecord. If none does, param is whatever the last unit asked left in it.
        /// </summary>
        internal void ComputeParameter(DataModelBase dmObject, RecordParams paramName, object placement,out object param,bool mutexLocked)
        {
            param = null;
            if (_recordVisible == false)
                return;

            foreach (ProcessUnitItem entry in _processUnits.GetReverseProcessUnitList())
            {
                RunResult result = entry.ComputeParameter(dmObject, paramName, placement, ref param);
                if (result == RunResult.PROCESS_OK || (int)result == (int)ParamResult.NoRecord)
                {
                    break;
                }
            }

            return;
        }

        internal ProcessUnitCollection GetProcessUnitList()
        {
            return _processUnits;
        }

        public void ClearCache()
        {
            _itemToCaches.Clear();
        }

        /// <summary>
        /// Closes any open collection transaction before the units are dropped, and raises
        /// _delayProcessUnits so the next Initialize rebuilds. Kept units skip Clear but are still
        /// removed from the collection along with all the others.
        /// </summary>
        public void ClearProcessUnitList()
        {
            using (_processManager.CreateStopper(RenderUpdateState.RenderDone))
            {
                _delayProcessUnits = true;
                if (_processUnitTransaction)
                {
                    _processUnits.DoTransaction();
                }
                _processUnitTransaction = false;
                foreach (ProcessUnitItem entry in _processUnits.GetReverseProcessUnitList())
                {
                    if (!IsKeepModule(entry))
                    {
                        entry.Clear();
                    }
                }

                _processUnits.DeleteAllProcessUnits();
                _debugProcessUnits.Clear();
            }
        }

        /// <summary>
        /// A unit is spared Clear only when all three hold: the run mode is Live, the controller is
        /// not stopped, and the unit is doing frame processing.
        /// </summary>
        private bool IsKeepModule(ProcessUnitItem entry)
        {
            if (_runMode != RunModeEnum.Live)
                return false;

            if (_stoppedByDM)
                return false;

            if (!entry.FrameProcessing)
                return false;

            return true;
        }

        internal bool IsLiveRecord()
        {
            return _processManager.Record is LiveRecord;
        }

        //will return param result if initialization has been done
        internal ParamResult DelayOrInitialize(bool forceProcessUnitInit)
        {
            // The force flag can only raise _delayProcessUnits, never lower it. Example: calling
            // with false while a rebuild is already pending still rebuilds when not in a
            // transaction. Inside a transaction or while stopped, it only sets _delayLayout and
            // returns OK.
            if (forceProcessUnitInit)
                _delayProcessUnits = true;
            if (Transaction() || _stoppedByDM)
                _delayLayout = true;
            else
                return Initialize(_delayProcessUnits, false);
            return ParamResult.OK;
        }

        /// <summary>
        /// Does nothing without a record. With readProcessUnits, the chain is rebuilt in this
        /// order: push the flow type, clear the units, restore saved state, read the scan pattern,
        /// build and connect, notify, and clear the delay flag. Then comes layout, then the queued
        /// writes. If the send succeeds, the layout flags are added to the result.
        /// </summary>
        public ParamResult Initialize(bool readProcessUnits, bool liveSetup)
        {
            lock (_initSyncObj)
            {
                if (_processManager.Record == null)
                    return ParamResult.OK;

                using (_processManager.CreateStopper(RenderUpdateState.RenderDone))
                {
                    ParamResult result = ParamResult.OK;

                    if (readProcessUnits)
                    {
                        SetDMFlowType();

                        _hasInitialized = true;

                        ClearProcessUnitList();

                        RestoreState();

                        // In Live run mode the units are always connected for live setup, whatever
                        // the caller passed.
                        if (_runMode == RunModeEnum.Live)
                            liveSetup = true;

                        // Frame processing is only set up when this is a live setup and the record
                        // was live at the last record change.
                        Boolean bDataManagerConnect =
                            liveSetup                           //sure     
                            && _isLiveRecord;                   //usually sure   or hard to say although is live now

                        ReadProcessUnitModules();

                        result = ConnectProcessUnitsToDataManager(bDataManagerConnect);
                        OnProcessUnitsChanged();
                        _delayProcessUnits = false;
                    }

                    if (HasWindow())  // only need to layout display mode if we have a window
                        result = DoLayout();

                    if (ResultCheck.SUCCEEDED(result))
                    {
                        ParamResult tempResult = SendTransactionParamsToProcessUnits();
                        if (ResultCheck.SUCCEEDED(tempResult))
                            result |= (ParamResult.SampleLineN | ParamResult.View0BOffset | ParamResult.OutputAreaN);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// True only in Live run mode when the record reports that the tissue updating flag for
        /// full 2D is set.
        /// </summary>
        private bool IsTissueUpdating()
        {
            if (_runMode == RunModeEnum.Live)
            {
                object param;
                if ((_processManager.Record.TryGetParameter(RecordParams.TissueUpdatingFor2DFull, out param)) && (bool)param)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lays out each visualizer in turn. If any visualizer falls in a Merge2D or EEF area, all
        /// of them are laid out in merge mode. A unit whose layout fails is skipped and keeps its
        /// old viewport. The delay flag is cleared before the canvas is reset, so an empty chain
        /// still counts as laid out.
        /// </summary>
        private ParamResult DoLayout()
        {
            if (_processManager.Record == null || _renderManager == null)
            {
                return ParamResult.NoRecord;
            }
            _delayLayout = false;

            using (_processManager.CreateStopper(RenderUpdateState.RenderDone))
            {
                _renderManager.Initialize(_viewPort); // clear canvas area

                int n = _processUnits.Size();
                if (n == 0)
                    return ParamResult.OK;                      

                var visualizers = _processUnits.GetProcessUnitList().Where(x => x.Visulizer).ToList();
                bool m_2DMerge = false;
                foreach (ProcessUnitItem unit in visualizers)
                {
                    VisualAreaTypeEnum displayAreaType = _renderLayout.GetDisplayAreaType(unit.Name);
                    if (displayAreaType == VisualAreaTypeEnum.Merge2D || displayAreaType == VisualAreaTypeEnum.EEF)
                    {
                        m_2DMerge = true;
                        break;
                    }
                }


                _renderLayout.SetLayoutParam(LayoutSetCommandEnum.LayoutSection, GetLayoutSection());
                _renderLayout.SetLayoutParam(LayoutSetCommandEnum.DispFormat, _dispFormat);
                _renderLayout.SetLayoutParam(LayoutSetCommandEnum.DispPriority, _dispPriority);
                _renderLayout.IsTissueUpdating = IsTissueUpdating();

                foreach (ProcessUnitItem unit in visualizers)
                {
                    IntRect outViewPort;
                    ParamResult result = _renderLayout.ComputeLayout(unit.Name, m_2DMerge, out outViewPort);
                    if (result != ParamResult.OK)
                        continue;

                    unit.SetParameter(_processManager.Record, RecordParams.DispFormat, _dispFormat);
                    unit.SetParameter(_processManager.Record, RecordParams.DispPriority, _dispPriority);

                    // The viewport is reset on the connection before the new one is assigned. The
                    // offset is the top-left corner of the controller's viewport, so the unit can
                    // place its area on screen.
                    unit.SetConnectionParameter(ProcessorCmdEnum.ViewPort, null);
                    unit.ViewPort = outViewPort;
                    IVector3D offset = new IVector3D(_viewPort.Left, _viewPort.Top); 
                    unit.SetConnectionParameter(ProcessorCmdEnum.ViewPortOffset, offset);
                }

                this._processManager.CineManager.UpdateHorizontalSweep();
                // The layout flags are returned even if some units were skipped.
                return ParamResult.SampleLineN
                    | ParamResult.View0BOffset
                    | ParamResult.OutputAreaN;
            }
        }

        private bool HasWindow()
        {
            return true;
        }

        /// <summary>
        /// Zoom reference only applies to a slave manager that says it is one.
        /// </summary>
        private bool IsInZoom()
        {
            return _processManager is ISlaveProcessManager
            && ((ISlaveProcessManager)_processManager).IsZoomReference;
        }

        /// <summary>
        /// Builds the chain mode by mode. Live tissue modes on the QA stream are skipped. A zoom
        /// reference takes only non-slave render records; otherwise a render record's slave flag
        /// must match this manager's. Hidden modes are skipped. Configured process units are
        /// created outside zoom, and render caches are connected for each mode except time-motion
        /// modes on a slave.
        /// </summary>
        internal void InitializeDataCaches(bool frameProcessingSetup)
        {
            _itemToCaches.Clear();

            bool inZoom = IsInZoom();
            foreach (ModeRecord modeRecord in _processManager.Record.Modes)
            {
                LiveModeRecord liveModeRecord = modeRecord as LiveModeRecord;
                if (liveModeRecord != null && liveModeRecord.Kind().IsTissue() && liveModeRecord.StreamId ==
                    AcqStreamId.TissueQA)
                    continue;
                RenderRecord renderRecord = modeRecord.RenderRecord;

                // skip modes that do not match
                if (inZoom)
                {
                    if (renderRecord.IsSlave)
                        continue;
                }
                else
                {
                    if (IsSlave() != renderRecord.IsSlave)
                        continue;
                }

                // check if mode is visible
                bool visible=false;
                bool visStatus=false;
                GetParamVisible(modeRecord,ref visStatus);
                if (!visStatus)
                    continue;
                
                IReadableList<ProcessUnitNode> processUnitNodes=ProcessUnitConfiguration.Instance.GetProcessUnitNodes(modeRecord);
                if (processUnitNodes.Count > 0 && !inZoom)
                {
                    if (!visible)
                        InitializeProcessUnitCollection(modeRecord, processUnitNodes);
                }

                bool skipConnect = IsSlave() && modeRecord.Kind().IsTimeMotion();
                if (!skipConnect)
                {
                    // A render cache already in the chain is moved to the end by removing and
                    // re-adding it, which also moves it to the end of the debug list. A cache not
                    // yet in the chain becomes a display unit at process level 100.
                    foreach (RenderUnitNode renderCacheNode in ProcessUnitConfiguration.Instance.GetRenderCacheNode(modeRecord))
                    {
                        IProcessUnit renderCacheUnit = renderRecord.ConnectRenderCache(renderCacheNode, IsSlave(), inZoom);
                        if (renderCacheUnit != null)
                        {
                            ProcessUnitItem entry = FindItem(renderCacheUnit);
                            if (entry == null)
                            {
                                entry = CreateProcessUnitModule(renderCacheNode.Name, renderCacheUnit, true);
                                // Render-cache units are initialised with no options and are never
                                // frame-processing candidates.
                                entry.Init(GetThreadIndex(modeRecord.Kind()), 0, false, new ProcessUnitOptions[0]);

                                if (!IsDisableProcessModule(entry.ToString(), renderCacheUnit.GetName(), 0))
                                {
                                    _processUnits.Add(entry, renderRecord);
                                    InitProcessUnitModule(entry, modeRecord, 100);
                                }
                                // Added to the debug list even when disabled, so the debug tool
                                // can still offer it.
                                _debugProcessUnits.Add(entry);
                            }
                            else
                            {
                                if (IsDisableProcessModule(entry.ToString(), renderCacheUnit.GetName(), 0))
                                {
                                    _processUnits.Delete(entry);
                                    entry.Clear();
                                }
                                else
                                {
                                    _processUnits.Remove(entry);
                                    _processUnits.Add(entry, renderRecord);   
                                }

                                _debugProcessUnits.Remove(entry);
                                _debugProcessUnits.Add(entry);
                            }
                        }
                    }
                }
            }

            // Update AnalysisDebugTool
            if (_analysisDebugTool != null)
            {
                UpdateDebugTool();
            }

            _processUnits.AdjustUnitPriority();
        }

        /// <summary>
        /// When disabling is off, the tool's collection is rebuilt from the current debug list.
        /// When disabling is on, the collection is filled only if it is empty, so a selection
        /// already made in the tool is kept.
        /// </summary>
        private void UpdateDebugTool()
        {
            if (_analysisDebugTool != null)
            {
                if (_analysisDebugTool.DebugProcessCollection.Count == 0 || !_analysisDebugTool.IsDisableProcess)
                {
                    if (!_analysisDebugTool.IsDisableProcess)
                    {
                        _analysisDebugTool.DebugProcessCollection.Clear();
                    }

                    foreach (ProcessUnitItem debugProcessUnit in _debugProcessUnits)
                    {
                        _analysisDebugTool.AddProcessUnitItem(debugProcessUnit);
                    }

                    _analysisDebugTool.RaiseUpdateEvent();
                }
            }
        }

        /// <summary>
        /// Matches units by module reference and returns null if the module is not in the chain.
        /// </summary>
        private ProcessUnitItem FindItem(IProcessUnit processUnit)
        {
            foreach (ProcessUnitItem entry in _processUnits.GetProcessUnitList())
            {
                if (entry.ProcessModule == processUnit)
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Turns each configured path into a unit. The tissue-wide thread count from the manager
        /// wins for InParallelCandidate paths when it is above 1. Otherwise the per-path count from
        /// resources (default 1) is used for InPathParallelCandidate paths. Any other path gets a
        /// single generated module.
        /// </summary>
        private void InitializeProcessUnitCollection(ModeRecord modeRecord, IReadableList<ProcessUnitNode> processUnitNodes)
        {
            byte priorityNormalPath = 0;
            byte priorityBackupPath = 0;

            int inParallelMaxThreads = _processManager.GetCurrentInParallelTissueMaxThreads();
            
            foreach (ProcessUnitNode procPath in processUnitNodes)
            {
                ProcessUnitItem entry;

                int inPathParallelMaxThreads = ResourceManager.GetValue("RealTimeProcess", "RealtimeProcessThreads", 1);
                if (inParallelMaxThreads > 1 && procPath.Options.Contains(ProcessUnitOptions.InParallelCandidate))
                {
                    entry = new ParallelProcessUnitItem(procPath, inParallelMaxThreads, modeRecord, procPath.GenerateProcessModule);
                }
                else if (inPathParallelMaxThreads > 1 && procPath.Options.Contains(ProcessUnitOptions.InPathParallelCandidate))
                {
                    entry = new ParallelProcessUnitItem(procPath, inPathParallelMaxThreads, modeRecord, procPath.GenerateProcessModule);
                }
                else
                {
                    IProcessUnit processUnit = procPath.GenerateProcessModule(modeRecord, procPath.ToString());
                    entry = CreateProcessUnitModule(procPath.Name, processUnit, false);
                }
                bool FrameProcessingCandidate = procPath.IsFrameProcessingCandicate();
                entry.Init(GetThreadIndex(modeRecord.Kind()), 0, FrameProcessingCandidate, procPath.Options);
                
                _processUnits.Add(entry, modeRecord);
                _debugProcessUnits.Add(entry);

                // A disabled unit is added and then deleted again, so it stays in the debug list
                // but not in the chain.
                if (IsDisableProcessModule(entry.ToString(), entry.ProcessModule.GetName(), 0))
                {
                    _processUnits.Delete(entry);
                    entry.Clear();
                }
                else if (FrameProcessingCandidate)
                {
                    ++priorityNormalPath;
                    InitProcessUnitModule(entry, modeRecord, priorityNormalPath);
                }
                else
                {
                    ++priorityBackupPath;
                    InitProcessUnitModule(entry, modeRecord, priorityBackupPath);

                    if (procPath.Subchain.Count > 0)
                    {
                        priorityBackupPath += (byte)procPath.Subchain.Count;
                        NotificationList<IProcessUnit> processUnits = new NotificationList<IProcessUnit>(null, 4);
                        entry.SubChain.Clear();

                        // A disabled subchain node still goes into the unit's SubChain list but is
                        // left out of the list sent as SubProcessUnit, so the unit only runs the
                        // enabled ones.
                        foreach (ProcessUnitNode node in procPath.Subchain)
                        {
                            IProcessUnit subItem = node.GenerateProcessModule(modeRecord, node.ToString());

                            if (!IsDisableProcessModule(entry.ToString(), subItem.GetName(), 1))
                            {
                                subItem.SetLinkOptions(node.Options.ToList());
                                processUnits.Add(subItem);
                                entry.SubChain.Add(subItem);
                            }
                            else
                            {
                                entry.SubChain.Add(subItem);
                            }
                        }

                        entry.SetConnectionParameter(ProcessorCmdEnum.SubProcessUnit, processUnits);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false unless the debug tool is disabling units. When it is, a key the tool knows
        /// is decided by the tool for the unit name and level (0 for a top-level unit, 1 for a
        /// subchain node). Any other key disables the unit and is logged.
        /// </summary>
        private bool IsDisableProcessModule(string key, string unitName, int level)
        {
            if (_analysisDebugTool != null && _analysisDebugTool.IsDisableProcess)
            {
                if (_analysisDebugTool.DebugProcessCollection.Keys.Contains(key))
                {
                    return _analysisDebugTool.ExamProcessDebugInfor(key, unitName, level);
                }

                Logger.ForceWriteLine("AnalysisDebugTool: disable processUnit :{0}", unitName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Modes with at most one dimension run on thread 1, and all other modes on thread 0.
        /// </summary>
        private int GetThreadIndex(ModeType modeType)
        {
            int threadIndex = 0;

            if (modeType.Dimensions() <= 1)
            {
                threadIndex = 1;
            }

            return threadIndex;
        }

        /// <summary>
        /// Builds the chain and then passes output settings from each mode to its own units and to
        /// every visualizer. Each unit is then connected over a copied list, because units that
        /// fail with NoRecord are deleted during the loop. The result is the status of the last
        /// unit, with NoRecord turned into OK.
        /// </summary>
        private ParamResult ConnectProcessUnitsToDataManager(bool frameProcessingSetup)
        {
            ParamResult result = ParamResult.OK;

            InitializeDataCaches(frameProcessingSetup);

            // Generate output setting for each datamanager
            foreach (ModeRecord modeRecord in _processManager.Record.Modes)
            {
                LiveModeRecord liveModeRecord = modeRecord as LiveModeRecord;
                if (liveModeRecord != null && liveModeRecord.Kind().IsTissue() && liveModeRecord.StreamId ==
                    AcqStreamId.TissueQA)
                    continue;

                OutputSetting outputSetting = new OutputSetting();

                foreach (ProcessUnitItem unit in _processUnits.GetProcessUnitList())
                {
                    // 从末级的modeRecord传递到最前级的modeRecord, 便于最前级的modeRecord找到最大的绿屏尺寸
                    if (unit.ModeRecord == modeRecord || unit.Visulizer)
                    {
                        unit.PropagateOutputSetting(modeRecord, outputSetting);
                    }
                }
            }

            byte failedTissueUnits = 0;
            foreach (ProcessUnitItem connectUnit in _processUnits.GetProcessUnitList().ToList())
            {
                // Each failed tissue frame-processing unit lowers the level of later ones.
                // Example: with levels 1, 2 and 3, if the first fails, the second is set to 1 and
                // the third to 2.
                if (failedTissueUnits > 0 && connectUnit.FrameProcessingCandidate && connectUnit.ModeRecord.IsTissue())
                {
                    object level;
                    connectUnit.GetConnectionParameter(ProcessorCmdEnum.SetProcessLevel, out level);
                    connectUnit.SetConnectionParameter(ProcessorCmdEnum.SetProcessLevel, (byte)((byte)level - failedTissueUnits));
                }
                result = ConnectProcessUnitToDataManager(frameProcessingSetup, connectUnit);
                if (result == ParamResult.NoRecord)
                {
                    if (connectUnit.FrameProcessingCandidate && connectUnit.ModeRecord.IsTissue())
                    {
                        failedTissueUnits++;
                    }
                    _processUnits.Delete(connectUnit);
                    result = ParamResult.OK;
                }
                // Position flags are set after each connect, so they reflect the chain as it
                // stands at that point in the loop.
                if (_processUnits.IsUnitsLast(connectUnit))
                {
                    connectUnit.IsLastInProcessUnitsList = true;
                    connectUnit.SetConnectionParameter(ProcessorCmdEnum.IsLastInProcessUnitsList, true);
                }
                connectUnit.IsFirstInProcessUnitsList = _processUnits.IsUnitsFirst(connectUnit);
            }

            //render do init  for the MasterProcessManager will compute whole screen region start position
            if (_processManager is MasterProcessManager)
            {
                foreach (RenderWork work in ((MasterProcessManager)_processManager).Renders)
                {
                    work.UpdateProcessUnits(this._processUnits.GetProcessUnitList());
                }
            }

            _processUnits.UpdateSubUnit();

            return result;
        }

        /// <summary>
        /// Frame processing is requested only for candidates on a live record. Without
        /// frame-processing setup, such a unit is cleared but left in the chain. A unit that fails
        /// to initialise and is not a visualizer returns NoRecord, and the caller deletes it.
        /// </summary>
        private ParamResult ConnectProcessUnitToDataManager(bool frameProcessingSetup, ProcessUnitItem entry)
        {
            ParamResult result = ParamResult.OK;

            bool isFrameProcessing = entry.FrameProcessingCandidate && IsLiveRecord();

            entry.SetConnectionParameter(ProcessorCmdEnum.SetFrameProcessing, isFrameProcessing);
            entry.FrameProcessing = isFrameProcessing;
            if (isFrameProcessing && !frameProcessingSetup)
            {
                entry.Clear();
                return result;
            }

            object obj;
            if (IsLiveRecord())
            {
                if (_processManager.Record.TryGetParameter(RecordParams.ScanParamCouple_6_Mode, out obj) && (bool)obj)
                    entry.SetScannerCtrl(UpdateIdEnum.TissuePresetIndex);
                if (_processManager.Record.TryGetParameter(RecordParams.TissueUpdatingFor2DFull, out obj)
                    && (bool)obj)
                    entry.SetScannerCtrl(UpdateIdEnum.AcquireDataChangedControls);
            }

            // Set while the unit initialises, so that CallingProcessUnit reads true during that
            // call.
            _callingProcessUnit = true;
            bool initialized = entry.Initialize();
            _callingProcessUnit = false;

            if (!initialized && !entry.Visulizer)
            {
                return ParamResult.NoRecord;
            }
            else
            {
                bool processed = result == ParamResult.OK;
                result = ParamResult.OK;

                if (processed && isFrameProcessing)
                {
                    // The unit must confirm frame processing by reading the value back. If it
                    // declines, the unit is cleared and receives no further setup.
                    bool frameProcessingAccepted = entry.GetConnectionParameter(ProcessorCmdEnum.SetFrameProcessing, out obj)
                        && (bool)obj;
                    entry.FrameProcessing = frameProcessingAccepted;
                    if (!frameProcessingAccepted)
                    {
                        processed = false;
                        entry.Clear();
                    }
                }

                if (processed)
                {
                    // A connected unit joins any open collection transaction and is brought in
                    // line with current state: hidden modes, cine start, end and speed, and run
                    // mode.
                    if (_processUnitTransaction)
                        entry.StartTransaction();

                    foreach (ModeRecord record in _invisibleModes)
                    {
                        entry.SetParameter(record, RecordParams.CheckParamVisible, false);
                    }

                    CineInfo cineInfo = _processManager.CineManager.CineInfo;

                    entry.SetParameter(_processManager.Record, RecordParams.CineStartTime, cineInfo.CineStartTime.Current);
                    entry.SetParameter(_processManager.Record, RecordParams.CineEndTime, cineInfo.CineEndTime.Current);
                    entry.SetParameter(_processManager.Record, RecordParams.CineSpeed, cineInfo.CineSpeed.Current);

                    entry.SetRunMode(_runMode);
                    result = ParamResult.OK;
                }

                return result;
            }
        }

        private void ReadProcessUnitModules()
        {
            if (_processManager.Record == null
                || _renderManager == null)
            {
                return;
            }

            object param;
            // The pattern from the previous rebuild moves to _originalScanPattern. If the record
            // has no scan pattern, both fields keep their values.
            if (_processManager.Record.TryGetParameter(RecordParams.ScanPattern, out param))
            {
                ScanPatternEnum scanPattern = (ScanPatternEnum)Convert.ToInt32(param);
                _originalScanPattern = _scanPattern;
                _scanPattern = scanPattern;
            }
        }

        //v2.6 after ProcessUnitList updatamenu , will set some param for process units item
        private void InitProcessUnitModule(ProcessUnitItem entry, ModeRecord modeRecord, byte processLevel)
        {
            // Passes the record, the options, the manager, the owning mode and the process level
            // to the unit. Only visualizers also receive the render manager.
            entry.SetConnectionParameter(ProcessorCmdEnum.Prorecord, _processManager.Record);
            entry.SetConnOptions(entry.Options);
            entry.SetConnectionParameter(ProcessorCmdEnum.GetProcessManager, _processManager);
            entry.SetConnectionParameter(ProcessorCmdEnum.ProModeRecord, modeRecord);
            entry.SetConnectionParameter(ProcessorCmdEnum.SetProcessLevel, processLevel);
            if (entry.Visulizer)
            {
                entry.SetConnectionParameter(ProcessorCmdEnum.RenderManager, _renderManager);
            }
        }

        private ProcessUnitItem CreateProcessUnitModule(string name, IProcessUnit processUnit, bool isDisplay)
        {
            return new ProcessUnitItem(name, isDisplay, processUnit);
        }

        /// <summary>
        /// Joins the options with "/", so two options A and B give "A/B" and an empty list gives an
        /// empty string.
        /// </summary>
        internal static string Dump(IList<ProcessUnitOptions> options)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < options.Count; ++i)
            {
                if (i == 0)
                    sb.AppendFormat("{0}", options[i]);
                else
                    sb.AppendFormat("/{0}", options[i]);
            }
            return sb.ToString();
        }
#region //caculate Visible

        /// <summary>
        /// A mode counts as visible unless it is in the hidden set. Without a record the result is
        /// NoRecord and visible keeps its prior value.
        /// </summary>
        internal ParamResult GetParamVisible(ModeRecord dmObject, ref bool visible)
        {
            if (_processManager.Record == null)
            {
                return ParamResult.NoRecord;
            }

            ParamResult result = ParamResult.OK;
            visible = !_invisibleModes.Contains(dmObject);

            return result;
        }

      
        /// <summary>
        /// Reports whether the record has a TissueM or Doppler render record. The return value is
        /// always true.
        /// </summary>
        public bool GetParamTimeMotionDisplay(out object param)
        {
            param = _processManager.Record.ContainsSpecifiedRenderRecord(new ModeTypeBase[]
            {
                ModeType.TissueM,
                ModeType.Doppler
            });
            return true;
        }

        internal LayoutSections GetLayoutSection()
        {
            return _layoutSection;
        }

        internal string GetProcessUnitSection()
        {
            return _processUnitSection;
        }

        /// <summary>
        /// Runs once per record, because the flag is cleared on record change. Display format and
        /// priority are restored for every record. Live records stop there. Stored records also
        /// restore the process-unit section, and the layout section is set to V3D when the record
        /// has a Tissue3D mode at index 0, or General otherwise.
        /// </summary>
        internal void RestoreState()
        {
            if (_stateRestored)
                return;

            _stateRestored = true;

            bool forLoad = _processManager.Record.TryGetStaticParameter(ParamCategoryEnum.ProcessUnit, RecordParams.DispFormat, out object param);
            if (forLoad)
                _dispFormat = (int)param;
            forLoad = _processManager.Record.TryGetStaticParameter(ParamCategoryEnum.ProcessUnit, RecordParams.DispPriority, out param);
            if (forLoad)
                _dispPriority = (int)param;

            // offline storaged tag
            if (IsLiveRecord())
                return;

            forLoad = _processManager.Record.TryGetStaticParameter(ParamCategoryEnum.ProCtrl, RecordParams.SetProcessUnitSection, out param);
            if (forLoad)
            {
                _processUnitSection = (string)param;
            }

            bool tissue3DAllowed = _processManager.Record.FindModeRecord(ModeType.Tissue3D, 0) != null;
            if (tissue3DAllowed)
            {
                _layoutSection = LayoutSections.V3D;
            }
            else
            {
                _layoutSection = LayoutSections.General;
            }
        }

        private void OnProcessUnitsChanged()
        {
            if (ProcessUnitsChanged != null)
                ProcessUnitsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// A full rebuild with live setup happens when a rebuild is pending, the client asks for
        /// one, the scan pattern or the Tissue2D OTVF strategy changed, or the working mode is
        /// changing. Otherwise the chain is rebuilt only if it was rebuilt since the last stop, and
        /// frame-processing units are then told to acquire cine data.
        /// </summary>
        public void OnFrameProcessingSetupStart(bool clientSetupRequired)
        {
            bool scanPatternChanged = false;
            ScanPatternEnum scanPattern = _processManager.Record.GetParameter<ScanPatternEnum>(RecordParams.ScanPattern);
            // _scanPattern is updated only by a rebuild, so a changed pattern keeps triggering
            // rebuilds until Initialize reads it.
            if (_scanPattern != scanPattern)
                scanPatternChanged = true;

            ModeRecord tissue2DMode = _processManager.Record.Modes.FirstOrDefault(x => x.Kind().Value == ModeTypeEnum.Tissue2D);
            if (tissue2DMode != null)
            {
                OTVFStrategy otvfStrategy = tissue2DMode.GetParameter(RecordParams.OTVFStrategy, OTVFStrategy.Undefined);
                if (_otvfStrategy != otvfStrategy)
                {
                    _otvfStrategy = otvfStrategy;
                    scanPatternChanged = true;
                }
            }

            if (_delayProcessUnits || clientSetupRequired || scanPatternChanged
                      || ((IDMProcessManager)_processManager).WorkingModeChanging)
            {
                Initialize(true, true);
            }
            else
            {
                if (_hasInitialized)
                {
                    Initialize(true, true);
                }

                foreach (ProcessUnitItem entry in _processUnits.GetProcessUnitList())
                {
                    if (entry.FrameProcessing)
                    {
                        entry.SetScannerCtrl(UpdateIdEnum.AcquireDataCine);
                    }
                }
            }
        }

        public void OnFrameProcessingSetupEnd()
        {
        }

        /// <summary>
        /// From here on, parameter writes and run-mode changes are queued and layout is deferred.
        /// Clearing _hasInitialized keeps the next frame-processing setup from rebuilding unless
        /// another condition requires it.
        /// </summary>
        public void OnStopped()
        {
            _stoppedByDM = true;
            _hasBeenStoppedByDM = true;
            _hasInitialized = false;
        }

        /// <summary>
        /// Only clears the flag. Deferred writes and layout are handled by the next DoTransaction,
        /// SetParamActivate, SetViewPort or Initialize call.
        /// </summary>
        public void OnStarted()
        {
            _stoppedByDM = false;
        }
    }
#endregion
}
