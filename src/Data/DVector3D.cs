/*
 * Holds a 1- to 3-component double vector that carries its dimension count alongside the values.
 * Arithmetic, length and dot product use all three components whatever Dim is. Equality and
 * hashing include Dim.
 */
using System;
using System.Runtime.InteropServices;

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// A point or vector of Dim (1 to 3) double components. In beam space X is the sample and Y
    /// the beam coordinate.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct DVector3D : IEquatable<DVector3D>
    {
        /// <summary>
        /// Zero has Dim 0, so it is not equal to new DVector3D(0, 0), which has Dim 2.
        /// </summary>
        public static readonly DVector3D Zero = default(DVector3D);

        private double _x;
        private double _y;
        private double _z;
        private int _dim;

        public DVector3D(double x) : this(x, 0, 0, 1)
        {
        }

        public DVector3D(double x, double y) : this(x, y, 0, 2)
        {
        }

        public DVector3D(double x, double y, double z) : this(x, y, z, 3)
        {
        }

        public DVector3D(double x, double y, double z, int dim)
        {
            _x = x;
            _y = y;
            _z = z;
            _dim = dim;
        }

        public double X { get => _x; set => _x = value; }
        public double Y { get => _y; set => _y = value; }
        public double Z { get => _z; set => _z = value; }
        public int Dim { get => _dim; set => _dim = value; }

        /// <summary>
        /// Samples and Beams read and write the same fields as X and Y.
        /// </summary>
        public double Samples { get => _x; set => _x = value; }
        public double Beams { get => _y; set => _y = value; }

        /// <summary>Euclidean length.</summary>
        public double Length => Math.Sqrt(_x * _x + _y * _y + _z * _z);

        /// <summary>
        /// Replaces the whole value, so Dim becomes 2 and Z becomes 0 even if the vector was 3-D
        /// before.
        /// </summary>
        public void Set(double x, double y) => this = new DVector3D(x, y);

        public void Set(double x, double y, double z) => this = new DVector3D(x, y, z);

        public void Set(double x, double y, double z, int dim) => this = new DVector3D(x, y, z, dim);

        public static DVector3D operator +(DVector3D a, DVector3D b)
        {
            // The sum takes the larger Dim. For example, (1; 1D) + (0, 2; 2D) gives (1, 2, 0; 2D).
            return new DVector3D(a._x + b._x, a._y + b._y, a._z + b._z, Math.Max(a._dim, b._dim));
        }

        /// <summary>Dot product.</summary>
        public static double operator *(DVector3D a, DVector3D b) => a._x * b._x + a._y * b._y + a._z * b._z;

        public static DVector3D operator *(DVector3D a, double f) => new DVector3D(a._x * f, a._y * f, a._z * f, a._dim);

        public static bool operator ==(DVector3D a, DVector3D b) => a.Equals(b);
        public static bool operator !=(DVector3D a, DVector3D b) => !a.Equals(b);

        public bool Equals(DVector3D other)
        {
            // double.Equals treats NaN as equal to NaN, so a vector with NaN components equals
            // itself under ==.
            return _x.Equals(other._x) && _y.Equals(other._y) && _z.Equals(other._z) && _dim == other._dim;
        }

        public override bool Equals(object obj) => obj is DVector3D v && Equals(v);

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal vectors hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_x, _y, _z, _dim);

        public override string ToString() => $"({_x}, {_y}, {_z}; {_dim}D)";
    }
}
