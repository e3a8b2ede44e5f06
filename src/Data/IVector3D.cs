using System;
using System.Runtime.InteropServices;

namespace Alsaren.DataManager.Data
{
    /// <summary>
    /// A grid size or integer point of Dim (1 to 3) components: X samples, Y beams, Z planes.
    /// Passed by value to native code as four ints (X, Y, Z, Dim).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct IVector3D : IEquatable<IVector3D>
    {
        public static readonly IVector3D Zero = default(IVector3D);

        private int _x;
        private int _y;
        private int _z;
        private int _dim;

        public IVector3D(int x) : this(x, 0, 0, 1)
        {
        }

        public IVector3D(int x, int y) : this(x, y, 0, 2)
        {
        }

        public IVector3D(int x, int y, int z) : this(x, y, z, 3)
        {
        }

        public IVector3D(int x, int y, int z, int dim)
        {
            _x = x;
            _y = y;
            _z = z;
            _dim = dim;
        }

        public int X { get => _x; set => _x = value; }
        public int Y { get => _y; set => _y = value; }
        public int Z { get => _z; set => _z = value; }
        public int Dim { get => _dim; set => _dim = value; }

        public int Samples { get => _x; set => _x = value; }
        public int Beams { get => _y; set => _y = value; }

        /// <summary>Number of planes: Z for a 3-D grid, otherwise 1.</summary>
        public int Planes => _dim >= 3 ? _z : 1;

        /// <summary>Cells of one plane: X for a 1-D grid, X * Y otherwise, 0 without a dimension.</summary>
        public int Area()
        {
            if (_dim <= 0) return 0;
            return _dim == 1 ? _x : _x * _y;
        }

        public void Set(int x, int y) => this = new IVector3D(x, y);

        public void Set(int x, int y, int z) => this = new IVector3D(x, y, z);

        public static bool operator ==(IVector3D a, IVector3D b) => a.Equals(b);
        public static bool operator !=(IVector3D a, IVector3D b) => !a.Equals(b);

        public bool Equals(IVector3D other)
        {
            return _x == other._x && _y == other._y && _z == other._z && _dim == other._dim;
        }

        public override bool Equals(object obj) => obj is IVector3D v && Equals(v);

        public override int GetHashCode() => HashCode.Combine(_x, _y, _z, _dim);

        public override string ToString() => $"({_x}, {_y}, {_z}; {_dim}D)";
    }
}
