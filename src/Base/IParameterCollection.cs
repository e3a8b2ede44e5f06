/*
 * Reads a parameter by category, name and time; the value comes back by ref, and the bool reports
 * the outcome.
 */
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;

namespace Alsaren.DataManager.Base
{
    public interface IParameterCollection
    {
        bool GetParameter(ParamCategoryEnum category, RecordParams name, ref object value, TimeStamp time);
    }
}
