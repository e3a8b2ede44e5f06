/*
 * Implemented by objects that expose a read-only TimeStamp Time.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Lists
{
    public interface ITimeMark
    {
        TimeStamp Time { get; }
    }
}
