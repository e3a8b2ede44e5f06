/*
 * A 3×3 matrix stored as three column vectors. Rows are rebuilt from the columns whenever needed.
 * Both multiplication operators work through rows: matrix times vector combines each row with the
 * vector through DVector3D's * operator, one component per row. Matrix times matrix applies that
 * to each column of the right operand, and Transpose turns the rows into columns.
 */
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Algorithms
{
    /// <summary>
    /// 3维矩阵
    /// </summary>
    internal class Matrix3D
    {
        private readonly DVector3D[] _columns = new DVector3D[3];

        public Matrix3D(DVector3D c0, DVector3D c1, DVector3D c2)
        {
            _columns[0] = c0;
            _columns[1] = c1;
            _columns[2] = c2;
        }

        /// <summary>
        /// 矩阵转置
        /// </summary>
        /// <returns></returns>
        internal Matrix3D Transpose()
        {
            return new Matrix3D(
                Row(0),
                Row(1),
                Row(2)
            );
        }

        private double GetElement(int row, int column)
        {
            // Row 0 maps to X, row 1 to Y, and any row above 1 to Z. The column must be 0–2, or
            // the array index throws.
            return row > 1 ? _columns[column].Z :
                row > 0 ? _columns[column].Y :
                _columns[column].X;
        }

        private DVector3D Row(int row)
        {
            // A row of 3 or more yields a default DVector3D instead of throwing.
            if (row >= 3)
                return default(DVector3D);

            return new DVector3D(GetElement(row, 0), GetElement(row, 1), GetElement(row, 2));
        }

        /// <summary>
        /// 3行3列矩阵点乘
        /// </summary>
        /// <param name="a">矩阵</param>
        /// <param name="vector">向量</param>
        /// <returns></returns>
        public static DVector3D operator *(Matrix3D a, DVector3D vector)
        {
            return new DVector3D(a.Row(0) * vector, a.Row(1) * vector, a.Row(2) * vector);
        }

        /// <summary>
        /// 3行3列矩阵叉乘
        /// </summary>
        /// <param name="a">矩阵</param>
        /// <param name="m">矩阵</param>
        /// <returns></returns>
        public static Matrix3D operator *(Matrix3D a, Matrix3D m)
        {
            // Column j of the product is a times column j of m, which is the column view of matrix
            // multiplication.
            return new Matrix3D(a * m._columns[0], a * m._columns[1], a * m._columns[2]);
        }
    }
}
