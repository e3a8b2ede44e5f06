/*
 * Computes display row sizes and bytes per pixel from a bit depth or a color format value. Rows
 * are rounded up to a multiple of four bytes.
 */
namespace Alsaren.DataManager.GraphTransform
{
    public class DisplaySetting
    {
        public static int GetDisplaySpace(int bitsPerPixel, int viewPortWidth)
        {
            // Rounds up to a multiple of 4 bytes. For example, 3 bytes × 5 pixels = 15, plus 3 is
            // 18, and masking gives 16. The mask also clears the sign bit.
            return (GetPixelSize(bitsPerPixel) * viewPortWidth + 3) & 0x7FFFFFFC;
        }

        public static int GetDisplaySpace(BfColorFormat bfColorFormat, int viewPortWidth)
        {
            return (GetPixelSize(bfColorFormat) * viewPortWidth + 3) & 0x7FFFFFFC;
        }

        public static int GetPixelSize(int bitsPerPixel)
        {
            // A negative depth is sized by its magnitude. For example, 12 or -12 bits gives
            // (12+7)/8 = 2 bytes.
            return bitsPerPixel > 0 ? (bitsPerPixel + 7) / 8 : (-bitsPerPixel + 7) / 8;
        }
        public static int GetPixelSize(BfColorFormat bfColorFormat)
        {
            // The enum's numeric value is used directly as the bit depth.
            int bitsPerPixel=(int)bfColorFormat;
            return GetPixelSize(bitsPerPixel);
        }
    }
}
