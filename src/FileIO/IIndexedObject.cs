/*
 * Implemented by objects that expose a settable integer Index.
 */
namespace Alsaren.DataManager.FileIO
{
    internal interface IIndexedObject
    {
        int Index { get; set; }
    }
}
