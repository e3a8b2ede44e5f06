/*
 * Wraps process units so a controller can drive them, and arranges them into per-mode execution
 * sequences. ProcessUnitItem forwards lifecycle, parameter, transaction and update calls to one
 * IProcessUnit, runs updates under a per-item lock, and times every fiftieth task when render
 * performance tracking is on. ParallelProcessUnitItem holds several instances of a module. It
 * sends configuration calls to all of them and routes each update to the instance chosen by thread
 * index, or to instance 0 when the module is time dependent. ProcessUnitOrganization keeps a flat
 * ordered list of all items, plus a map from RenderRecord to per-ModeRecord sequences and a shared
 * visualizer list, and builds chains that start from a given unit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Interfaces;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Times;

namespace Alsaren.DataManager.Process.ProcessUnits
{
    /// <summary>
    /// Settings handed down to the units through PropagateOutputSetting; a new instance starts with
    /// the Envelope sample type.
    /// </summary>
    public class OutputSetting
    {
        public SampleTypeEnum SampleType { get; set; }

        public OutputSetting()
        {
            SampleType = SampleTypeEnum.Envelope;
        }
    }

    /// <summary>
    ///     Data process unit item, this is a wrapper of IProcessUnit
    /// </summary>
    internal class ProcessUnitItem : IProcessUnitItem
    {
        #region Constant

        /// <summary>
        /// Lock object owned by each item. The base Update holds it, so updates on the same item
        /// run one at a time even when they come from different threads.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// The wrapped unit. It is protected so that ParallelProcessUnitItem can point it at its
        /// first module after the base constructor has stored null.
        /// </summary>
        protected IProcessUnit _impl;

        /// <summary>
        /// Render indices for live and replay mode. Init sets them and GetRenderIndex chooses
        /// between them.
        /// </summary>
        private int _liveThreadIndex;
        private int _replayThreadIndex;
        /// <summary>
        /// Last viewport handed to the wrapped unit, returned by the getter without asking the
        /// unit.
        /// </summary>
        private IntRect _viewPort;

        /// <summary>
        ///     是否为显示单元
        /// </summary>
        internal bool Visulizer { get; private set; }

        /// <summary>
        /// Set to 0.0 by the constructor; nothing else in this class reads or writes it.
        /// </summary>
        internal double LastUpdateTime { get; set; }

        public string Name { get; internal set; }

        /// <summary>
        /// Starts empty in the constructor and is exposed to the interface as a sequence of
        /// IProcessUnitCore.
        /// </summary>
        internal NotificationList<IProcessUnit> SubChain { get; set; }

        IEnumerable<IProcessUnitCore> IProcessUnitItem.SubChain => SubChain;

        /// <summary>
        /// Stays null until SetConnectionParameter receives ProModeRecord, which caches the value
        /// here.
        /// </summary>
        internal ModeRecord ModeRecord { get; private set; }

        /// <summary>
        /// Filled by Init with a list copy of the given options; ToString and
        /// ProcessUnitItemComparer read it.
        /// </summary>
        internal IList<ProcessUnitOptions> Options { get; set; }

        internal IntRect ViewPort
        {
            get { return _viewPort; }
            // Every set stores the rectangle and forwards it to the wrapped unit, even when the
            // value has not changed.
            set
            {
                _viewPort = value;
                _impl.SetViewPort(value);
            }
        }

        /// <summary>
        /// The constructor and Init reset FrameProcessing to false, and only outside code sets it.
        /// ModeProcessUnits skips items that have it set when it looks for the first and last unit
        /// of a sequence.
        /// </summary>
        internal bool FrameProcessing { get; set; }
        /// <summary>
        /// Copy of the request flag passed to Init, forced to false for visualizers.
        /// </summary>
        internal bool FrameProcessingCandidate { get; private set; }
        internal bool IsFirstInProcessUnitsList { get; set; }
        internal bool IsLastInProcessUnitsList { get; set; }

        /// <summary>
        ///     Gets the process module.
        /// </summary>
        /// <value>
        ///     The process module.
        /// </value>
        public IProcessUnit ProcessModule
        {
            get { return _impl; }
        }

        /// <summary>
        ///     是否为时间相关
        /// </summary>
        /// <returns></returns>
        public bool IsTimeDependent()
        {
            return ProcessModule.IsTimeDependent();
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Gives the name, a slash, then the dump of Options; Add puts this text into its
            // exception messages.
            return string.Format("{0}/{1}", Name, ProcessUnitController.Dump(Options));
        }

        /// <summary>
        ///     Get integer tag for monitor performance.
        /// </summary>
        /// <param name="threadId">indicate the thread id current in</param>
        /// <returns></returns>
        public virtual int GetPerformanceTag(int threadId)
        {
            // Uses this item's own hash as the tag. The parallel subclass instead hashes the
            // module chosen for the thread.
            return GetHashCode();
        }

        #endregion

        #region Method

        /// <summary>
        ///     Initializes the specified PU lst items.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isDisplay"></param>
        /// <param name="processUnit"></param>
        internal ProcessUnitItem(string name, bool isDisplay, IProcessUnit processUnit)
        {
            Name = name;
            Visulizer = isDisplay;
            // The unit may be null at this point, because ParallelProcessUnitItem passes null and
            // assigns _impl afterwards.
            _impl = processUnit;
            LastUpdateTime = 0.0d;
            FrameProcessing = false;
            SubChain = new NotificationList<IProcessUnit>();
        }

        /// <summary>
        /// Records the render indices and options and decides whether the item may take part in
        /// frame processing. Example: reqFrameProcessing true for a visualizer gives
        /// FrameProcessingCandidate false, while for a non-visualizer it stays true.
        /// FrameProcessing itself is reset to false either way. Every path returns true, and a null
        /// options sequence makes ToList throw.
        /// </summary>
        internal bool Init(int liveThreadIndex, int replayThreadIndex, bool reqFrameProcessing,
            IEnumerable<ProcessUnitOptions> options)
        {
            _liveThreadIndex = liveThreadIndex;
            _replayThreadIndex = replayThreadIndex;
            FrameProcessing = false;
            FrameProcessingCandidate = reqFrameProcessing;
            if (FrameProcessingCandidate && Visulizer)
            {
                FrameProcessingCandidate = false;
            }
            Options = options.ToList();
            // Any item whose name contains this substring gets render index 0 for both run modes,
            // replacing the indices passed in.
            if (Name.Contains("MAMModeDisp"))
            {
                _liveThreadIndex = _replayThreadIndex = 0;
            }
            return true;
        }

        /// <summary>
        ///     Gets the index of the render.
        /// </summary>
        /// <param name="runMode">The run mode from.</param>
        /// <returns></returns>
        internal int GetRenderIndex(RunModeEnum runMode)
        {
            // Any run mode other than Live selects the replay index.
            return (runMode == RunModeEnum.Live) ? _liveThreadIndex : _replayThreadIndex;
        }

        /// <summary>
        ///     Gets the connection parameter.
        /// </summary>
        /// <param name="paramId">The param identifier.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal bool GetConnectionParameter(ProcessorCmdEnum paramId, out object value)
        {
            return _impl.GetLinkParam(paramId, out value);
        }

        /// <summary>
        /// Takes the unit out of the shared pool first and then releases it.
        /// </summary>
        internal virtual void Release()
        {
            ProcessUnitsPool.Instance.Remove(_impl);
            _impl.Release();
        }

        internal virtual void SetScannerCtrl(UpdateIdEnum state)
        {
            _impl.SetScannerCtrl(state);
        }

        /// <summary>
        /// A ProModeRecord value must be a ModeRecord, or null, or the cast throws
        /// InvalidCastException. It is cached in ModeRecord and still forwarded to the unit like
        /// any other parameter.
        /// </summary>
        internal virtual void SetConnectionParameter(ProcessorCmdEnum paramId, object value)
        {
            if (paramId == ProcessorCmdEnum.ProModeRecord)
            {
                ModeRecord = (ModeRecord)value;
            }
            _impl.SetLinkParam(paramId, value);
        }

        internal virtual void SetConnOptions(IList<ProcessUnitOptions> options)
        {
            _impl.SetLinkOptions(options);
        }

        internal virtual void Clear()
        {
            _impl.Clear();
        }

        internal virtual bool Initialize()
        {
            return _impl.Initialize();
        }

        internal virtual void SetRunMode(RunModeEnum runMode)
        {
            _impl.SetRunMode(runMode);
        }

        /// <summary>
        /// Core update behind both overloads. With a frame it passes the frame to the unit; without
        /// one it passes a TimeStamp built from dataMangerTime. threadIndex is not read here, while
        /// the parallel override uses it to pick a module.
        /// </summary>
        protected virtual Frame Update(double dataMangerTime, int taskId, Frame frame, int threadIndex)
        {
            lock (_mutex)
            {
                Frame output;
                CpuClock clock = null;
                try
                {
                    // Only one task in fifty is measured: task ids 0, 50 and 100 are timed, but 51
                    // is not. The unit first receives the performance tag command, and then the
                    // clock starts just before its update.
                    if (RenderWork.RenderThreadPerformance && taskId%50 == 0)
                    {
                        SetConnectionParameter(ProcessorCmdEnum.UpdateRenderPerfomanceTag, 12);
                        clock = new CpuClock();
                    }
                    output = (frame == null)
                        ? _impl.Update(new TimeStamp(dataMangerTime))
                        : _impl.Update(frame);
                }
                finally
                {
                    // The timing is logged in finally, so it is written even when the unit's
                    // update throws; the exception still propagates to the caller.
                    if (clock != null)
                    {
                        Logger.ForceWriteLine("RenderPerf: Execute {0} ({1:F3}) spents {2:F4}ms.", Name,
                            dataMangerTime, clock.TotalMilliSeconds);
                    }
                }
                return output;
            }
        }

        internal Frame Update(Frame frame, int taskId, int threadIndex)
        {
            // Uses the frame's own time as the data manager time, so the performance log shows the
            // frame time.
            return Update((double)frame.FrameTime, taskId, frame, threadIndex);
        }

        internal Frame Update(double dataManagerTime, int taskId, int threadIndex)
        {
            // Passes a null frame so that the core update builds a TimeStamp instead.
            return Update(dataManagerTime, taskId, null, threadIndex);
        }

        internal virtual void StartTransaction()
        {
            _impl.StartTransaction();
        }

        internal virtual void DoTransaction()
        {
            _impl.DoTransaction();
        }

        internal virtual ProcessMgr.ParamResult SetParameter(DataModelBase dmObject,
            RecordParams paramName, object param)
        {
            return _impl.SetParam(dmObject, paramName, param);
        }

        public virtual void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
            _impl.PropagateOutputSetting(modeRecord, setting);
        }

        internal ProcessMgr.ParamResult GetParameter(DataModelBase dmObject, RecordParams paramName,
            out object param)
        {
            return _impl.GetParam(dmObject, paramName, out param);
        }

        internal ProcessMgr.RunResult ComputeParameter(DataModelBase dmObject, RecordParams paramName,
            object placement, ref object returnValue)
        {
            return _impl.CalcParameter(dmObject, paramName, placement, ref returnValue);
        }

        #endregion
    }

    /// <summary>
    /// Item that owns maxInstance copies of one module so that different threads can update
    /// separate copies. Lifecycle and configuration calls reach every copy. The per-thread getter,
    /// setter, tag and update use the copy at threadIndex, but they use copy 0 whenever copy 0
    /// reports itself time dependent. Calls not overridden here, such as GetParameter,
    /// ComputeParameter and IsTimeDependent, act only on copy 0 through _impl.
    /// </summary>
    internal class ParallelProcessUnitItem : ProcessUnitItem
    {
        private readonly IProcessUnit[] _modules;

        /// <summary>
        /// Creates the modules through moduleCreator, naming each one from the node's string form
        /// plus its index, and tells each module its index through CommandMultiThreadIndex.
        /// Example: a node whose text is X with maxInstance 3 gives X_0, X_1 and X_2. The item is
        /// never a visualizer. A maxInstance below 1 throws before any module is created.
        /// </summary>
        internal ParallelProcessUnitItem(ProcessUnitNode node, int maxInstance, ModeRecord mode,
            Func<ModeRecord, string, IProcessUnit> moduleCreator)
            : base(node.Name, false, null)
        {
            if (maxInstance < 1)
                throw new ArgumentException("maxInstance must >=1.");
            _modules = new IProcessUnit[maxInstance];
            for (int i = 0; i < maxInstance; i++)
            {
                _modules[i] = moduleCreator(mode, string.Format("{0}_{1}", node, i));
                _modules[i].SetLinkParam(ProcessorCmdEnum.CommandMultiThreadIndex, i);
            }
            // The base members that are not overridden work through _impl, so they act on module
            // 0.
            _impl = _modules[0];
        }

        internal override void Release()
        {
            foreach (IProcessUnit item in _modules)
            {
                ProcessUnitsPool.Instance.Remove(item);
                item.Release();
            }
        }

        internal override void SetScannerCtrl(UpdateIdEnum state)
        {
            foreach (IProcessUnit item in _modules)
            {
                item.SetScannerCtrl(state);
            }
        }

        /// <summary>
        /// The base call caches a ModeRecord and sends the value to module 0, then the loop sends
        /// it to every module, so module 0 receives it twice.
        /// </summary>
        internal override void SetConnectionParameter(ProcessorCmdEnum paramId, object value)
        {
            base.SetConnectionParameter(paramId, value);
            foreach (IProcessUnit item in _modules)
            {
                item.SetLinkParam(paramId, value);
            }
        }

        internal override void SetConnOptions(IList<ProcessUnitOptions> options)
        {
            foreach (IProcessUnit item in _modules)
            {
                item.SetLinkOptions(options);
            }
        }

        internal override void Clear()
        {
            foreach (IProcessUnit item in _modules)
            {
                item.Clear();
            }
        }

        /// <summary>
        /// Stops at the first module that fails: later modules are left uninitialized and false is
        /// returned.
        /// </summary>
        internal override bool Initialize()
        {
            foreach (IProcessUnit item in _modules)
            {
                if (!item.Initialize())
                {
                    return false;
                }
            }
            return true;
        }

        internal override void SetRunMode(RunModeEnum runMode)
        {
            foreach (IProcessUnit item in _modules)
            {
                item.SetRunMode(runMode);
            }
        }

        /// <summary>
        /// Sets the parameter on a single module. threadIndex must lie in 0 to maxInstance-1,
        /// otherwise indexing throws, except when the module is time dependent and the index is
        /// replaced by 0.
        /// </summary>
        public void SetConnectionParameter(ProcessorCmdEnum paramId, int threadIndex, object value)
        {
            bool timeDependent = _modules[0].IsTimeDependent();
            if (timeDependent)
                threadIndex = 0;
            IProcessUnit impl = _modules[threadIndex];
            impl.SetLinkParam(paramId, value);
        }

        /// <summary>
        /// Reads from the same module that the threaded setter and the update would use; the
        /// boolean result of GetLinkParam is not passed back.
        /// </summary>
        public void GetConnectionParameter(ProcessorCmdEnum paramId, int threadIndex, out object value)
        {
            bool timeDependent = _modules[0].IsTimeDependent();
            if (timeDependent)
                threadIndex = 0;
            IProcessUnit impl = _modules[threadIndex];
            impl.GetLinkParam(paramId, out value);
        }

        /// <summary>
        /// Hashes the module serving this thread, so each copy gets its own tag; a time-dependent
        /// module always gives module 0's hash.
        /// </summary>
        public override int GetPerformanceTag(int threadIndex)
        {
            bool timeDependent = _modules[0].IsTimeDependent();
            if (timeDependent)
                threadIndex = 0;
            return _modules[threadIndex].GetHashCode();
        }

        /// <summary>
        /// A time-dependent module sends every call through the base update on module 0, which also
        /// holds the item lock. Otherwise the module at threadIndex is updated without the lock, so
        /// different threads can run different copies at the same time. Timing follows the same
        /// one-in-fifty rule as the base.
        /// </summary>
        protected override Frame Update(double dataMangerTime, int taskId, Frame frame, int threadIndex)
        {
            bool isTimeDependent = _modules[0].IsTimeDependent();
            if (isTimeDependent) return base.Update(dataMangerTime, taskId, frame, 0);
            Frame result;
            CpuClock renderPerf = null;
            try
            {
                if (RenderWork.RenderThreadPerformance && taskId%50 == 0)
                {
                    // This goes through the overridden SetConnectionParameter, so the tag command
                    // reaches every module, not only the one being updated.
                    SetConnectionParameter(ProcessorCmdEnum.UpdateRenderPerfomanceTag, 12);
                    renderPerf = new CpuClock();
                }
                IProcessUnit processUnit = _modules[threadIndex];
                result = (frame == null)
                    ? processUnit.Update(new TimeStamp(dataMangerTime))
                    : processUnit.Update(frame);
            }
            finally
            {
                if (renderPerf != null)
                {
                    Logger.ForceWriteLine("RenderPerf: Execute {0} ({1:F3}) spents {2:F4}ms.", Name, dataMangerTime,
                        renderPerf.TotalMilliSeconds);
                }
            }
            return result;
        }

        internal override void StartTransaction()
        {
            foreach (IProcessUnit item in _modules)
            {
                item.StartTransaction();
            }
        }

        internal override void DoTransaction()
        {
            foreach (IProcessUnit item in _modules)
            {
                item.DoTransaction();
            }
        }

        internal override ProcessMgr.ParamResult SetParameter(DataModelBase dmObject,
            RecordParams paramName, object param)
        {
            // Applies the parameter to every module and reports OK whatever the individual modules
            // returned.
            foreach (IProcessUnit item in _modules)
            {
                item.SetParam(dmObject, paramName, param);
            }
            return ProcessMgr.ParamResult.OK;
        }

        public override void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting)
        {
            foreach (IProcessUnit item in _modules)
            {
                item.PropagateOutputSetting(modeRecord, setting);
            }
        }
    }

    /// <summary>
    /// Ordered container of all items plus per-RenderRecord groupings used to find the chain to run
    /// from a unit. Enumeration, Count and the indexer use the flat list in insertion order, as
    /// reordered by AdjustUnitPriority.
    /// </summary>
    internal class ProcessUnitOrganization : IEnumerable<ProcessUnitItem>
    {
        #region Private Members

        /// <summary>
        /// One collection per RenderRecord, created by the first Add that names that record.
        /// </summary>
        private readonly Dictionary<RenderRecord, ModeProcessUnitCollection> _modeProcessMap;
        private readonly List<ProcessUnitItem> _processUnits;

        #endregion

        #region Construct and destruct

        public ProcessUnitOrganization()
        {
            _processUnits = new List<ProcessUnitItem>();
            _modeProcessMap = new Dictionary<RenderRecord, ModeProcessUnitCollection>();
        }

        private ProcessUnitItem _isUnit;
        private ProcessUnitItem _lastItem;

        /// <summary>
        /// Moves one display unit to the end of the flat list so that it runs last. Which name is
        /// moved depends on whether some item is the flow activator with TimeBasedUpdate in its
        /// options. Example: [A, D, B], where D has the chosen name, becomes [A, B, D]. Only the
        /// first match moves, and the per-mode sequences are not touched.
        /// </summary>
        internal void AdjustUnitPriority()
        {
            bool hasActivator =
                _processUnits.Exists(x => x.Name == ProcessUnitNames.FlowActivitor.Name && x.Options.Contains(ProcessUnitOptions.TimeBasedUpdate));
            int isPosition;
            if (hasActivator)
                //PU list and not flow mode, IS have higher priority than OUT
                isPosition = _processUnits.FindIndex(x => x.Name == ProcessUnitNames.MModeDisp.Name);
            else
                //flow mode, OUT have the highest priority
                isPosition = _processUnits.FindIndex(x => x.Name == ProcessUnitNames.FlowMAMModeDisp.Name);

            // Neither display unit is present, so the order stays as it was.
            if (isPosition == -1) return;
            ProcessUnitItem temp = _processUnits[isPosition];
            _processUnits.RemoveAt(isPosition);
            _processUnits.Add(temp);
        }

        /// <summary>
        ///     Adds the specified processor to this container by given mode record instance.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="mode"></param>
        public void Add(ProcessUnitItem item, ModeRecord mode)
        {
            // Adds a non-visualizer to its mode's sequence and to the end of the flat list. The
            // mode must be one of the modes that its own RenderRecord references, or the inner Add
            // logs and throws, and the flat list is left unchanged. Adding the same item twice
            // keeps one entry in the sequence but two in the flat list.
            if (item == null) throw new ArgumentNullException("item");
            if (mode == null) throw new ArgumentNullException("mode");
            if (item.Visulizer)
            {
                throw new ArgumentException(string.Format("item:{0} must not a visualizer.", item));
            }
            // Collections are keyed by the mode's RenderRecord, so modes that share a RenderRecord
            // share one collection.
            RenderRecord renderRecord = mode.RenderRecord;
            ModeProcessUnitCollection modeProcessUnitCollection;
            if (!_modeProcessMap.TryGetValue(renderRecord, out modeProcessUnitCollection))
            {
                modeProcessUnitCollection = new ModeProcessUnitCollection(renderRecord);
                _modeProcessMap.Add(renderRecord, modeProcessUnitCollection);
            }
            modeProcessUnitCollection.Add(item, mode);
            _processUnits.Add(item);
        }

        /// <summary>
        ///     Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="renderRecord">The RenderRecord.</param>
        public void Add(ProcessUnitItem item, RenderRecord renderRecord)
        {
            // Visualizers belong to no mode. They go into the record's shared visualizer list,
            // which is appended to every chain built for that record. A null renderRecord makes
            // the dictionary lookup throw ArgumentNullException.
            if (item == null) throw new ArgumentNullException("item");
            if (!item.Visulizer)
            {
                throw new ArgumentException(string.Format("item:{0} must be a visualizer.", item));
            }

            ModeProcessUnitCollection modeProcessUnitCollection;
            if (!_modeProcessMap.TryGetValue(renderRecord, out modeProcessUnitCollection))
            {
                modeProcessUnitCollection = new ModeProcessUnitCollection(renderRecord);
                _modeProcessMap.Add(renderRecord, modeProcessUnitCollection);
            }
            modeProcessUnitCollection.Add(item);
            _processUnits.Add(item);
        }

        /// <summary>
        /// True when the item is the first non-frame-processing unit of any mode sequence in any
        /// collection. Visualizers are never placed in a sequence, so a non-null visualizer gets
        /// false.
        /// </summary>
        public bool IsUnitsFirst(ProcessUnitItem item)
        {
            bool flag = false;
            if (_modeProcessMap != null)
            {
                foreach (var modeProcessUnitCollection in _modeProcessMap)
                {
                    if (modeProcessUnitCollection.Value.IsUnitsFirst(item)) flag = true;
                }
            }
            return flag;
        }

        /// <summary>
        /// Same search as IsUnitsFirst, but against the last non-frame-processing unit of each
        /// sequence.
        /// </summary>
        public bool IsUnitsLast(ProcessUnitItem item)
        {
            bool flag = false;
            if (_modeProcessMap != null)
            {
                foreach (var modeProcessUnitCollection in _modeProcessMap)
                {
                    if (modeProcessUnitCollection.Value.IsUnitsLast(item)) flag = true;
                }
            }
            return flag;
        }

        /// <summary>
        ///     Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Only empties the list and the map; Release is not called on any item.
            _processUnits.Clear();
            _modeProcessMap.Clear();
        }

        #endregion

        #region IEnumerable<IProcessUnitItem> Members

        /// <summary>
        ///     Returns an enumerator that iterates through the ProcessUnitOrganization.
        /// </summary>
        /// <returns>
        ///     A ProcessUnitOrganization that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<ProcessUnitItem> GetEnumerator()
        {
            return _processUnits.GetEnumerator();
        }

        /// <summary>
        ///     Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        ///     An enumerator that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        ///     Gets the process unit list.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ProcessUnitItem> GetProcessUnitList()
        {
            return _processUnits;
        }

        /// <summary>
        ///     Gets the process units.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <returns></returns>
        public IReadableList<ProcessUnitItem> GetProcessUnits(IProcessUnit start)
        {
            // Returns the chain of the first sequence, in dictionary enumeration order, that holds
            // an item wrapping start: that item, every item after it, then the record's
            // visualizers. Example: sequence [P, Q, R] with start wrapping Q and visualizer V
            // gives [Q, R, V]. A parallel item matches only through its first module, and an
            // unmatched start yields an empty list, not null.
            foreach (var modeProcessUnitCollection in _modeProcessMap.Values)
            {
                IReadableList<ProcessUnitItem> result = modeProcessUnitCollection.GetProcessUnits(start);
                if (result != null)
                {
                    return result;
                }
            }
            return new NotificationList<ProcessUnitItem>();
        }

        public bool Remove(ProcessUnitItem item)
        {
            // Removes the item from the first collection that holds it, then from the flat list.
            // The result reports only the flat-list removal.
            foreach (var modeProcessUnitCollection in _modeProcessMap.Values)
            {
                bool released = modeProcessUnitCollection.Remove(item);
                if (released) break;
            }
            return _processUnits.Remove(item);
        }

        public int Count
        {
            get { return _processUnits.Count; }
        }

        public ProcessUnitItem this[int index]
        {
            get { return _processUnits[index]; }
        }

        #region Nested

        /// <summary>
        ///     Collection of mode → process units mapping.
        /// </summary>
        private class ModeProcessUnitCollection
        {
            #region Private Members

            //there is many and maybe no processes executed mode, so each mode has a process list, I select a list because need 
            //random access.
            private readonly List<ModeProcessUnits> _modeProcesses;

            //process units belonged to no mode return data on demand will execute it self, then should be put in this list, flash after notify.
            private readonly List<ProcessUnitItem> _visualizers;

            #endregion

            #region Construct and destruct

            /// <summary>
            /// Creates one empty sequence per mode that the RenderRecord references; Add with a
            /// mode succeeds only for these modes.
            /// </summary>
            public ModeProcessUnitCollection(RenderRecord renderRecord)
            {
                if (renderRecord == null) throw new ArgumentNullException("renderRecord");
                _visualizers = new List<ProcessUnitItem>();
                _modeProcesses = new List<ModeProcessUnits>();
                foreach (var modeRecord in renderRecord.GetReferenceModes())
                {
                    _modeProcesses.Add(new ModeProcessUnits(modeRecord));
                }
            }

            #endregion

            /// <summary>
            /// Adds a visualizer to the shared list, ignoring duplicates.
            /// </summary>
            public void Add(ProcessUnitItem item)
            {
                if (!_visualizers.Contains(item))
                {
                    _visualizers.Add(item);
                    //display unit
                }
            }

            public bool IsUnitsFirst(ProcessUnitItem item)
            {
                bool flag = false;
                foreach (var modeProcessUnits in _modeProcesses)
                {
                    if (modeProcessUnits.IsUnitsFirst(item)) flag = true;
                }
                return flag;
            }

            public bool IsUnitsLast(ProcessUnitItem item)
            {
                bool flag = false;
                foreach (var modeProcessUnits in _modeProcesses)
                {
                    if (modeProcessUnits.IsUnitsLast(item))
                    {
                        flag = true;
                    }
                }
                return flag;
            }

            /// <summary>
            /// Finds the sequence whose ModeRecord equals mode under ==; with no match, the failure
            /// is logged before the exception is thrown.
            /// </summary>
            public void Add(ProcessUnitItem item, ModeRecord mode)
            {
                ModeProcessUnits modeProcessUnits =
                    _modeProcesses.FirstOrDefault(
                        x => x.ModeRecord == mode);
                if (modeProcessUnits == null)
                {
                    Logger.WriteLineError("ModeProcessUnitCollection.Add failed, item:{0},  mode record:{1} not found.",
                        item, mode);
                    throw new InvalidOperationException("ModeProcessUnitCollection.Add failed");
                }
                modeProcessUnits.Add(item);
            }

            /// <summary>
            /// Visualizers are appended to the fresh list that the sequence builds, so the stored
            /// lists stay unchanged. A null result tells the caller to try the next collection.
            /// </summary>
            public IReadableList<ProcessUnitItem> GetProcessUnits(IProcessUnit start)
            {
                foreach (var modeProcessUnits in _modeProcesses)
                {
                    NotificationList<ProcessUnitItem> result = modeProcessUnits.GetProcessUnits(start);
                    if (result != null)
                    {
                        result.AddRange(_visualizers);
                        return result;
                    }
                }
                return null;
            }

            /// <summary>
            /// Visualizers are looked for only in the visualizer list. Other items are looked for
            /// in the sequences, stopping at the first sequence that removes them.
            /// </summary>
            public bool Remove(ProcessUnitItem item)
            {
                if (item.Visulizer)
                {
                    return _visualizers.Remove(item);
                }
                foreach (var modeProcessUnits in _modeProcesses)
                {
                    bool released = modeProcessUnits.Remove(item);
                    if (released)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        ///     One sequence of execution
        /// </summary>
        private class ModeProcessUnits
        {
            #region Private Members

            private readonly ModeRecord _modeRecord;

            /// <summary>
            /// Execution order of this mode's units, without duplicates.
            /// </summary>
            private readonly List<ProcessUnitItem> _processUnits;

            #endregion

            #region Public Members

            public ModeRecord ModeRecord
            {
                get { return _modeRecord; }
            }

            #endregion

            #region Construct and destruct

            public ModeProcessUnits(ModeRecord modeRecord)
            {
                if (modeRecord == null) throw new ArgumentNullException("modeRecord");
                _modeRecord = modeRecord;
                _processUnits = new List<ProcessUnitItem>();
            }

            #endregion

            #region Public Members

            public void Add(ProcessUnitItem item)
            {
                if (item == null) throw new ArgumentNullException("item");
                if (!_processUnits.Contains(item))
                {
                    _processUnits.Add(item);
                }
            }

            /// <summary>
            /// First item whose FrameProcessing is false. Example: in [A with FrameProcessing set,
            /// B, C] the first is B. An empty list, or one where every item is frame processing,
            /// yields null.
            /// </summary>
            public bool IsUnitsFirst(ProcessUnitItem item)
            {
                return _processUnits.FirstOrDefault(x => !x.FrameProcessing) == item;
            }

            /// <summary>
            /// Last item whose FrameProcessing is false. Example: in [A, B, C with FrameProcessing
            /// set] the last is B.
            /// </summary>
            public bool IsUnitsLast(ProcessUnitItem item)
            {
                return _processUnits.LastOrDefault(x => !x.FrameProcessing) == item;
            }

            /// <summary>
            /// Returns null rather than an empty list when start is missing, which is how the
            /// collection tells found from not found.
            /// </summary>
            public NotificationList<ProcessUnitItem> GetProcessUnits(IProcessUnit start)
            {
                int startIndex = _processUnits.FindIndex(x => x.ProcessModule == start);
                if (startIndex == -1)
                {
                    return null;
                }
                var result = new NotificationList<ProcessUnitItem>();
                for (int i = startIndex; i < _processUnits.Count; ++i)
                {
                    result.Add(_processUnits[i]);
                }
                return result;
            }

            public bool Remove(ProcessUnitItem item)
            {
                return _processUnits.Remove(item);
            }

            #endregion
        }

        #endregion
    }
}
