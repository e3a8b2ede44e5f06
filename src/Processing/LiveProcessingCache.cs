/*
 * Processing cache for a live mode record, backed by a FrameBuffer. PreLiveSetup decides whether
 * the mode's DataPostProcess is attached. It is dropped when the cache has two or more dimensions,
 * a flush is requested and the owning live record is in 2D freeze. With a post-process attached,
 * buffer size, buffer time and the first, last and current times come from it and its live queue;
 * otherwise the base cache answers. Changing RingBufferSize makes the post-process recompute its
 * frame increment.
 */
using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Infrastructure;

namespace Alsaren.DataManager.Processing
{
    public class LiveProcessingCache : ProcessingCache
    {
        /// <summary>
        /// Null until PreLiveSetup attaches it, and again while in 2D freeze. Every override checks
        /// it before use.
        /// </summary>
        DataPostProcess _dataProcess;

        public LiveProcessingCache(LiveModeRecord owner) : base(owner)
        {
            Buffer = new FrameBuffer(this, true);
            Logger.WriteLineInfo("LiveProcessingCache created");
        }

        internal bool PreLiveSetup(bool flush)
        {
            using (new Performance("ProcessRecord {0} pre PreLive", this))
            {
                // Example: a 2D cache with flush true during 2D freeze detaches the post-process,
                // so times fall back to the base. The flush argument is returned unchanged on both
                // paths.
                if (Dimensions() >= 2 && flush && LiveRecord.IsInTwoDFreeze(((LiveRecord)GetRecord()).LiveState))
                {
                    _dataProcess = null;
                    return flush;
                }

                _dataProcess = ((LiveModeRecord)ModeRecord).PostProcess;
                return flush;
            }
        }
        
        internal override bool OnGetParameter(RecordParams name, object input, out object value, TimeStamp time)
        {
            value = null;
            // Buffer size and time are answered here even without a live queue. In that case value
            // stays null but the method returns true, so the base is never consulted for them.
            if (name == RecordParams.LiveBuffersSize || name == RecordParams.LiveBuffersTime)
            {
                if (_dataProcess == null || _dataProcess.LiveQueueProcess == null)
                {
                    
                }
                else if (name == RecordParams.LiveBuffersSize)
                {
                    value = _dataProcess.LiveQueueProcess.MaxNumberOfFrames(ModeRecord);
                }
                else
                {
                    value = _dataProcess.LiveQueueProcess.MaxTime();
                }
            }
            else if (name == RecordParams.ScanPaused)
            {
                var mode = (LiveModeRecord) ModeRecord;
                // While scanning is paused, the parameter is reported as not handled with a null
                // value; otherwise the base answers.
                if (mode.ScanPaused) return false;
                return base.OnGetParameter(name, input, out value, time);
            }
            else
            {
                return base.OnGetParameter(name, input, out value, time);
            }
            return true;
        }

        /// <summary>
        /// Same dispatch as the overload above, for callers that pass no input object.
        /// </summary>
        internal override bool OnGetParameter(RecordParams name, out object value, TimeStamp time)
        {
            value = null;
            if (name == RecordParams.LiveBuffersSize || name == RecordParams.LiveBuffersTime)
            {
                if (_dataProcess == null || _dataProcess.LiveQueueProcess == null)
                {
                    
                }
                else if (name == RecordParams.LiveBuffersSize)
                {
                    value = _dataProcess.LiveQueueProcess.MaxNumberOfFrames(ModeRecord);
                }
                else
                {
                    value = _dataProcess.LiveQueueProcess.MaxTime();
                }
            }
            else if (name == RecordParams.ScanPaused)
            {
                var mode = (LiveModeRecord) ModeRecord;
                if (mode.ScanPaused) return false;
                return base.OnGetParameter(name, out value, time);
            }
            else
            {
                return base.OnGetParameter(name, out value, time);
            }
            return true;
        }
        
        protected internal override ParameterAccessStatus OnSetParameter(RecordParams name, object value, TimeStamp time)
        {
            // The base applies the value before the frame increment is recomputed, and the base
            // status is returned as is.
            var status = base.OnSetParameter(name, value, time);
            if (name == RecordParams.RingBufferSize && _dataProcess != null)
            {
                _dataProcess.CalculateFrameIncrement();
            }
            return status;
        }
        
        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current, GetTimeFlag flag, TimeIntervalType iType = TimeIntervalType.Union)
        {
            var getFirst = (flag & GetTimeFlag.First) != 0;
            var getLast = (flag & GetTimeFlag.Last) != 0;
            var getCurrent = (flag & GetTimeFlag.Current) != 0;
            // With a post-process attached, first and last come from its data times and the base
            // is skipped entirely. Current is then set only when a live queue exists.
            if (_dataProcess != null)
            {
                if(getFirst)
                {
                    first = _dataProcess.FirstDataTime;
                }
                if(getLast)
                {
                    last = _dataProcess.LastDataTime;
                }             
            }
            else
            {
                base.GetTime(ref first, ref last, ref current, flag, iType);
            }
            
            if (getCurrent && _dataProcess != null && _dataProcess.LiveQueueProcess != null)
            {
                // Current is taken from the live queue only when one is available.
                current = _dataProcess.LiveQueueProcess.CurrentTime();
            }
        }
    }
}
