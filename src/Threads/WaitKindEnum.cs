namespace Alsaren.DataManager.Threads
{
    /// <summary>
    /// How WaitFor.Create takes a ReadWriteLock: Read shares it, WaitWrite and WaitForObject take it
    /// alone.
    /// </summary>
    public enum WaitKindEnum
    {
        Read,
        WaitWrite,
        WaitForObject
    }
}
