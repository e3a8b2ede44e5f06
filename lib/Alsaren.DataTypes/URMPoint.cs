using System;
using System.Runtime.InteropServices;

namespace Alsaren.DataTypes
{
    /// <summary>
    /// A localised microbubble point of an URM image: position and velocity, three floats.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct URMPoint
    {
        public float X;
        public float Y;
        public float vel;
    }
}
