/*
 * Defines the abstract pixel-data source that a ProcessingCache owns. Subclasses supply the
 * vectors, the time range and cloning. The base links itself to its owner, answers buffer
 * parameter reads and owns a DiscontinueController. Records and mode records are read through the
 * owner, so a buffer without an owner yields null for both. GetFirstTime, GetLastTime and Time all
 * go through the abstract GetTime with different flags. Discontinuity queries are passed to the
 * controller, parameter writes are refused, and Dispose runs OnDestroy once to release the
 * controller.
 */
namespace Alsaren.DataManager.ImageBuffer
{
    using System;
    using Base;
    using Infrastructure;
    using Alsaren.Infrastructure;
    using Data;
    using Lists;
    using Modes;
    using Processing;
    using Records;
    using Render;

    /// <summary>
    /// Terminal source of pixel data.
    /// </summary>
    public abstract class Buffer : ObjectBase, IDisposable
    {
        /// <summary>
        /// Pairs a raw vector address with its time stamp and vector size; VectorContainer holds
        /// lists of these.
        /// </summary>
        public class VectorPointer
        {
            internal IntPtr address;
            internal TimeStamp time;
            internal int VectorSize;

            internal VectorPointer(IntPtr p, TimeStamp t, int vectorSize)
            {
                // Zero or negative sizes are rejected; the address and the time are not checked.
                if (vectorSize <= 0)
                {
                    throw new ArgumentException(string.Format("VectorSize must >=0, current size: {0}.", vectorSize));
                }
                address = p;
                time = t;
                VectorSize = vectorSize;
            }

            /// <summary>
            /// Repoints to a new address and marks the time as TimeStamp.ErrorTime; the vector size
            /// stays the same.
            /// </summary>
            internal void set(IntPtr p)
            {
                set(p, TimeStamp.ErrorTime);
            }

            internal void set(IntPtr p, TimeStamp t)
            {
                address = p;
                time = t;
            }
        }

        /// <summary>
        /// The processing cache this buffer belongs to. Null is allowed, and then GetRecord and
        /// GetModeRecord return null.
        /// </summary>
        private ProcessingCache _owner;
        public bool ScanningMode { get; protected internal set; }
        internal ProcessingCache Owner { get { return _owner; } }

        /// <summary>
        /// Compression applied to the data; it stays None unless code in the assembly sets it.
        /// </summary>
        internal CompressionEnum CompressedBy = CompressionEnum.None;

        private bool _beingDisposed = false;

        private DiscontinueController _discontinue;
        internal DiscontinueController Discontinue
        {
            get { return _discontinue; }
        }

        public abstract int VectorIncrement(TimeStamp t);

        #region data accessors

        public abstract bool HasData();

        public abstract bool GetVectors(TimeInterval interval, VectorContainer vectors, IntervalHandlingEnum intervalHandling, GeomChangeEnum geomChange);

        public abstract int GetTotalVectors();

        public abstract IntPtr GetVector(TimeStamp t);

        public abstract Buffer CopyInterval(TimeInterval timeInterval1, ProcessingCache dataCache, bool shallow);

        #endregion

        /// <param name="checkOwner"> check owner is to ensure the data processing cache may have one pair of <em>one</em> buffer synchronously. </param>
        protected Buffer(ProcessingCache owner, bool checkOwner = true)
        {
            // With checkOwner true and a non-null owner, the buffer installs itself as
            // owner.Buffer. Any buffer already there is replaced, and the only other effect is a
            // logged error. With checkOwner false the owner keeps its current Buffer.
            _owner = owner;
            if (checkOwner && _owner != null)
            {
                if (_owner.Buffer != null)
                {
                    Logger.WriteLineError("TODO Owner buffer is not null");
                }
                _owner.Buffer = this;
            }
            // Created after ownership is settled and disposed by OnDestroy.
            _discontinue = new DiscontinueController(this);
        }

        public abstract void GetTime(ref TimeStamp first, ref TimeStamp last, GetTimeFlag flag, bool addFrameIncr = true);

        internal abstract Buffer CloneMe(ProcessingCache dataCache);

