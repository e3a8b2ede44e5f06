using System.Runtime.InteropServices;

namespace Alsaren.Infrastructure.DataTypes
{
    /// <summary>
    /// A pixel rectangle, right and bottom exclusive. Passed by value to native code as four ints
    /// in the order left, top, right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IntRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public IntRect(int x, int y, int width, int height)
        {
            Left = x;
            Top = y;
            Right = x + width;
            Bottom = y + height;
        }

        public static IntRect Empty
        {
            get { return new IntRect(); }
        }

        public int X
        {
            get { return Left; }
        }

        public int Y
        {
            get { return Top; }
        }

        public int Width
        {
            get { return Right - Left; }
        }

        public int Height
        {
            get { return Bottom - Top; }
        }

        /// <summary>
        /// True when the rectangle has a positive width and height.
        /// </summary>
        public bool IsValid()
        {
            return Left < Right && Top < Bottom;
        }
    }
}
