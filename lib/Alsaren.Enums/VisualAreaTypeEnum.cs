namespace Alsaren.Enums
{
    /// <summary>
    /// The kinds of screen area a layout places a display unit in.
    /// </summary>
    public enum VisualAreaTypeEnum
    {
        B,
        C,
        M,
        DOPPLER,
        TRACE,
        Volume,
        Merge2D,
        EEF
    }
}
