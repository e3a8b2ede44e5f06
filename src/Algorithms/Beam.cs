/*
 * An immutable pair of vectors: a start point and a direction whose length the summary calls the
 * height. ToString writes them as "[start, direction]".
 */
using System.Text;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Algorithms
{
    /// <summary>
    /// 表示波束实体信息
    /// </summary>
    internal struct Beam
    {
        /// <summary>
        /// Both fields are readonly and set only in the constructor, so a Beam cannot change after
        /// creation.
        /// </summary>
        private readonly DVector3D _key;
        private readonly DVector3D _value;

        public Beam(DVector3D key, DVector3D value)
        {
            _key = key;
            _value = value;
        }

        /// <summary>
        /// 波束起始点
        /// </summary>
        public DVector3D Key => _key;

        /// <summary>
        /// 波束方向向量，长度即为高度
        /// </summary>
        public DVector3D Value => _value;

        public override string ToString()
        {
            var str = new StringBuilder();
            str.Append('[');
            str.Append(Key.ToString());
            str.Append(", ");
            str.Append(Value.ToString());
            str.Append(']');
            return str.ToString();
        }
    }
}
