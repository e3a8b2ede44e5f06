using System;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// A rectangle of doubles given by its left-top corner and its size.
    /// </summary>
    public class DRect
    {
        public DRect(double x, double y, double width, double height)
        {
            Left = x;
            Top = y;
            Width = width;
            Height = height;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double Right => Left + Width;
        public double Bottom => Top + Height;
        public bool IsEmpty => Width <= 0 || Height <= 0;

        /// <summary>
        /// Grows this rectangle to the smallest one that holds both.
        /// </summary>
        public void Union(DRect other)
        {
            double left = Math.Min(Left, other.Left);
            double top = Math.Min(Top, other.Top);
            double right = Math.Max(Right, other.Right);
            double bottom = Math.Max(Bottom, other.Bottom);
            Left = left;
            Top = top;
            Width = right - left;
            Height = bottom - top;
        }
    }
}
