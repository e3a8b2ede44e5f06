/*
 * Abstract base for per-mode data caches built on DataModelBase. A static counter tracks how many
 * instances exist: construction increments it and OnDestroy decrements it. GetParamChangeTimes
 * intercepts certain time-stamp parameters. Destruction announces a ModeDelete update before the
 * base cleanup runs.
 */
using System.Diagnostics;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Processing
{
    public abstract class DataCache : DataModelBase
    {
#pragma warning disable 0169
        private static bool DebugApi;
#pragma warning restore 0169
        static volatile int _totalDataCaches;

        internal DataCache(ParameterMeta[] builtIns) : base(builtIns)
        {
            _totalDataCaches++;
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "DataCache {0} created", this);
        }
        
        internal override bool GetParamChangeTimes(RecordParams name, ref object value, bool onlyLast)
        {
            // These three time parameters are reported as handled without setting value. Before
            // that, an error is logged, and the debugger breaks when DMCriticalError is enabled.
            if (name is RecordParams.ScanCreateTime
                or RecordParams.RecordSaveTime
                or RecordParams.RecordSaveEvent)
            {
                Logger.WriteLineError("DM Debug break 2");
                if (ResourceManager.GetValue("DebugBreaks", "DMCriticalError", false))
                {
                    Debugger.Break();
                }
                return true;
            }
            return base.GetParamChangeTimes(name, ref value, onlyLast);
        }

        protected DataCache CommonCopyInterval(TimeInterval dt, DataCache to, bool shallow, bool copyData, int auxObjectMask)
        {
            to.CopyParameters(this, dt);
            return to;
        }

        protected override void OnDestroy()
        {
            _totalDataCaches--;
            Logger.WriteLineInfoIf(DebugCondition.DebugRecordLifeCycle, "ProcessRecord:{0} destroyed", this);
            // The owning record is told first, without rebroadcast. The cache then broadcasts the
            // deletion itself. Both happen before base.OnDestroy tears the model down.
            if (GetRecord() != null)
                GetRecord().FlushUpdate(new Update(UpdateIdEnum.ModeDelete, this, BroadCastTypeEnum.BroadCast), BroadCastTypeEnum.NoBroadCast);
            FlushUpdate(new Update(UpdateIdEnum.ModeDelete, this, BroadCastTypeEnum.BroadCast), BroadCastTypeEnum.BroadCast);
            base.OnDestroy();
        }
    }
}