        internal TimeStamp GetFirstTime()
        {
            // The two-element array only provides ref targets for GetTime; the First flag fills
            // slot 0, which is returned.
            var time = new TimeStamp[2];
            GetTime(ref time[0], ref time[1], GetTimeFlag.First);
            return time[0];
        }

        internal TimeStamp GetLastTime(bool addFrameIncr = true)
        {
            var time = new TimeStamp[2];
            // Same pattern with the Last flag, reading slot 1; addFrameIncr is passed to GetTime
            // unchanged.
            GetTime(ref time[0], ref time[1], GetTimeFlag.Last, addFrameIncr);
            return time[1];
        }

        protected internal TimeInterval Time()
        {
            var time = new TimeStamp[2];
            // FirstLast asks GetTime for both ends in one call, and they become the interval's
            // start and end.
            GetTime(ref time[0], ref time[1], GetTimeFlag.FirstLast);
            return new TimeInterval(time[0], time[1]);
        }

        /// <remarks>if the buffer is to be used only for an interval, this function tells how far we could stretch the interval acquisition.</remarks>
        internal virtual void SetValidTo(TimeStamp startTime, TimeStamp endTime, TimeStamp validToTime) { }

        protected Buffer CommonCopyInterval(TimeInterval interval, ProcessingCache dataCache, bool shallow)
        {
            // The result comes from CloneMe(dataCache) alone; interval and shallow do not affect
            // it.
            return CloneMe(dataCache);
        }

        #region ObjectBase implementation
        public override Record GetRecord()
        {
            Record record = null;
            if (_owner != null)
                record = _owner.GetRecord();
            return record;
        }

        protected ModeRecord GetModeRecord()
        {
            return _owner == null ? null : _owner.ModeRecord;
        }

        internal virtual bool SpecificGet(RecordParams name, ref object value, TimeStamp time)
        {
            // Names that VerifyType resolves to a buffer parameter not listed below still return
            // true, with value left as it was.
            RecordParams paramType = ParamTypes.VerifyType(ParamTypes.Buffer, name);
            switch (paramType)
            {
                case RecordParams.ScanningMode:
                    value = ScanningMode;
                    break;
                case RecordParams.VectorIncrement:
                    // The value is boxed as uint, so readers must unbox it as uint, not int.
                    value = (uint)VectorIncrement(time);
                    break;
                case RecordParams.DiscontinuityNext:
                case RecordParams.DiscontinuityPrevious:
                    // Both discontinuity directions are answered by the DiscontinueController,
                    // which receives the original name and the time.
                    _discontinue.Do(name, out value, time);
                    break;
                case RecordParams.NotFound:
                    return false;
            }
            return true;
        }

        internal virtual bool SpecificGet(RecordParams name, object input, out object value, TimeStamp time)
        {
            RecordParams paramType = ParamTypes.VerifyType(ParamTypes.Buffer, name);
            value = null;
            switch (paramType)
            {
                case RecordParams.DiscontinuityList:
                    // input is cast to TimeInterval, so an input of any other type throws.
                    _discontinue.Do(name, out value, time, (TimeInterval)input);
                    break;
                case RecordParams.NotFound:
                    return false;
            }
            return true;
        }

        protected internal virtual ParameterAccessStatus SpecificSet(RecordParams name, object value, TimeStamp time)
        {
            // Every buffer parameter is read-only at this level: a value of the wrong type gives
            // WrongType, an unknown name gives NotFound, and anything else gives ReadOnly.
            RecordParams paramType = ParamTypes.VerifyType(ParamTypes.Buffer, name, value);
            switch (paramType)
            {
                case RecordParams.BadType:
                    return ParameterAccessStatus.WrongType;

                case RecordParams.NotFound:
                    return ParameterAccessStatus.NotFound;

                default:
                    return ParameterAccessStatus.ReadOnly;
            }
        }
        #endregion

        public void Dispose()
        {
            // The flag is set only after OnDestroy returns, so if OnDestroy throws, a later
            // Dispose call runs it again.
            if (!_beingDisposed)
            {
                OnDestroy();
                _beingDisposed = true;
            }
        }

        protected virtual void OnDestroy()
        {
            // An override that skips this base call leaves the controller undisposed.
            _discontinue.Dispose();
        }
    }
}
