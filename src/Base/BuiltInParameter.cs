// ReSharper disable once CheckNamespace
namespace Alsaren.DataManager.Base
{
    using System;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataManager.Lists;
    using Alsaren.DataManager.Utilities;
    using System.Linq;
    using System.Threading;
    using Alsaren.Infrastructure.Collections;

    /// <summary>
    /// Time-ordered samples of one parameter. A single sample with an error time is a static value
    /// that holds for every time. Every access locks the sample list.
    /// </summary>
    public class BuiltInParameter:ValueBase
    {
        /// <summary>
        /// if asserted, adds a sample as persistent if the timestamp is real
        /// </summary>
        internal bool Persistent
        {
            get;
            set;
        }

        /// <summary>
        /// The parameter variations with effecting parameter meta
        /// </summary>
        internal bool IsSimple
        {
            get; private set;
        }

        private bool _removeAllOnFlush;
        private static BuiltInParameter _debugParam;
        internal void SetRemoveAllOnFlush(bool removeAll)
        {
            this._removeAllOnFlush = removeAll;
        }

        private bool RemoveAllOnFlush()
        {
            return this._removeAllOnFlush;
        }

        /// <summary>
        /// Shared fallback returned for an empty list or an index past the end; callers must not
        /// modify it.
        /// </summary>
        internal static TimeElement<object> _dummySample = new TimeElement<object>();

        private TimeVector<Object> _samples = new TimeVector<Object>(4);

        private static long _nextLockOrder;
        private readonly long _lockOrder = Interlocked.Increment(ref _nextLockOrder);

        internal BuiltInParameter(ParameterMeta meta) : base(meta)
        {
            IsSimple = meta.IsSimple;
            Persistent = true;

            SetRemoveAllOnFlush(false);
        }

        internal TimeElement<object> Get(TimeStamp t)
        {
            return this.Seek(t);
        }

        internal IReadableList<TimeElement<T>> Get<T>(TimeInterval timeInterval)
        {
            return this.Seek<T>(timeInterval);
        }

        /// <summary>
        /// 根据索引i查询数据
        /// </summary>
        /// <param name="i"></param>
        /// <returns>时间元素对象</returns>
        internal TimeElement<object> At(int i)
        {
            lock (_samples.SyncRoot)
            {
                // A negative index is not caught here and goes on to the indexer.
                return _samples.Count > i ? _samples[i] : _dummySample;
            }
        }

        /// <summary>
        /// 查询Value
        /// </summary>
        /// <param name="t"></param>
        /// <returns>时间元素的Element值</returns>
        public object GetValue(TimeStamp t)
        {
            return this.Get(t).Element;
        }

        /// <summary>
        /// Last value
        /// </summary>
        public object Value
        {
            set; get;
        }

        /// <summary>
        /// 得到最后一个数据
        /// </summary>
        /// <returns>最后一个时间元素</returns>
        internal TimeElement<object> Back()
        {
            lock (_samples.SyncRoot)
            {
                return (_samples.Count > 0) ? _samples.Last() : _dummySample;
            }
        }

        /// <summary>
        /// Get sample list size
        /// </summary>
        /// <returns>Sample list size</returns>
        internal int Size()
        {
            lock (_samples.SyncRoot)
            {
                return _samples.Count;
            }
        }

        /// <summary>
        /// Determines whether this buffer is a static buffer.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if it is a static buffer; otherwise, <c>false</c>.
        /// </returns>
        internal bool IsStatic()
        {
            lock (_samples.SyncRoot)
            {
                // Static means exactly one sample whose time is the error time.
                return Size() == 1 && this.At(0).Time.IsError();
            }
        }

        /// <summary>从指定的参数赋值</summary>
        /// <param name="pval">要从中复制值的参数。</param>
        internal void CopyFrom(BuiltInParameter pval)
        {
            this.CopyFrom(pval, TimeInterval.WholeTimeAxis);
        }

        /// <summary>
        /// 将src 的所有时间点copy进 自身的_samples,如果time相同，则src的覆盖自身的
        /// </summary>
        /// <param name="pval"></param>
        /// <param name="interval"></param>
        internal void CopyFrom(BuiltInParameter pval, TimeInterval interval)
        {
            object firstLock = _lockOrder <= pval._lockOrder ? _samples.SyncRoot : pval._samples.SyncRoot;
            object secondLock = _lockOrder <= pval._lockOrder ? pval._samples.SyncRoot : _samples.SyncRoot;
            lock (firstLock)
            {
                // Both lists are locked in creation order of their parameters.
                lock (secondLock)
                {
                    if (pval._samples.Count == 0) return;

                    if (pval._samples[0].Time.IsError())
                    {
                        if (_samples.Count == 0) _samples.Add(new TimeElement<object>());
                        _samples.Last().CopyFrom(pval._samples.Last());
                        return;
                    }

                    this.Persistent = pval.Persistent;
                    _samples.DeepCopy(pval._samples, interval);
                }
            }
        }

        /// <summary>
        /// 增加新的时间元素，参数为值，时间和插入策略
        /// </summary>
        /// <param name="value">the value of the inserted timeElement</param>
        /// <param name="time">the TimeStamp of the inserted timeElement</param>
        /// <param name="insertRule">the ValueInsertRule of the inserted timeElement</param>
        /// <returns>whether the insertion  succeed</returns>
        internal bool InsertValue(object value, TimeStamp time, ValueInsertRuleEnum insertRule)
        {
            bool isChanged = false;
            return this.InsertValue(value, time, insertRule, false, ref isChanged);
        }

