/*
 * Provides the abstract base for data-manager objects, each of which must produce a Record through
 * GetRecord, plus a context that gives a realtime processing thread its position among the other
 * threads.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Utilities;

namespace Alsaren.DataManager.Base
{
    public abstract class ObjectBase
    {
        /// <summary>Time sentinels: no transaction time given (the unset time), and no mode.</summary>
        public const double NoRecord = double.NaN;
        public const double NoMode = -1;

        protected bool _beeingFreed;

        protected ObjectBase() {
            _beeingFreed = false;
        }

        public abstract Record GetRecord();

        /// <summary>
        /// Returns false here; derived types may override it.
        /// </summary>
        protected internal virtual bool AutoDelete() {
            return false;
        }

        protected internal bool BeeingFreed() {
            return _beeingFreed;
        }
    }

    public sealed class RealtimeProcessThreadContext : ObjectBase
    {
        public int CurrentIdx { get; }
        public int TotalThreads { get; }

        /// <summary>
        /// Both values are stored as given; nothing checks that currentIdx is below totalThreads.
        /// </summary>
        public RealtimeProcessThreadContext(int totalThreads, int currentIdx) {
            TotalThreads = totalThreads;
            CurrentIdx = currentIdx;
        }

        public override Record GetRecord() {
            throw new NotImplementedException();
        }
    }
}
