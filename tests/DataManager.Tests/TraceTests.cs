using HostExample;
using Xunit;
using Xunit.Abstractions;

namespace Alsaren.DataManager.Tests
{
    [Collection("Host")]
    public class TraceTests
    {
        private readonly ITestOutputHelper _out;

        public TraceTests(ITestOutputHelper output)
        {
            _out = output;
        }

        [Fact]
        public void Proto()
        {
            var r = TraceJob.Run(140);
            _out.WriteLine(TraceJob.Describe(r.Record));
        }
    }
}
