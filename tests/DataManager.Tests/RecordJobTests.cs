/*
 * Tests the record data model: records and their mode records, parameters kept by category and by
 * time, transactions and callbacks on live records, and copies of records and their frames. The
 * constructor starts the shared host. xUnit makes a new instance for each test, so the host is
 * started before every one. Live records come from LiveRecord.Create, from the factory with
 * ModeType.Record and true, or from a LiveJob run that feeds frames and then freezes. The
 * acquisition adapter's OnSetParam and LiveJob.Transact play the acquisition side of a
 * transaction.
 */
using System;
using System.Collections.Generic;
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using HostExample;
using Xunit;
using Record = Alsaren.DataManager.Records.Record;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class RecordJobTests
    {
        public RecordJobTests()
        {
            Host.Start();
        }

        /// <summary>
        /// Every mode made here uses the TopTissue stream. The static mode types are passed as
        /// ModeTypeBase and cast back to ModeType for CreateModeRecord.
        /// </summary>
        private static ModeRecord NewMode(Record record, ModeTypeBase type)
        {
            return record.CreateModeRecord(AcqStreamId.TopTissue, (ModeType)type);
        }

        /// <summary>
        /// Looks the name up in the Options category at the last time. The value itself is
        /// discarded; only whether it was found is returned.
        /// </summary>
        private static bool Has(DataModelBase model, RecordParams name)
        {
            return model.TryGetParameter(name, out object _, TimeStamp.LastTime, ParamCategoryEnum.Options);
        }

        [Fact]
        public void ExampleRunsTheThreeDataModelJobs()
        {
            var lines = RecordJob.Run();
            // The first four lines are checked with Contains, so only the result part is pinned.
            // The time query line must match as a whole.
            Assert.Equal(5, lines.Count);
            Assert.Contains("2 modes, render records 2+1, found B, Doppler found True, after disabling False", lines[0]);
            Assert.Contains("sound speed 1480, depth at 1.5 42, at 2.5 57, changed at [1,2], unset name found False, wrong type accepted False", lines[1]);
            Assert.Contains("removed found False; copy has depth False, temporary False, array True", lines[2]);
            Assert.Contains("live True, sound speed 1500, callbacks [ParamChanged], cached [Initialize,ParamChanged], has ParamChanged True", lines[3]);
            Assert.Equal("time query: interval B [0, 0.125]", lines[4]);
        }

        [Fact]
        public void ChangeTimesOfACategorisedParameterAnswer()
        {
            var record = new Record();
            var cat = ParamCategoryEnum.Analytics;
            // DisplayDepth changes at 1.0 and at 3.0 in the Analytics category.
            record.SetParameter(cat, RecordParams.DisplayDepth, 4, new TimeStamp(1.0));
            record.SetParameter(cat, RecordParams.DisplayDepth, 6, new TimeStamp(3.0));
            // ParamChangeTimes takes the queried name as an int argument and lists both change
            // times, 1.0 and 3.0. ParamChangeTimesLast gives only the newest, 3.0.
            Assert.True(record.TryGetParameter(RecordParams.ParamChangeTimes, (int)RecordParams.DisplayDepth, out double[] times, TimeStamp.LastTime, cat));
            Assert.Equal(new[] { 1.0, 3.0 }, times);
            Assert.True(record.TryGetParameter(RecordParams.ParamChangeTimesLast, (int)RecordParams.DisplayDepth, out TimeStamp last, TimeStamp.LastTime, cat));
            Assert.Equal(3.0, last.Time);
            record.Dispose();
        }

        [Fact]
        public void ArrayValuesArePersistentAndPointersAreNot()
        {
            var record = new Record();
            // An object array value survives CopyParameters, while the IntPtr value is left out of
            // the copy.
            record.SetParameter(ParamCategoryEnum.Options, RecordParams.EndDepth, new object[] { 1, "cm" });
            record.SetParameter(ParamCategoryEnum.Options, RecordParams.Depth, new IntPtr(16));
            var copy = new Record();
            copy.CopyParameters(record, TimeInterval.WholeTimeAxis);
            Assert.True(Has(copy, RecordParams.EndDepth));
            Assert.False(Has(copy, RecordParams.Depth));
            // VType puts a generic List in the NotSupportedObject class.
            Assert.Equal(VarParamType.NotSupportedObject, VarParam.VType(new List<int>()));
            record.Dispose();
            copy.Dispose();
        }

        [Fact]
        public void FindModeRecordSkipsLockedAndDisabledModes()
        {
            var record = new Record();
            var first = NewMode(record, ModeType.Doppler);
            var second = NewMode(record, ModeType.Doppler);
            var third = NewMode(record, ModeType.Doppler);
            // Of three Doppler modes, the first is locked and the second disabled. Index 0
            // therefore finds the third, and index 1 finds nothing because only one mode
            // qualifies. There is no Tissue2D mode at all.
            first.SetParameter(RecordParams.ActivateLock, true);
            second.SetParameter(RecordParams.ModeEnable, false);
            third.SetParameter(RecordParams.ModeEnable, true);
            Assert.Same(third, record.FindModeRecord(ModeType.Doppler, 0));
            Assert.Null(record.FindModeRecord(ModeType.Doppler, 1));
            Assert.Null(record.FindModeRecord(ModeType.Tissue2D, 0));
            record.Dispose();
        }

        [Fact]
        public void ComputedNamesAreAnsweredAndReadOnly()
        {
            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            var mode = NewMode(live, ModeType.Tissue2D);
            // IsLiveRecord and Mode are answered from the objects themselves: the live record
            // reports true and the Tissue2D mode reports "B". Writing either of them, or LastTime,
            // returns false.
            Assert.True(live.GetParameter(RecordParams.IsLiveRecord, false));
            Assert.False(live.SetParameter(RecordParams.LastTime, 5.0));
            Assert.Equal("B", mode.GetParameter(RecordParams.Mode, "?"));
            Assert.False(mode.SetParameter(RecordParams.Mode, "X"));
            DataModelBase.Release(ref live);
        }

        [Fact]
        public void NamesAreRefusedForWrongTypeAndPassedOnWhenUnknown()
        {
            var record = new Record();
            var mode = NewMode(record, ModeType.Tissue2D);
            // InnerSetParameter reports why a write fails. A string for the reference depth is
            // WrongType, and even a double is ReadOnly on a mode.
            Assert.Equal(ParameterAccessStatus.WrongType, mode.InnerSetParameter(ParamCategoryEnum.Default, RecordParams.ImagingReferenceDepth, "deep", TimeStamp.LastTime));
            Assert.Equal(ParameterAccessStatus.ReadOnly, mode.InnerSetParameter(ParamCategoryEnum.Default, RecordParams.ImagingReferenceDepth, 2.0, TimeStamp.LastTime));
            // EndDepth starts unset, so the read fails, but the mode then accepts a write and
            // answers 12.5.
            Assert.False(mode.TryGetParameter(RecordParams.EndDepth, out double _, TimeStamp.LastTime));
            Assert.True(mode.SetParameter(RecordParams.EndDepth, 12.5));
            Assert.Equal(12.5, mode.GetParameter(RecordParams.EndDepth, 0.0));
            // The record refuses a string for Render3d in the same way.
            Assert.Equal(ParameterAccessStatus.WrongType, record.InnerSetParameter(ParamCategoryEnum.Default, RecordParams.Render3d, "yes", TimeStamp.LastTime));
            record.Dispose();
        }

        [Fact]
        public void TransactionCallbacksAreCachedAtTheirTime()
        {
            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            var received = new List<UpdateIdEnum>();
            live.TriggerCallbackEvent += (s, m) => received.Add(m.Description);
            var transaction = new Transaction(true, 4);
            // The transaction carries sound speed 1490 and is applied at time 2.0.
            transaction.SetParameter(ParamCategoryEnum.Default, RecordParams.ImagingSoundSpeed, 1490.0);
            Assert.Equal(ParameterAccessStatus.Ok, live.SetTransaction(transaction, new TimeStamp(2.0)));
            // Applying it raises exactly one ParamChanged callback before SetTransaction returns.
            Assert.Equal(new[] { UpdateIdEnum.ParamChanged }, received);
            Assert.Equal(1490.0, live.GetParameter(RecordParams.ImagingSoundSpeed, 0.0));
            // The callback is cached with its time: the interval 1.5 to 2.5 finds it, but 3.0 to
            // 4.0 does not.
            Assert.True(live.HasCallbacksInInterval(UpdateIdEnum.ParamChanged, 1.5, 2.5));
            Assert.False(live.HasCallbacksInInterval(UpdateIdEnum.ParamChanged, 3.0, 4.0));
            // The interval check also matches the update id, and Parameter is a different id from
            // ParamChanged.
            Assert.False(live.HasCallbacksInInterval(UpdateIdEnum.Parameter, 1.5, 2.5));
            // Exactly one cached callback falls in the interval from 1.0 to 2.0.
            Assert.Single(live.CallbacksFromInterval(new TimeStamp(1.0), new TimeStamp(2.0)));
            DataModelBase.Release(ref live);
        }

        // TryAdd writes the merged interval back; a release asks IsLive, not the unset "scanning".
        [Fact]
        public void OverlappingModeIntervalsAreJoined()
        {
            var live = LiveRecord.Create();
            var times = new[] { new[] { 1.0, 2.0 }, new[] { 1.5, 3.0 } };
            // Two Tissue2D modes get frames at 1 and 2 and at 1.5 and 3. Their spans overlap from
            // 1.5 to 2, so the record must report them as one interval.
            foreach (var modeTimes in times)
            {
                var fb = NewMode(live, ModeType.Tissue2D).RawInput.GetFrameBuffer();
                foreach (double t in modeTimes)
                {
                    // IntPtr.Zero with length 0 inserts frames that carry no data. Only their
                    // times and their 4x4 U8 geometry matter here.
                    fb.InsertFrame(t, IntPtr.Zero, 0, new IVector3D(4, 4), 1, SampleTypeEnum.SampleType_BMode_U8);
                }
            }
            var union = Assert.Single(live.GetTimeIntervals());
            Assert.Equal(1.0, union.Start.Time);
            // The end is checked as a range from 3.0 to 3.1 because the last frame's interval may
            // reach a little past its own time.
            Assert.InRange(union.End.Time, 3.0, 3.1);
            DataModelBase.Release(ref live);
        }

        // A handler that threw left the record marked as giving callbacks, so Release no longer
        // disposed it.
        [Fact]
        public void AHandlerThatThrowsLeavesTheRecordOutOfItsCallback()
        {
            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            live.TriggerCallbackEvent += (s, m) => throw new InvalidOperationException();
            var transaction = new Transaction(true, 4);
            transaction.SetParameter(ParamCategoryEnum.Default, RecordParams.ImagingSoundSpeed, 1490.0);
            // The throwing handler makes SetTransaction throw. Once the exception has left
            // SetTransaction, GivingCallback must read false.
            Assert.ThrowsAny<Exception>(() => live.SetTransaction(transaction, new TimeStamp(2.0)));
            Assert.False(live.GivingCallback());
            DataModelBase.Release(ref live);
        }

        [Fact]
        public void ReleaseReportsOnlyARecordThatIsLive()
        {
            var log = new System.IO.StringWriter();
            var error = Console.Error;
            // Console.Error is swapped for a StringWriter and put back in finally, so the error
            // stream is restored even if a release throws.
            Console.SetError(log);
            try
            {
                // LiveJob.Run(1) feeds one frame and freezes, so this record is no longer live
                // when it is released. Neither it nor the plain record may log the scanning mode
                // message.
                var frozen = LiveJob.Run(1).Record;
                var record = new Record();
                DataModelBase.Release(ref frozen);
                DataModelBase.Release(ref record);
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.DoesNotContain("scanning mode", log.ToString());
        }

        [Fact]
        public void TransactionEndWithoutBeginIsRefused()
        {
            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            var acq = AcqAdapter.Instance;
            // An END with no open BEGIN is refused. The two BEGINs that follow open a transaction.
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_END, null);
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_BEGIN, null);
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_BEGIN, null);
            acq.OnSetParam(LiveRecord.Id, RecordParams.Xmax, 9.0);
            // Inside the open transaction, Xmax does not yet reach the record's Ultraset category;
            // the read there gives the default 0, compared within three decimals.
            Assert.Equal(0, live.GetParameter(RecordParams.Xmax, 0.0, TimeStamp.LastTime, ParamCategoryEnum.ParamCategoryUltraset), 3);
            // The END commits the transaction, and Xmax 9.0 then appears in the record.
            acq.OnSetParam(LiveRecord.Id, RecordParams.TAG_END, null);
            Assert.Equal(9.0, live.GetParameter(RecordParams.Xmax, 0.0, TimeStamp.LastTime, ParamCategoryEnum.ParamCategoryUltraset));
            DataModelBase.Release(ref live);
        }

        // A wrong-typed value threw at TAG_END before the open transaction was cleared, so every
        // later begin was refused and every later value went into the dead transaction.
        [Fact]
        public void ATransactionThatFailsAtItsEndLeavesTheChannelOpenForTheNext()
        {
            var live = (LiveRecord)Factory.CreateScannerObject(ModeType.Record, true);
            // Each Transact call sends its name and value pairs as one transaction. The string for
            // sound speed is the wrong type, and the later transaction's heart rate of 66 must
            // still reach the record.
            LiveJob.Transact(LiveRecord.Id, (RecordParams.ImagingSoundSpeed, "fast"), (RecordParams.HeartRate, 80));
            LiveJob.Transact(LiveRecord.Id, (RecordParams.HeartRate, 66));
            Assert.Equal(66, live.GetParameter(RecordParams.HeartRate, 0));
            // A transaction for an id that no mode holds was never cleared either, so the next
            // value went into it instead of to the record.
            LiveJob.Transact(99, (RecordParams.HeartRate, 70));
            AcqAdapter.Instance.OnSetParam(LiveRecord.Id, RecordParams.HeartRate, 71);
            Assert.Equal(71, live.GetParameter(RecordParams.HeartRate, 0));
            DataModelBase.Release(ref live);
        }

        // CopyInterval walks on with SearchTypeEnum.Next, which stepped to the older neighbour, so
        // only the interval's first frame was copied.
        [Fact]
        public void CopyRecordCopiesEveryFrameOfTheInterval()
        {
            var live = LiveJob.Run(3).Record;
            // The interval from 0 to 0.125 covers all three frames, which were fed 0.0625 apart.
            var copy = Record.CopyRecord(live, new TimeInterval(0, 0.125), string.Empty, 0);
            var frames = copy.Modes[0].RawInput;
            // The copy lists all three frame times in order, and the middle frame's bytes match
            // what LiveJob fed as frame 1.
            Assert.Equal(new TimeStamp[] { 0, 0.0625, 0.125 }, frames.GetFrameTimes(0, 1));
            Assert.Equal(LiveJob.FrameBytes(1), LiveJob.Bytes(frames.GetFrame(0.0625)));
            DataModelBase.Release(ref copy);
        }
    }
}
