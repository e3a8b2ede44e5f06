using System;
using System.Runtime.InteropServices;

namespace Alsaren.DataTypes
{
    /// <summary>
    /// A point of doubles; parameter files store it by its memory layout and by BinaryFormatter.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct DPoint
    {
        public double X;
        public double Y;

        public DPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
