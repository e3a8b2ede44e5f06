/*
 * Holds the geometry parameters of one mode record: Frequency as a single double, and DepthWindow
 * and DrawingWindow as double arrays. Update converts each incoming value and either replaces a
 * simple value or inserts it into a time-indexed series stamped with the owner's current time.
 * CopyParameters copies every parameter position by position from another collection, along with
 * its callback id.
 */
using System;
using System.Linq;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.Infrastructure.Collections;

namespace Alsaren.DataManager.Modes
{
    public class GeometryParamCollection
    { 
        internal int AcqCallbackId { get; set;}

        private readonly ModeRecord _owner;
        private readonly NamedList<RecordParams, BuiltInParameter> _params;

        public GeometryParamCollection(ModeRecord owner)
        {
            _owner = owner;
            _params = new NamedList<RecordParams, BuiltInParameter>();

            ParameterMeta meta = ParameterMeta.Create<double>(RecordParams.Frequency, true, false);
            _params.Add(new BuiltInParameter(meta));

            meta = ParameterMeta.Create<double[]>(RecordParams.DepthWindow, true, false);
            _params.Add(new BuiltInParameter(meta));

            meta = ParameterMeta.Create<double[]>(RecordParams.DrawingWindow, true, false);
            _params.Add(new BuiltInParameter(meta));
        }

        /// <summary>
        /// Linear search by name; returns null for any name outside the three built-ins.
        /// </summary>
        public BuiltInParameter GetParamter(RecordParams name)
        {
            return _params.FirstOrDefault(x => x.Name == name);
        }

        internal IReadableList<BuiltInParameter> GetAllParameters()
        {
            return new NotificationList<BuiltInParameter>(_params);
        }

        public void FlushParameters()
        {
            foreach(BuiltInParameter param in _params)
            {
                param.Flush();
            }
        }

        public void CopyParameters(GeometryParamCollection from, TimeInterval interval)
        {
            // The callback id is copied before the count check, so it changes even when the copy
            // then throws. Both lists are built only by the constructor, so index i names the same
            // parameter on each side.
            AcqCallbackId = from.AcqCallbackId;
            if (from._params.Count != _params.Count)
            {
                throw new InvalidOperationException("CopyParameters failed, _params count not match.");
            }

            for (int i = 0; i < _params.Count; ++i)
            {
                if (_params[i].IsSimple)
                {
                    _params[i].Value = from._params[i].Value;
                }
                else
                {
                    // A series parameter is freed before the source's values within interval are
                    // copied in.
                    _params[i].Free();
                    _params[i].CopyFrom(from._params[i], interval);
                }
            }
        }

        public void Update(RecordParams name, object value, TimeStamp time)
        {
            // Names not in the collection are ignored without error.
            var param = _params.TryGetItem(name);
            if (param != null)
            {
                // Conversion to the declared type is attempted unless that type is EmptyType; a
                // value that cannot convert raises ArgumentException naming the parameter, the
                // value and the expected type.
                if(param.Type != EmptyType.Type)
                {
                    if(!VarParam.TryConvert(ref value, param.Type))
                    {
                        throw new ArgumentException(string.Format("Invalid type. ({0}:{1}:{2}). expect type:{3}", name, value, VarParam.VType(value), param.Type));
                    }
                }

                bool valueChanged = false;
                if (param.IsSimple)
                {
                    valueChanged = !VarParam.AreEqual(param.Value, value);
                    if (valueChanged)
                    {
                        param.Value = value;
                    }
                }
                else
                {
                    // A LastTime stamp is replaced by the owner's current time, or by Zero while
                    // that time is still First, so the inserted sample gets a concrete position.
                    if (time.IsLast())
                    {
                        var time0 = _owner.CurrentTime;
                        if (time0.IsFirst())
                            time0 = TimeStamp.Zero;

                        time = time0;
                    }

                    param.InsertValue(value, time, ValueInsertRuleEnum.RemoveEqual, true, ref valueChanged, true);
                }
            }
        }
    }
}
