namespace Alsaren.DataManager.Utilities
{
    /// <summary>
    /// A parameter value that holds a large buffer, freed when the value leaves its time vector.
    /// </summary>
    public interface ILargeElement
    {
        void Free();
    }
}
