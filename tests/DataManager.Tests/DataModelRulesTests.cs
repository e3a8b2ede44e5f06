/*
 * Checks rules of the data model against a started host: where an update entry sits in an update
 * cache, that an empty frame container gives no frame, how old colour map names are renamed,
 * conversion to sbyte, the dimension count of FlowMAM, and the defaults of new live modes. xUnit
 * makes a new instance for each test, so the constructor starts the host before every test.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Lists;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Records;
using Alsaren.Enums;
using Record = Alsaren.DataManager.Records.Record;
using HostExample;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class DataModelRulesTests
    {
        public DataModelRulesTests()
        {
            Host.Start();
        }

        [Fact]
        public void UpdateEntryIsFoundAtTheFirstIndexToo()
        {
            var record = (Record)Factory.CreateScannerObject(ModeType.Record, false);
            // Entries are added in time order: GeometryInfo at 1.0, Parameter at 2.0.
            var cache = new UpdateCache(record);
            cache.Add(new Base.DataModelBase.UpdateEntry(1.0, UpdateIdEnum.GeometryInfo));
            cache.Add(new Base.DataModelBase.UpdateEntry(2.0, UpdateIdEnum.Parameter));

            Assert.Equal(0, record.FindUpdateEntry(cache, 1.5, UpdateIdEnum.GeometryInfo));
            Assert.Equal(1, record.FindUpdateEntry(cache, 2.5, UpdateIdEnum.Parameter));
            // An id with no entry in the cache gives cache.Count, here 2, which is past the last
            // index.
            Assert.Equal(cache.Count, record.FindUpdateEntry(cache, 2.5, UpdateIdEnum.Ecg));
        }

        [Fact]
        public void EmptyFrameContainerHasNoFrameAtAnyTime()
        {
            var frames = new FrameContainer(4);
            // Both the latest time and the error time give null while the container holds no
            // frame.
            Assert.Null(frames.At(TimeStamp.LastTime));
            Assert.Null(frames.At(TimeStamp.ErrorTime));
        }

        [Fact]
        public void OldColourMapNamesOnEveryLineAreRenamed()
        {
            Assert.Equal("BSmooth2", ColorMapAdapter.ConvertColormap("BGRAY2"));
            Assert.Equal("DCool3", ColorMapAdapter.ConvertColormap("DCOOL3"));
            Assert.Equal("CFPure3", ColorMapAdapter.ConvertColormap("CFI3"));
            // A name with no old form comes back unchanged.
            Assert.Equal("Unknown", ColorMapAdapter.ConvertColormap("Unknown"));
        }

        // The signed byte kind was converted to an unsigned byte, so a negative value failed.
        [Fact]
        public void ConversionToTheSignedByteKindKeepsTheSign()
        {
            // The value starts as a boxed int; TryConvert replaces it through the ref with a boxed
            // sbyte, and Assert.Equal then compares both type and value.
            object value = -3;
            Assert.True(VarParam.TryConvert(ref value, typeof(sbyte)));
            Assert.Equal((sbyte)-3, value);
        }

        // FlowMAM, a time-motion kind, fell through to the 10 of unknown kinds.
        [Fact]
        public void FlowMamHasTheOneDimensionOfTimeMotion()
        {
            Assert.Equal(1, ModeType.FlowMAM.Dimensions());
        }

        /// <summary>
        /// The mode type gets an empty name and is joined to the live record under the stream,
        /// TissueQA unless another is given.
        /// </summary>
        private static LiveModeRecord NewLiveMode(LiveRecord live, ModeTypeBase type, AcqStreamId stream = AcqStreamId.TissueQA)
        {
            return (LiveModeRecord)live.CreateModeRecord(stream, ModeType.CreateInstance(type, string.Empty));
        }

        // Built-ins the live modes set are declared; the live Doppler raw sample type has a size.
        [Fact]
        public void LiveFlowDopplerAndTraceModesAreMadeWithTheirDefaults()
        {
            var live = LiveRecord.Create();
            Assert.Equal(4, NewLiveMode(live, ModeType.Flow2D).GetParameter(RecordParams.BiopsyImagingMode, 0));
            Assert.True(NewLiveMode(live, ModeType.Doppler, AcqStreamId.TopTissue).IsDoppler());
            Assert.Equal(1, NewLiveMode(live, ModeType.Trace, TraceJob.Stream).GetParameter(RecordParams.TraceChannels, 0));
            // The live record is released only after every mode made from it has been checked.
            Base.DataModelBase.Release(ref live);
        }
    }
}
