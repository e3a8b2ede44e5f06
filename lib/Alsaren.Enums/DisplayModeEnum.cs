namespace Alsaren.Enums
{
    /// <summary>
    /// How a trace is laid out with the images: beside, below or inside them.
    /// </summary>
    public enum DisplayModeEnum
    {
        TraceG,
        TraceInB,
        TraceInC,
        TraceInG,
        BTrace,
        TraceB,
        TraceC
    }
}
