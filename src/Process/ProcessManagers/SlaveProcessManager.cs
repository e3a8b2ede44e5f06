/*
 * Makes a manager act as a slave of a master manager: activation and parameter changes go to the
 * master unless a sync break is active, and stoppers are always created on the master. SetMaster
 * links the gamma table, the master's cine manager events and the master's record, then replays
 * the current run mode. _syncBreakLevel is shared with the nested SlaveSyncBreaker, which raises
 * it for the lifetime of each instance. The start, stop and flush callbacks update scanner control
 * on the process units while holding Mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.API;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process.Cine;
using Alsaren.DataManager.Render;
using Alsaren.Models.Base;

namespace Alsaren.DataManager.Process.ProcessManagers
{
    class SlaveProcessManager : ProcessManagerBase, ISlaveProcessManager
    {
        /// <summary>
        /// Stays null until SetMaster gives a master; while it is null, a forwarded SetParameter
        /// returns false and a forwarded activation does nothing.
        /// </summary>
        private IMasterProcessManager _master;

        public bool IsZoomReference { get; }

        protected override bool OnIsSlave()
        {
            return true;
        }

        /// <summary>
        /// Parameters listed here are applied locally even on a zoom-reference slave, so each slave
        /// keeps its own zoom factor.
        /// </summary>
        private readonly HashSet<RecordParams> _excludeProcessManagerParameters = new HashSet<RecordParams>
        {
            RecordParams.RENDERDATA_ZOOM_FACTOR
        };
        /// <summary>
        /// Counts the SlaveSyncBreaker instances that are still open; only zero means the slave
        /// forwards to the master.
        /// </summary>
        private int _syncBreakLevel;

        public SlaveProcessManager(IProbeManager probeManager, bool isZoomReference) : base(probeManager)
        {
            ProcessUnitController.RegisterEventHandlers();
            IsZoomReference = isZoomReference;
        }

        public IMasterProcessManager Master => _master;
        /// <summary>
        /// Setting the same master again returns early, so the event handlers are never attached
        /// twice.
        /// </summary>
        void ISlaveProcessManager.SetMaster(IMasterProcessManager master)
        {
            if (_master == master)
                return;

            _master = master;
            if (_master != null)
                RenderManager.SynchronizeGammaTable((RenderManager)_master.RenderManager);

            // Handlers are removed from the previous cine manager before the new one is attached,
            // so old events stop arriving.
            if (CineManager != null)
            {
                CineManager.RunModeChanged -= OnRunModeChanged;
                CineManager.CineChanged -= OnCineChanged;
                CineManager.CineLoopComputed -= OnCineLoopComputed;
                CineManager = null;
            }
            // Only a master that implements ICineManagerHost and has a cine manager provides one;
            // otherwise CineManager stays null.
            if (master is ICineManagerHost cmh && cmh.CineManager != null)
            {
                CineManager = cmh.CineManager;
                CineManager.RunModeChanged += OnRunModeChanged;
                CineManager.CineChanged += OnCineChanged;
                CineManager.CineLoopComputed += OnCineLoopComputed;
            }

            SetRecord(_master?.Record);

            // Replays the current run mode at once, without waiting for the next change event.
            if (Record != null && CineManager != null)
                OnRunModeChanged(CineManager, new RunModeChangedEventArgs(CineManager.RunMode));
        }

        protected override void OnCineChanged(object sender, CineChangedEventArgs eventArgs)
        {
            base.OnCineChanged(sender, eventArgs);

            // Of the changed properties, only a sweep speed change pushes HorizontalSweep to the
            // process units; the base handles the rest.
            if (eventArgs.ChangedProperties.Any(x => x == CineProperty.SweepSpeed))
            {
                using (CreateStopper(RenderUpdateState.RenderDone))
                    ProcessUnits.SetParameter(Record, RecordParams.HorizontalSweep, CineManager.HorizontalSweep);
            }
        }

        IDisposable ISlaveProcessManager.CreateSlaveSyncBreaker()
        {
            return new SlaveSyncBreaker(this);
        }

        /// <summary>
        /// Breakers can nest: opening two sets the level to 2, and after disposing one it is 1, so
        /// forwarding stays off until both are disposed.
        /// </summary>
        private class SlaveSyncBreaker : IDisposable
        {
            private readonly SlaveProcessManager _slave;
            public SlaveSyncBreaker(SlaveProcessManager slave)
            {
                _slave = slave;
                _slave._syncBreakLevel++;
            }

            public void Dispose()
            {
                _slave._syncBreakLevel--;
            }
        }

        void ISlaveProcessManager.ForceActivate(bool active)
        {
            lock (Mutex)
            {
                OnActivate(active);
            }
        }

        protected override void OnActivate(bool active)
        {
            // When synchronized, activation is handed to the master and this manager's base
            // handling is skipped.
            if (_syncBreakLevel == 0)
            {
                _master?.ForceActivate(active);
            }
            else
            {
                base.OnActivate(active);
            }
        }

        protected override bool SetParameter(DataModelBase dmObject, RecordParams paramId, object param)
        {
            // For example, a zoom-reference slave with no open breaker sends a gain change to the
            // master, but applies RENDERDATA_ZOOM_FACTOR locally.
            if ((_syncBreakLevel == 0 && IsZoomReference && !_excludeProcessManagerParameters.Contains(paramId)))
            {
                return _master != null && _master.SetParameter(dmObject, paramId, param);
            }
            else
            {
                IDisposable stopperGuard = null;
                try
                {
                    // A slave that is not the zoom reference and is frozen uses a RedrawSlave
                    // stopper; otherwise a RenderDone stopper is used only while the master's
                    // PauseCount is set.
                    if (!IsZoomReference && CineManager != null && CineManager.RunMode == RunModeEnum.Freeze)
                        stopperGuard = CreateStopper(RenderUpdateState.RedrawSlave);
                    else if (_master is MasterProcessManager masterProcessManager)
                        if (masterProcessManager.PauseCount.IsSet)
                            stopperGuard = CreateStopper(RenderUpdateState.RenderDone);
                    return base.SetParameter(dmObject, paramId, param);
                }
                finally
                {
                    // The stopper is disposed even when base.SetParameter throws.
                    stopperGuard?.Dispose();
                }
            }
        }

        public override IDisposable CreateStopper(RenderUpdateState renderUpdateState = RenderUpdateState.RenderDone)
        {
            // The cast requires the master to be a MasterProcessManager, or it throws
            // InvalidCastException.
            return new ProcessStopper((MasterProcessManager)_master, renderUpdateState);
        }

        public void RequestRedraw(RenderWork renderWork, RenderTaskContext context)
        {
            renderWork.ProcessUnitsUpdate(context, ProcessUnits.GetProcessUnitList().ToList());
        }

        protected override void OnStartCallback(DataManageMessage message)
        {
            lock (Mutex)
            {
                UpdateIdEnum updateId = message.Description;
                ProcessUnits.SetScannerCtrl(updateId, true);
                ProcessUnitController.OnStarted();
            }
        }

        protected override void OnStopCallback(DataManageMessage message)
        {
            lock (Mutex)
            {
                // Stop notifies the controller before scanner control is set, the reverse of the
                // start order.
                ProcessUnitController.OnStopped();
                UpdateIdEnum updateId = message.Description;
                ProcessUnits.SetScannerCtrl(updateId, true);
            }
        }

        protected override void OnFlushCallback(DataManageMessage message)
        {
            var dm = message.SourceObject;
            // Flushes from any object other than the current record are ignored.
            if (dm == Record)
            {
                lock (Mutex)
                {
                    using (CreateStopper(RenderUpdateState.RenderDone))
                    {
                        var updateId = message.Description;
                        ProcessUnits.SetScannerCtrl(updateId, true);
                    }
                }
            }
        }
    }
}
