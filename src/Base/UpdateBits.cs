/*
 * A 32-bit flag set keyed by UpdateIdEnum values. Each value from 0 to 31 maps to bit 1 << value,
 * and a negative value stands for "no flags". It wraps a BitVector32 in a mutable struct, so the
 * indexer setter and Reset change only the copy they are called on. Flags can be tested singly or
 * against another set, and BitAnd and BitOr return new sets. ToString prints the set flags as enum
 * names.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace Alsaren.DataManager.Base
{
    /// <summary>
    /// Update数据结构，用于表示该Update关联的数据是否发生了改变，更多详览请阅读SDK开发说明。
    /// </summary>
    public struct UpdateBits
    {
        /// <summary>
        /// Update缓存状态定义，请阅读SDK开发说明。
        /// </summary>
        public static UpdateBits Empty = new UpdateBits(0);

        private BitVector32 _vector;

        /// <summary>
        /// 作用于KreScan的Update机制，指定某个ObjectBase实例的类型ObjectIdEnum及关联数据UpdateIdEnum。
        /// </summary>
        /// <remarks>除UpdateIdEnum.DataChanged 标志能被PlanningHelpers.SetKGraphUpdateFlags/UnsetKGraphUpdateFlags/SetObjectBaseUpdateFlags/UnsetObjectBaseUpdateFlags静态方法设置标志外，
        /// 其余标志表示的UpdateIdEnum状态只能在SoftwareBrain内部修改。
        /// </remarks>
        public UpdateBits(int summary)
        {
            // The bits are taken exactly as given, so 5 sets the flags for values 0 and 2.
            _vector = new BitVector32(summary);
        }

        /// <summary>
        /// 作用于KreScan的Update机制，除外指定某个ObjectBase实例的类型外，也指定该类型下某个功能的更新标识状态。
        /// </summary>
        /// <param name="mask">某个标识的ObjectIdEnum及功能下的UpdateIdEnum</param>
        /// <remarks>作用于KreScan的Update机制，除外指定某个ObjectBase实例的类型外，也指定该类型下某个功能的更新标识状态。
        ///  除UpdateIdEnum.DataChanged 标志能被PlanningHelpers.SetKGraphUpdateFlags/UnsetKGraphUpdateFlags/SetObjectBaseUpdateFlags/UnsetObjectBaseUpdateFlags静态方法设置标志外, 
        ///  其余标志表示的UpdateIdEnum状态只能在SoftwareBrain内部修改。可阅读SDK开发说明
		///</remarks>
        public UpdateBits(UpdateIdEnum mask)
        {
            // Values of 32 or more have no bit in a 32-bit vector and are rejected. A negative
            // value leaves every bit clear.
            if ((int)mask >= 32)
                throw new ArgumentException(string.Format("Invalid Update {0}", mask));
            _vector = new BitVector32();
            if ((int)mask >= 0)
                this[mask] = true;
        }

        /// <summary>
        /// 指定UpdateIdEnum枚举作为index, 获取该index对应的UpdateIdEnum信息是否被修改。
        /// </summary>
        /// <param name="item">作为index的枚举UpdateIdEnum</param>
        /// <returns>该index对应的UpdateIdEnum信息是否被修改</returns>
        public bool this[UpdateIdEnum item]
        {
            get
            {
                int index = (int)item;
                // A negative index is read as "is empty", which is true only when no bit is set.
                if (index < 0) return _vector.Data == 0;

                if (index >= 32)
                    throw new ArgumentException(string.Format("Invalid Update {0}", item));

                // BitVector32's indexer takes a mask, not a position, so the value is first turned
                // into 1 << index. For example, value 3 checks mask 8.
                int key = CreateBitVal(index);
                return _vector[key];
            }
            set
            {
                int index = (int)item;
                // Assigning to a negative index clears every bit whatever value is assigned, so
                // even assigning false empties the set.
                if (index < 0) _vector = new BitVector32(0);
                else if (index >= 32)
                    throw new ArgumentException(string.Format("Invalid Update {0}", item));
                else
                {
                    int key = CreateBitVal(index);
                    _vector[key] = value;
                }
            }
        }

        /// <summary>
        /// 得到这个Updat类型信息的所有Update数据
        /// </summary>
        public int Data => _vector.Data;


        /// <summary>
        /// 是否表示这个Update类型下某枚举UpdateIdEnum关联数据产生更新。
        /// </summary>
        /// <returns>是否更新</returns>
        public bool Contains(UpdateIdEnum val)
        {
            // Unlike the indexer, this returns false for a negative value, even when the set is
            // empty.
            if ((int)val < 0) return false;
            return this[val];
        }

        /// <summary>
        /// 是否包含某一种cacheMask
        /// </summary>
        public bool Contains(UpdateBits cacheMasks)
        {
            // Two empty sets count as containing each other. Otherwise one shared bit is enough,
            // so {0,1} contains {1,2}, while an empty argument against a non-empty set gives
            // false.
            if (cacheMasks.Data == 0 && _vector.Data == 0)
                return true;

            return (_vector.Data & cacheMasks.Data) != 0;
        }

        /// <summary>
        /// 是否是和这个UpdateIdEnum的标识数据完全一样，包括：都是初始值、或这给定的UpdateIdEnum枚举标识数据完全一致。
        /// </summary>
        /// <param name="updateMask">指定的枚举值</param>
        /// <returns>是否相等</returns>
        public bool Is(UpdateIdEnum updateMask)
        {
            int index = (int)updateMask;

            if (index < 0) return _vector.Data == 0;
            if (index >= 32)
                throw new ArgumentException(string.Format("Invalid Update {0}", updateMask));
            // This is an exact match: data 4 is value 2, but data 6 is not, because bit 1 is also
            // set.
            return _vector.Data == CreateBitVal(index);
        }

        /// <summary>
        /// 获取这个UpdateIdEnum与传入的UpdateIdEnum进行BitAnd与运算后的结果集合
        /// </summary>
        /// <param name="second">第二个Updat类型数据</param>
        public UpdateBits BitAnd(UpdateBits second)
        {
            return new UpdateBits(_vector.Data & second.Data);
        }

        /// <summary>
        /// 获取这个UpdateIdEnum与传入的UpdateIdEnum进行BitOr或运算后的结果集合
        /// </summary>
        /// <param name="second">第二个Updat类型数据</param>
        public UpdateBits BitOr(UpdateBits second)
        {
            return new UpdateBits(_vector.Data | second.Data);
        }

        /// <summary>
        /// 输出这个UpdateIdEnum的字符串结果
        /// </summary>
        /// <returns>string后的数据</returns>        
        public override string ToString()
        {
            if (_vector.Data == 0)
            {
                // UpdateIdEnum.None prints the enum's name for "no flag" when all bits are clear.
                return $"{UpdateIdEnum.None}";
            }

            var retStr = new StringBuilder();
            var count = 0;
            // Only values 0 through 19 are printed, separated by spaces, with a line break after
            // every fourth name. Bits 20–31 do not appear in the text.
            for (var i = 0; i < 20; i++)
            {
                if (!_vector[CreateBitVal(i)])
                {
                    continue;
                }

                retStr.AppendFormat("{0} ", (UpdateIdEnum)i);
                count++;
                if (count % 4 == 0)
                {
                    retStr.AppendLine();
                }
            }
            return retStr.ToString();

        }

        #region Inner

        private static int CreateBitVal(int i)
        {
            // Index 31 gives int.MinValue, which BitVector32 still accepts as a mask for the top
            // bit.
            return 1 << i;
        }

        /// <summary>
        /// 重置这个UpdateBits结构这个的数据
        /// </summary>
        /// <param name="data">重置数据</param>
        public void Reset(int data = 0)
        {            
            // This replaces the whole vector. The default 0 gives the same all-clear state as
            // Empty.
            _vector = new BitVector32(data);
        }

        #endregion

    }
}
