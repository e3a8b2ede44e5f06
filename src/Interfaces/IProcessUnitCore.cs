namespace Alsaren.DataManager.Interfaces
{
    /// <summary>
    /// The part of a process unit that is known outside the processing chain.
    /// </summary>
    public interface IProcessUnitCore
    {
        string GetName();
    }
}
