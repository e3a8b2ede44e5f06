/*
 * Carries one acquisition parameter update to event handlers: its category and name, the new value
 * as an untyped object, the time stamp it applies to, and the id of the acquisition callback
 * behind it.
 */
using System;

using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Data;

namespace Alsaren.DataManager.Modes
{
    public class AcqParamUpdateEventArgs : EventArgs
    {
        public AcqParamUpdateEventArgs(ParamCategoryEnum category, RecordParams name,
           object value, TimeStamp time, int acqCallbackId)
        {
            Category = category;
            Name = name;
            Value = value;
            Time = time;
            AcqCallbackId = acqCallbackId;
        }

        public ParamCategoryEnum Category { get; private set; }
        public RecordParams Name { get; private set; }
        public object Value { get; private set; }
        public TimeStamp Time { get; private set; }
        public int AcqCallbackId { get; private set; }
    }
}
