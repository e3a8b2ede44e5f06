/*
 * Chooses and holds the mode record that controls cine frames. Update fills FrameController only
 * while it is empty. It does so by scanning the process manager's current record for the first
 * Tissue2D or Tissue3D mode that CheckAvailable accepts. Release clears it, so the next Update
 * chooses again. Every actual change goes through the protected setter, which passes the old and
 * new records to OnFrameControllerChanged so subclasses can react.
 */
using System;
using System.Diagnostics;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessManagers;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Process.Cine
{
    internal abstract class FrameControllerGetterBase : IFrameControllerGetter
    {
        private ModeRecord _frameController;

        public ModeRecord FrameController
        {
            get { return _frameController; }

            protected set
            {
                // The reference check means assigning the record already held does not raise
                // OnFrameControllerChanged.
                if (_frameController == value) return;
                var old = _frameController;
                _frameController = value;
                OnFrameControllerChanged(old, value);
            }
        }

        public CineManager CineManager { get; }

        public MasterProcessManager ProcessManager { get; }

        protected FrameControllerGetterBase(CineManager cineManager, MasterProcessManager masterProcessManager)
        {
            CineManager = cineManager;
            ProcessManager = masterProcessManager;
        }

        public void Update()
        {
            // Once a controller is held, later Update calls keep it even if another mode becomes
            // usable; only Release allows a new choice.
            if (FrameController == null)
            {
                FrameController = GetFrameController();
            }
        }

        public void Release()
        {
            FrameController = null;
        }

        protected virtual ModeRecord GetFrameController()
        {
            ModeRecord newFrameController = null;
            var record = ProcessManager.Record;
            try
            {
                if (record == null)
                {
                    return null;
                }
                foreach (var mode in record.Modes)
                {
                    // Only tissue modes can drive frames. For example, modes in the order
                    // non-tissue, hidden Tissue2D, visible Tissue3D yield the Tissue3D record.
                    if (mode.Kind() != ModeType.Tissue2D && mode.Kind() != ModeType.Tissue3D)
                    {
                        continue;
                    }
                    if (CheckAvailable(mode))
                    {
                        newFrameController = mode;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so the caller gets null and the next
                // Update tries again. The debugger break only happens when the DMCriticalError
                // setting is on.
                Logger.WriteLineError("CineManager.UpdateFrameController fail, ex:{0}.", ex);
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {
                    Logger.ForceWriteLine("Debugbreak at CineManager.UpdateFrameController.");
                    Debugger.Break();
                }
            }
            return newFrameController;
        }
        

        /// <summary>
        /// Checks run in order: SWEI kind, a guide replay cine flag that is present and false, not
        /// visible (skipped when ignoreVisible is true), and zero gain. Any match rejects the mode.
        /// </summary>
        protected bool CheckAvailable(ModeRecord modeRecord, bool ignoreVisible = false)
        {
            object objectGuideReplayCineExist;
            var isExistGuideReplayCine = modeRecord.TryGetStaticParameter(ParamCategoryEnum.None, RecordParams.GuideReplayCineExist,
                out objectGuideReplayCineExist);

            if (modeRecord.Kind().Description == N.SWEI)
            {
                return false;
            }

            if (isExistGuideReplayCine && !(bool)objectGuideReplayCineExist)
            {
                return false;
            }

            var isVisible = false;
            ProcessManager.ProcessUnitController.GetParamVisible(modeRecord, ref isVisible);
            if (!isVisible && !ignoreVisible)
            {
                return false;
            }

            if (modeRecord.GetParameter(RecordParams.XMode_Record_IsZeroGain, false))
            {
                return false;
            }

            return true;
        }
        
        protected virtual void OnFrameControllerChanged(ModeRecord oldController, ModeRecord newController) { }

        private string GetFrameControllerDesc(ModeRecord modeRecord)
        {
            return modeRecord?.Kind().ToString() ?? "<null>";
        }
    }
}
