/*
 * An event-argument message that carries the sending object, an UpdateIdEnum saying what changed,
 * and an optional payload. The sender and description are fixed when the message is built. Only
 * Value can be replaced later, and ToString formats all three for logging.
 */
using System;
using Alsaren.DataManager.Base;

namespace Alsaren.DataManager.API
{
    /// <summary>
    /// 表示消息
    /// </summary>
    public class DataManageMessage : EventArgs
    {
        /// <summary>
        /// 消息发送者
        /// </summary>
        public ObjectBase SourceObject
        {
            get;
            private set;
        }

        /// <summary>
        /// 消息描述
        /// </summary>
        public UpdateIdEnum Description
        {
            get;
            private set;
        }

        /// <summary>
        /// 消息数据
        /// </summary>
        public object Value
        {
            get;
            set;
        }

        /// <param name="sourceObject">消息发送者</param>
        /// <param name="description">消息描述</param>
        /// <param name="value">消息数据</param>
        public DataManageMessage(ObjectBase sourceObject, UpdateIdEnum description, object value = null)
        {
            SourceObject = sourceObject;
            Description = description;
            Value = value;
        }

        public override string ToString()
        {
            // A null SourceObject or Value becomes empty text in the interpolation, giving "(src:,
            // value:, msg:...)".
            return $"(src:{SourceObject}, value:{Value}, msg:{Description})";
        }
    }
}
