namespace Alsaren.DataManager.GraphTransform
{
    /// <summary>
    /// Value gives bits per pixel; negative marks a packed layout.
    /// </summary>
    public enum BfColorFormat
    {
        Bf_BGRX = 32,   // ARGB unpacked 32 bits
        Bf_RGB = -24,   // RGB packed 3 bytes
        Bf_BYTE = 8     // indexed 1 byte
    };
}
