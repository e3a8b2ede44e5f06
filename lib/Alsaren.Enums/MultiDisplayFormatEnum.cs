namespace Alsaren.Enums
{
    /// <summary>
    /// How many images the screen shows at once.
    /// </summary>
    public enum MultiDisplayFormatEnum
    {
        Single,
        Dual,
        Quad
    }
}
