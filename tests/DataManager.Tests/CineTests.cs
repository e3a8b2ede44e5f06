using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Data;
using HostExample;
using Xunit;
using Xunit.Abstractions;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class CineTests
    {
        private readonly ITestOutputHelper _out;
        public CineTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Probe()
        {
            var r = LiveJob.Run(5);
            var m = r.Mode;
            foreach (var n in new[] { RecordParams.NumberOfFrames, RecordParams.FrameCount, RecordParams.MaxNumberOfFrames })
            {
                _out.WriteLine("{0}: {1} {2}", n, m.TryGetParameter(n, out object v), v);
                _out.WriteLine("{0} raw: {1} {2}", n, m.RawInput.TryGetParameter(n, out object v2), v2);
            }
            _out.WriteLine("FrameIndex {0} {1}", m.TryGetParameter(RecordParams.FrameIndex, out object fi, new TimeStamp(0.13), ParamCategoryEnum.OtherRealtime), fi);
            _out.WriteLine("CurrentFrameNo {0} {1}", m.TryGetParameter(RecordParams.CurrentFrameNo, out object cf, new TimeStamp(0.13), ParamCategoryEnum.OtherRealtime), cf);
            _out.WriteLine("CurrentFrameNo def {0} {1}", m.TryGetParameter(RecordParams.CurrentFrameNo, out object cf2, new TimeStamp(0.13)), cf2);
            object o = 2;
            _out.WriteLine("FrameNoList {0} {1}", m.TryGetParameter(RecordParams.FrameNoList, o, out o), o);
            o = 2;
            _out.WriteLine("FrameTime {0} {1}", m.TryGetParameter(RecordParams.FrameTime, o, out o), o);
            o = 2;
            _out.WriteLine("FrameTime raw {0} {1}", m.RawInput.TryGetParameter(RecordParams.FrameTime, o, out o), o);
        }
    }
}
