/*
 * Buffer type filter: Any is 0 and RawData is 1.
 */
namespace Alsaren.DataManager.Render
{
    public enum RecordBufferTypeEnum
    {
        Any,
        RawData
    }
}
