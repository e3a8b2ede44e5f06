using Xunit;

namespace Alsaren.DataManager.Tests
{
    /// <summary>Tests that touch the host's global singletons run one at a time.</summary>
    [CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection
    {
    }
}