        /// <summary>
        /// 增加新的时间元素
        /// </summary>
        /// <param name="value"></param>
        /// <param name="time"></param>
        /// <param name="insertRule"></param>
        /// <param name="checkChanged"></param>
        /// <param name="changed"></param>
        /// <param name="needCompareArray"></param>
        internal bool InsertValue(object value, TimeStamp time, ValueInsertRuleEnum insertRule, bool checkChanged, ref bool changed, bool needCompareArray=true)
        {
            lock (_samples.SyncRoot)
            {
                bool bChanged = false; //数值是否被改变

                // Once the list holds a single error-time sample, all later writes update it
                // whatever their time, so a static parameter stays static.
                bool bIsError = time.IsError() || (_samples.Count == 1 && _samples.Last().Time.IsError());  // Time is Error, or bufferlist 为1 并且是写0

                if (bIsError)
                {
                    if (_samples.Count == 0)  //空0时间对象都没有时
                    {
                        var dp = new TimeElement<object> { Element = RentIf(value) };
                        _samples.Add(dp);
                        bChanged = true;
                    }
                    else
                    {
                        var last = _samples.Last();     //已经有0时间点了，就做个更新替换罢了。因为每次只会回此一次，所以也没有新增数据，只有更新数据
                        if (!needCompareArray || !Math2.ArrayAwareEquals(last.Element, value))
                        {
                            var oldArray = last.Element as byte[];
                            var newArray = value as byte[];
                            // An equal-length byte array is copied into the existing buffer, so
                            // the stored array object stays the same.
                            if (oldArray != null && newArray != null && oldArray.Length == newArray.Length)
                            {
                                newArray.CopyTo(oldArray, 0);
                            }
                            else
                            {
                                last.Element = RentIf(value);
                            }
                            bChanged = true;
                        }
                    }
                }
                else
                {
                    _samples.Insert(value, time, insertRule, out bChanged);
                }

                if (checkChanged)
                    changed = bChanged;

                return true;
            }
        }

        /// <summary>
        /// A byte array is passed to the byte array cache before it is stored; other values pass
        /// through unchanged.
        /// </summary>
        internal static Object RentIf(Object value)
        {
            if (value is byte[] array)
            {
                ArrayCache.Byte.Take(array);
            }

            return value;
        }

        /// <summary>
        /// 释放内存，并清空时间元素对象
        /// </summary>
        internal void Free()
        {
            lock (_samples.SyncRoot)
            {
                _samples.Clear();
            }
        }

        /// <summary>
        /// 冲刷
        /// </summary>
        internal void Flush()
        {
            lock (_samples.SyncRoot)
            {
                if (_samples.Count > 0)
                {
                    // A static parameter is never flushed.
                    if (!_samples.Last().Time.IsError())
                    {
                        this._samples.Flush(this.RemoveAllOnFlush());
                    }
                }
            }
        }

        /// <summary>
        /// Flushes the after.
        /// </summary>
        /// <param name="time">The time.</param>
        internal void FlushAfter(TimeStamp time, bool keepLast)
        {
            lock (_samples.SyncRoot)
            {
                int k = _samples.Count;
                while (k != 0)
                {
                    k--;
                    if (keepLast && k == _samples.Count - 1)
                    {
                        continue;
                    }

                    if (_samples[k].Time <= time)
                    {
                        break;
                    }

                    if (k == _samples.Count - 1)
                    {
                        _samples.RemoveAt(k);
                    }
                    else
                    {
                        _samples[k].CopyFrom(_samples[k + 1]);
                        _samples.RemoveAt(_samples.Count - 1);
                    }
                    k = _samples.Count;
                }
            }
        }

        internal void RemoveBefore(TimeStamp time)
        {
            lock (_samples.SyncRoot)
            {
                // Keeps the latest sample before time, since it still holds at time. Example:
                // times 1, 2, 3, 5 and time 4 remove 1 and 2, keeping 3 and 5.
                int count = _samples.TakeWhile(timeElement => timeElement.Time < time).Count();
                count--;
                if (count > 0)
                    _samples.RemoveRange(0, count);
            }
        }

        private TimeElement<object> Seek(TimeStamp t)
        {
            lock (_samples.SyncRoot)
            {
                if (_samples.Count == 0)
                {
                    return _dummySample;
                }

                // An error time returns the newest sample.
                if (t.IsError())
                {
                    return _samples.Last();
                }
                return _samples.At(t);
            }
        }
        private IReadableList<TimeElement<T>> Seek<T>(TimeInterval timeInterval)
        {
            lock (_samples.SyncRoot)
            {
                var res = new Alsaren.Collections.VList<TimeElement<T>>();
                foreach (var data in _samples)
                {
                    // Both ends are inclusive; a sample whose element is not of type T throws on
                    // the cast.
                    if (data.Time >= timeInterval.Start && data.Time <= timeInterval.End)
                    {
                        res.Add(new TimeElement<T>((T)data.Element, data.Time));
                    }
                }
                return res;
            }
        }
        public override string ToString()
        {
            return $"({this.Name}, type:{this.Type})";
        }
    }
}
