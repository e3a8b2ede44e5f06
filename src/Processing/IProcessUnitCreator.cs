/*
 * Factory building a named process unit module for a record.
 */
using Alsaren.DataManager.Records;

namespace Alsaren.DataManager.Processing
{
    public interface IProcessUnitCreator
    {
        IProcessUnit CreateModule(string moduleName, IRecord record);
    }
}
