namespace Alsaren.Enums
{
    /// <summary>
    /// The unit of a strain rate time-motion trace.
    /// </summary>
    public enum Unit
    {
        PerSecond,
        Percent
    }
}
