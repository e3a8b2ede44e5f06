/*
 * Result codes for data model calls, with Ok as the zero value.
 */
using Alsaren.DataManager.Acq;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager.API
{
    internal enum DataModelResult
    {
        Ok,
        GeneralError,
        NotExist,
        NoDataArrived
    }
}
