using System;
using System.Collections.Generic;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;

namespace HostExample
{
    /// <summary>
    /// The host's process unit creator: makes the units that PostProcess.xml names and keeps the
    /// ones it made, so the example can read their results; an unknown name is an error.
    /// </summary>
    public class ExampleUnitCreator : IProcessUnitCreator
    {
        private readonly List<ExampleUnitBase> _created = new List<ExampleUnitBase>();

        public IReadOnlyList<ExampleUnitBase> Created
        {
            get { lock (_created) return _created.ToArray(); }
        }

        public IProcessUnit CreateModule(string moduleName, IRecord record)
        {
            ExampleUnitBase unit = moduleName switch
            {
                nameof(ExampleProcessUnit) => new ExampleProcessUnit(),
                nameof(ExampleDisplayUnit) => new ExampleDisplayUnit(),
                _ => throw new ArgumentException("No process unit named " + moduleName, nameof(moduleName))
            };
            lock (_created) _created.Add(unit);
            return unit;
        }
    }
}
