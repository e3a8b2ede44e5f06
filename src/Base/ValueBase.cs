/*
 * A named single-value holder whose name and type are both read from the ParameterMeta given at
 * construction. A null meta is refused at once, and the setter is private, so Name and Type can
 * read Meta without a null check.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Base
{
    /// <summary>
    /// 数据单值存储的基类
    /// </summary>
    public class ValueBase : INamedObject<RecordParams>
    {
        internal ParameterMeta Meta
        {
            get;
            private set;
        }

        public RecordParams Name
        {
            get
            {
                return Meta.Name;
            }
        }

        internal Type Type
        {
            get
            {
                return Meta.Type;
            }
        }

        internal ValueBase(ParameterMeta meta)
        {
            if (meta == null) throw new ArgumentNullException("meta");
            Meta = meta;
        }
    }


}
