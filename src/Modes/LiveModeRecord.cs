/*
 * A live-acquisition mode record that routes incoming acquisition data and parameters either to
 * its own stream id or to extra geometry input collections, and drives each start and stop of
 * scanning. PreLiveSetup, LiveSetup, Live and Stop prepare real-time processing, flush or trim
 * buffered frames and parameters, and switch the raw buffer's scanning mode. DoTransaction
 * resolves the transaction time and marks when geometry changed, and Stop clears that mark. A
 * per-start set of data ids, cleared in Live, lets CheckFirstFrameAfterStart fire its first-frame
 * callback once per id. UpdateAcqParam dispatches by callback id to transactions, parameters or
 * the matching additional input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.FrameProcess;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.API;
using Alsaren.Enums;

namespace Alsaren.DataManager.Modes
{
    public class LiveModeRecord : ModeRecord
    {
        /// <summary>
        /// Set in DoTransaction when an acquisition transaction changes a DataRecalc parameter and
        /// quick-move rules allow it; cleared again in Stop.
        /// </summary>
        private bool _hasGeomSetup;
        /// <summary>
        /// Data ids that have already reported a first frame since the last Live call;
        /// CheckFirstFrameAfterStart adds to it and Live empties it.
        /// </summary>
        readonly HashSet<int> _firstFrameAfterStart;
        public event EventHandler<AcqParamUpdateEventArgs> AcqParameterCallBack;
        /// <summary>
        /// Whether anyone subscribes here is what HasRealTimeCallback reports, and PreLiveSetup
        /// copies that into PostProcess.HasRealTimeProcessing.
        /// </summary>
        public event EventHandler<DataManageMessage> RealtimeProcessing;

        public AcqStreamId StreamId { get; }

        public DataPostProcess PostProcess { get; private set; }

        /// <summary>
        /// True for the record's own stream id. In guided biopsy with the PUCV imaging mode (read
        /// with default 0), only GuidedBiopsyB and Werewolf ids are accepted, and additional inputs
        /// are not consulted in that case; otherwise any additional input's callback id matches.
        /// </summary>
        public bool ContainsDataId(int dataId)
        {
            if((int)StreamId == dataId)
            {
                return true;
            }
            else if(StreamId == AcqStreamId.GuidedBiopsy
            && GetDirectValue<int>(RecordParams.BiopsyImagingMode, 0, true) == (int)AcqImagingMode.PUCV)
            {
                // usercase: In PUCV biopsy guided mode, the BM streamId is 10 (same with biopsy guided mode)
                // GB mode will clear B first frame context and PUCV mode will wait for GB mode create B frame accomplished,
                // so the BM of transformType should consume guided biopsy frame.
                return dataId == (int)AcqStreamId.GuidedBiopsyB
                    || dataId == (int)AcqStreamId.Werewolf;
            }
            return AdditionalInputs.Any(x => x.AcqCallbackId == dataId);
        }

        /// <summary>
        /// The angle cache is cleared on every call, even when the input count is unchanged. Each
        /// rebuilt input gets id StreamId + i + 1, so stream 10 with two inputs gives ids 11 and
        /// 12. The frame buffer keeps inputCount + 1 copies, one for the main stream plus one per
        /// input.
        /// </summary>
        public void UpdateVFusionLevel(int inputCount)
        {
            ClearAngleCache();
            int old = AdditionalInputs.Count;
            if(old != inputCount)
            {
                ResetAdditionalInputs(inputCount);
                for(int i = 0; i < AdditionalInputs.Count; i++)
                {// cannot use the range(inputCount) since the beam may missing due to Res change.
                    AdditionalInputs[i].AcqCallbackId = (int)StreamId + i + 1;
                }
                if(RawInput != null)
                {
                    FrameBuffer frameBuffer = RawInput.GetFrameBuffer();
                    if(frameBuffer != null)
                    {
                        frameBuffer.MinimumCopyCount = inputCount + 1;
                    }
                }
                // Tells the owning record that the number of inputs changed, so consumers can
                // re-read the ids.
                GetRecord().FlushUpdate(new Update(UpdateIdEnum.InputNumberChanged, this, BroadCastTypeEnum.BroadCast), BroadCastTypeEnum.NoBroadCast);
            }
        }

        public bool ScanPaused { get; set; }

        /// <summary>
        /// Read from resources in the constructor, default true; when true, geometry changes still
        /// set _hasGeomSetup even while flow ROI quick move is on.
        /// </summary>
        private bool _changeGeomOnQuickMove = true;

        public LiveModeRecord(ModeType type, AcqStreamId streamId)
            : base(type, false)
        {
            StreamId = streamId;
            _hasGeomSetup = false;
            _firstFrameAfterStart = new HashSet<int>();
            ScanPaused = false;
            UseUpdateCache(true);

            PostProcess = new DataPostProcess(this);

            RawInput = new LiveProcessingCache(this);

            // Overrides the field initializer with the configured value, falling back to true when
            // the setting is absent.
            _changeGeomOnQuickMove = Alsaren.Infrastructure.ResourceManager.GetValue<bool>("TrackBallAndKeyboard", "ChangeGeomOnQuickMove", true);
        }

        private LiveRecord GetLiveRecord()
        {
            return GetRecord() as LiveRecord;
        }

        /// <summary>
        /// Main stream id first, then each additional input's callback id in list order; stream 10
        /// with inputs 11 and 12 gives [10, 11, 12].
        /// </summary>
        public int[] GetVFusionCompoundPresIDs()
        {
            int[] ids = new int[AdditionalInputs.Count + 1];
            ids[0] = (int)StreamId;
            for(int i = 0; i < AdditionalInputs.Count; ++i)
            {
                ids[i + 1] = AdditionalInputs[i].AcqCallbackId;
            }
            return ids;
        }

        /// <summary>
        /// Post-processing is disposed before the base teardown, and the live queue's
        /// post-processing cache is invalidated afterwards.
        /// </summary>
        protected override void OnDestroy()
        {
            PostProcess.Dispose();
            base.OnDestroy();
            TransferManager.Instance.LiveQueueProcesss.InvalidPostProcessingCache(false);
        }

        /// <summary>
        /// Marks post-processing as not ready and empties the first-frame set so every data id can
        /// report its first frame again in this run.
        /// </summary>
        internal void Live()
        {
            using(new Alsaren.Infrastructure.Performance("ModeRecord {0} live", this))
            {
                PostProcessingReady = false;

                _firstFrameAfterStart.Clear();
                if(!_hasGeomSetup && !IsTrace())
                {
                    if(Dimensions() >= 2 && LiveRecord.IsInTwoDFreeze(GetLiveRecord().LiveState))
                    {
                        // DWR mode may use this code path, It shouldn't change geometry.
                    }
                    else if(Dimensions() <= 1 && LiveRecord.IsInTmFreeze(GetLiveRecord().LiveState))
                    {
                        // TM mode may use this code path, It shouldn't change geometry.
                    }
                }
                // The Live update is broadcast before scanning mode is switched on in the raw
                // buffer.
                FlushUpdate(UpdateIdEnum.Live, BroadCastTypeEnum.BroadCast);
                RawInput.Buffer.ScanningMode = true;
            }
        }

        /// <summary>
        /// Trims data newer than the last valid frame before broadcasting EndOfLive, so listeners
        /// see the trimmed state.
        /// </summary>
        internal void Stop()
        {
            using(new Alsaren.Infrastructure.Performance("LiveModeRecord {0} stop", this))
            {
                EnsureValidFrames();
                FlushUpdate(UpdateIdEnum.EndOfLive, BroadCastTypeEnum.BroadCast);
                RawInput.Buffer.ScanningMode = false;
                _hasGeomSetup = false;
            }
        }

        /// <summary>
        /// True when the presence of RealtimeProcessing subscribers disagrees with whether a
        /// real-time processor exists, for example a subscriber with no RealTimeProcess.
        /// </summary>
        internal bool ClientSetupRequired()
        {
            return HasRealTimeCallback() != (PostProcess.RealTimeProcess != null);
        }

        internal bool HasRealTimeCallback()
        {
            return RealtimeProcessing != null;
        }

        internal void DoRealTimeFrameProcessing(DataManageMessage message)
        {
            RealtimeProcessing?.Invoke(this, message);
        }

        /// <summary>
        /// Returns true when the caller asked for a flush or the cache's pre-live setup asks for
        /// one.
        /// </summary>
        internal bool PreLiveSetup(bool flush)
        {
            using(new Alsaren.Infrastructure.Performance("ModeRecord {0} pre live", this))
            {
                PostProcess.HasRealTimeProcessing = HasRealTimeCallback();
                // The cache call sits on the left of the OR, so it runs even when flush is already
                // true.
                flush = ((LiveProcessingCache)RawInput).PreLiveSetup(flush) || flush;
                if(PostProcess.RealTimeProcess != null)
                {
                    PostProcess.RealTimeProcess.EnableFrameProcessing();
                }
            }
            return flush;
        }

        /// <summary>
        /// When the buffer still has a frame at LastTime nothing is trimmed. Otherwise the last
        /// frame's time becomes the cut-off; if there is no frame it stays FirstTime and the method
        /// returns.
        /// </summary>
        private void EnsureValidFrames()
        {
            TimeStamp lastValidTime = TimeStamp.FirstTime;
            bool valid = false;
            FrameBuffer frameBuffer = RawInput.GetFrameBuffer();
            if(frameBuffer != null)
            {
                if(frameBuffer.GetFrame(TimeStamp.LastTime) != null) valid = true;
                else
                {
                    Frame f = frameBuffer.LastFrame();
                    if(f != null && lastValidTime < f.GetTime()) lastValidTime = f.GetTime();
                }
            }

            if(valid || lastValidTime == TimeStamp.FirstTime) return;

            // Exclusive cut-off: data stamped exactly at the last valid frame's time is kept.
            bool inclusive = false;
            RawInput.RemoveGeomParamsAfter(lastValidTime, inclusive);
            ProcessingOutput.RemoveGeomParamsAfter(lastValidTime, inclusive);

            foreach(BuiltInParameter param in BuiltInParams)
            {
                // Only non-simple parameters whose update mask includes DataRecalc are trimmed,
                // and a shrink in size is logged.
                if(!param.IsSimple)
                {
                    if(GetUpdate(param.Meta.Name).Masks.Contains(UpdateIdEnum.DataRecalc))
                    {
                        int cnt = param.Size();
                        param.FlushAfter(lastValidTime, inclusive);
                        if(cnt > param.Size())
                        {
                            Alsaren.Infrastructure.Logger.WriteLineDebug("{0}.Invalid:{1}", param.Meta.Name, param.Size());
                        }
                    }
                }
            }

            // Drops DataRecalc update entries after the cut-off so they no longer describe frames
            // that were removed.
            RemoveUpdateEntriesAfter(UpdateIdEnum.DataRecalc, lastValidTime);
        }

        /// <summary>
        /// With flush, DataFlush is broadcast and then frames and parameters of the raw input,
        /// processing output and this record are cleared, together with the update cache. Without
        /// flush, SetValidTo only limits which buffered data stays valid.
        /// </summary>
        internal void LiveSetup(bool flush)
        {
            if(flush) FlushUpdate(UpdateIdEnum.DataFlush, BroadCastTypeEnum.BroadCast);
            if(flush)
            {
                RawInput.FlushFrames(BroadCastTypeEnum.NoBroadCast, FlushType.FlushAll);
                RawInput.FlushParameters();
                // After the flush, a 3D raw input has its mode type set back to Tissue2D.
                if(RawInput.ModeType.Dimensions() == 3)
                {
                    RawInput.SetParameter<ModeType>(RecordParams.ModeType, ModeTypeExtension.CreateInstance(ModeType.Tissue2D, string.Empty));
                }
                ProcessingOutput.FlushFrames(BroadCastTypeEnum.NoBroadCast, FlushType.FlushAll);
                ProcessingOutput.FlushParameters();
                FlushParameters();
                ClearUpdateCache();
            }
            else
            {
                SetValidTo();
            }
        }

        /// <summary>
        /// Chooses the raw sample type from the mode type, always passing 1e21 as the second
        /// argument; mode types not listed set no sample type.
        /// </summary>
        internal void Init(ModeType type)
        {
            if(type == ModeType.Tissue2D || type == ModeType.Tissue3D || type == ModeType.TissueM)
            {
                RawInput.SetSampleType(SampleTypeEnum.AmplitudeU8, 1e21);
                // Only the tissue modes also push the sample type into the post-process frame
                // spec.
                PostProcess.UpdateFrameSpec(RecordParams.SampleType, SampleTypeEnum.AmplitudeU8);
            }
            else if(type == ModeType.Flow2D || type == ModeType.Flow3D || type == ModeType.FlowM || type == ModeType.FlowMAM)
                RawInput.SetSampleType(SampleTypeEnum.ColorFlowU8, 1e21);
            else if(type == ModeType.Doppler)
                RawInput.SetSampleType(SampleTypeEnum.ComplexI16Doppler, 1e21);
            else if(type == ModeType.DopplerAudio)
            {
                RawInput.SetSampleType(SampleTypeEnum.ForLoopDoppler, 1e21);
            }
            else if(type == ModeType.Trace)
            {
                // Trace uses a 64 grid for both the output size and the raw grid, and one trace
                // channel from FirstTime.
                int volumeSize = 64;
                RawInput.SetSampleType(SampleTypeEnum.TimeU8, 1e21);
                PostProcess.UpdateFrameSpec(RecordParams.OutputSize, new IVector3D(volumeSize));
                RawInput.SetGridSize(new IVector3D(volumeSize), TimeStamp.Zero);
                SetDirectValue(RecordParams.TraceChannels, TimeStamp.FirstTime, 1, ValueInsertRuleEnum.RemoveEqual);
            }

            // FlowM and Flow2D also get biopsy imaging mode 4, after the sample type is chosen.
            if(type == ModeType.FlowM || type == ModeType.Flow2D)
                SetDirectValue(RecordParams.BiopsyImagingMode, 4);
        }

        /// <summary>
        /// Returns early when the raw buffer is empty. Otherwise it looks for a DataRecalc update
        /// after the last buffered time; if one exists, buffered data between the previous
        /// DataRecalc entry (or FirstTime) and that update is marked through SetValidTo.
        /// </summary>
        private void SetValidTo()
        {
            TimeStamp lastProcessedVolumeTime = TimeStamp.FirstTime;
            TimeStamp dataRecalcTimeMin = TimeStamp.FirstTime;
            TimeStamp dataRecalcTimeMax = TimeStamp.FirstTime;
            bool invalidate = false;
            if(RawInput.Buffer.HasData())
            {
                lastProcessedVolumeTime = RawInput.Buffer.GetLastTime();
            }else
            {
               return;
            }

            UpdateCache updates = GetUpdateCache();
            lock(updates.SyncRoot)
            {
                // last time stamp in cache could be InvalidTimeStamp, which fails us to search from cache end to cache head.
                if(updates.Count > 0)
                {
                    // The index equals updates.Count when no matching entry is found, which the
                    // next check relies on.
                    int dataRecalc = DataModelBase.FindUpdateEntryAfter(updates, lastProcessedVolumeTime, UpdateIdEnum.DataRecalc);
                    if(dataRecalc < updates.Count)
                    {
                        DataModelBase.UpdateEntry entry = updates[dataRecalc];
                        // An entry at or before the last buffered time means no newer
                        // recalculation, so there is nothing to invalidate.
                        if(entry.First <= lastProcessedVolumeTime) return;
                        if(entry.Second.Contains(UpdateIdEnum.DataRecalc))
                        {
                            dataRecalcTimeMax = entry.First;
                            dataRecalcTimeMin = TimeStamp.FirstTime;
                            // Walks back to the nearest earlier DataRecalc entry for the lower
                            // bound; index 0 is never examined, so the bound stays FirstTime when
                            // no earlier entry is found above it.
                            while(dataRecalc != 0)
                            {
                                dataRecalc--;
                                entry = updates[dataRecalc];
                                if(entry.Second.Contains(UpdateIdEnum.DataRecalc))
                                {
                                    dataRecalcTimeMin = entry.First;
                                    break;
                                }
                            }
                            invalidate = true;
                        }
                    }
                }
            }
            // The buffers are updated after the update-cache lock has been released.
            if(invalidate)
            {
                RawInput.Buffer.SetValidTo(dataRecalcTimeMin, dataRecalcTimeMax, dataRecalcTimeMax);
                ProcessingOutput.Buffer.SetValidTo(dataRecalcTimeMin, dataRecalcTimeMax, dataRecalcTimeMax);
            }
        }

        /// <summary>
        /// The current time comes only from the raw input, and only when requested. First and last
        /// come from the base using only the FirstLast flag bits and always a Union interval,
        /// whatever iType is.
        /// </summary>
        protected internal override void GetTime(ref TimeStamp first, ref TimeStamp last, ref TimeStamp current,
                                       GetTimeFlag flag,
                                       TimeIntervalType iType = TimeIntervalType.Union)
        {
            if((flag & GetTimeFlag.Current) != GetTimeFlag.No)
            {
                RawInput.GetTime(ref TimeStamp.Dummy, ref TimeStamp.Dummy, ref current, GetTimeFlag.Current, TimeIntervalType.Union);
            }
            // Since we don't have recorded data, first/last current are all from Timebasal
            base.GetTime(ref first, ref last, ref TimeStamp.Dummy, flag & GetTimeFlag.FirstLast,
                         TimeIntervalType.Union);
        }

        /// <summary>
        /// Returns false when the id was already seen since Live. On the first frame of 2D and
        /// higher modes, a live record still in FrameSetupReady is moved to FirstFrameReady and
        /// FirstFrameReady fires. Lower dimensions fire MLine for trace and M otherwise.
        /// </summary>
        internal bool CheckFirstFrameAfterStart(int dataId)
        {
            if(_firstFrameAfterStart.Contains(dataId))
            {
                return false;
            }
            _firstFrameAfterStart.Add(dataId);

            Records.Record record = GetRecord();
            if(Dimensions() >= 2)
            {
                LiveRecord live = record as LiveRecord;
                if(live != null)
                {
                    if(live.ProcessState == FrameProcessState.FrameSetupReady) // prevent the delay of frame setup.
                    {
                        live.ProcessState = FrameProcessState.FirstFrameReady;
                    }
                }
                record.DoTriggerCallback(UpdateIdEnum.FirstFrameReady, this);
            }else
            {
                if(IsTrace())
                {
                    record.DoTriggerCallback(UpdateIdEnum.MLine, this);
                }else
                {
                    record.DoTriggerCallback(UpdateIdEnum.M, this);
                }
            }
            return true;
        }
        /// <summary>
        /// Reset to false at the start of each Live call.
        /// </summary>
        public bool PostProcessingReady { get; set; }
        internal TimeStamp LastTransactionTime { get; private set; }

        /// <summary>
        /// A time marked as last is replaced by CurrentTime while the live queue is Live, and by
        /// the render record's transaction time otherwise; the result is stored in
        /// LastTransactionTime and passed to the base.
        /// </summary>
        protected override bool DoTransaction(Transaction transaction, TimeStamp time)
        {
            // for visual state. Takes a risk that visual state might flicker in some corner case.
            bool inLive = GetLiveRecord().GetLiveQueueProcess() != null
                        && GetLiveRecord().GetLiveQueueProcess().State == LiveQueueProcessState.Live;
            if(time.IsLast())
            {
                if(inLive)
                    time = CurrentTime;
                else
                    time = RenderRecord.TransactionTime;
            }

            LastTransactionTime = time;
            var probeManager = Alsaren.Infrastructure.ServiceManager.Instance.GetService<Models.Base.IProbeManager>();
            // Read once per transaction and applied to every entry.
            var flowRoiQuickMove = probeManager.ScanImage.LiveVisual.FlowRoiQuickMove;

            foreach(Transaction.Entry e in transaction.Entries)
            {
                // This check sits outside the try, so it is not wrapped in
                // InvalidOperationException.
                if(e == null) throw new ArgumentException("Null transaction entry");

                try
                {
                    RecordParams name = e.Name;
                    object value = e.Value;

                    // For acquisition transactions that change a DataRecalc parameter, the
                    // geometry flag is set unless quick move is on and the setting disables
                    // geometry changes. In that case the DataRecalc bit is cleared from that
                    // parameter's update mask.
                    if(transaction.IsAcqTransaction() && GetUpdate(name).Masks.Contains(UpdateIdEnum.DataRecalc))
                    {
                        // when Flow ROI Quick Move is on, geometry change will not trigger reset.
                        if(!flowRoiQuickMove || _changeGeomOnQuickMove)
                        {
                            _hasGeomSetup = true; // if geometry is not change, we need to manually do frame setup.
                        }
                        else
                        {
                            // Roi move doesn't need to be reseted.
                            var update = GetUpdate(name);
                            var masks = update.Masks;
                            masks[UpdateIdEnum.DataRecalc] = false;//ignore the geometry update, mostly changing roi position.
                            update.Reset(masks);
                        }
                    }
                    // A volume-tracking value pauses or resumes the scan flag directly.
                    if(name == RecordParams.VolumeTrackingIsTracking)
                    {
                        ScanPaused = (bool)value;
                    }
                }
                catch(Exception ex)
                {
                    // Any failure on an entry is rethrown with that entry in the message, and the
                    // original exception is kept as inner.
                    throw new InvalidOperationException(
                        string.Format("DoTransaction on Entry({0}) failed. ", e), ex);
                }
            }

            return base.DoTransaction(transaction, time);
        }

        /// <summary>
        /// Disposes only when attached to a record and not in the middle of a callback; otherwise
        /// the call does nothing.
        /// </summary>
        public override void Release()
        {//destroy the instance when no longer used 
            Records.Record record = GetRecord();
            if(record != null)
            {
                if(!GivingCallback())
                {
                    Dispose();
                }
            }
        }

        internal void OnAcqParameterCallBack(ParamCategoryEnum category, RecordParams name, object value, TimeStamp time, int acqCallbackId)
        {
            AcqParameterCallBack?.Invoke(this, new AcqParamUpdateEventArgs(category, name, value, time, acqCallbackId));
        }

        /// <summary>
        /// The post-process frame spec update decides the result returned to the base transaction
        /// handling.
        /// </summary>
        protected override bool SetParameterInAcqTransaction(Infrastructure.RecordParams name, object value)
        {
            return PostProcess.UpdateFrameSpec(name, value);
        }

        /// <summary>
        /// Main stream id first, then the inputs. A DisplayOrder above zero within range inserts
        /// the main id again at that index: [10, 11, 12] with order 2 becomes [10, 11, 10, 12].
        /// </summary>
        public override Alsaren.Infrastructure.Collections.IReadableList<int> GetTotalInputIds()
        {
            var ids = new Alsaren.Infrastructure.Collections.NotificationList<int> { (int)StreamId };
            foreach(var additionInput in AdditionalInputs)
            {
                ids.Add(additionInput.AcqCallbackId);
            }
            int order = this.GetParameter<int>(RecordParams.DisplayOrder);
            if(order > 0 && ids.Count >= order)
            {
                ids.Insert(order, ids[0]);
            }
            return ids;
        }

        /// <summary>
        /// The main stream applies an acquisition transaction as a whole, with the result taken
        /// from Succeeded, and other names via SetParameter. Other ids update the matching input
        /// entry by entry, and the result stays true; an unknown id is only logged and also returns
        /// true.
        /// </summary>
        public bool UpdateAcqParam(int acqCallbackId, ParamCategoryEnum category, RecordParams name, object value, TimeStamp time)
        {
            bool result = true;
            if(acqCallbackId == (int)StreamId)
            {
                if(name == RecordParams.AcqTransaction)
                {
                    var setResult = SetTransaction((Transaction)value, time);
                    result = Succeeded(setResult);
                }
                else
                {
                    result = SetParameter(category, name, value, time);
                }
            }
            else
            {
                GeometryParamCollection collection = AdditionalInputs.FirstOrDefault(x => x.AcqCallbackId == acqCallbackId);
                if(collection != null)
                {
                    if(name == RecordParams.AcqTransaction)
                    {
                        foreach(var e in ((Transaction)value).Entries)
                        {
                            collection.Update(e.Name, e.Value, time);
                        }
                    }
                    else
                    {
                        collection.Update(name, value, time);
                    }
                }
                else
                {
                    Alsaren.Infrastructure.Logger.WriteLineError("Can't find acq callback id:{0}, current mode record id:{1}.", acqCallbackId, StreamId);
                }
            }
            return result;
        }
    }
}
