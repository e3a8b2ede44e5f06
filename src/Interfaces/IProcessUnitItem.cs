using System.Collections.Generic;

namespace Alsaren.DataManager.Interfaces
{
    /// <summary>
    /// A unit of a process manager's chain as shown to diagnostics: its name and the units of its
    /// sub-chain.
    /// </summary>
    public interface IProcessUnitItem
    {
        string Name { get; }
        IEnumerable<IProcessUnitCore> SubChain { get; }
    }
}
