namespace Alsaren.Enums
{
    /// <summary>
    /// Imaging mode of an acquisition stream, as stored in BiopsyImagingMode.
    /// </summary>
    public enum AcqImagingMode
    {
        None = 0,
        PUCV = 1
    }
}
