using System;

namespace Alsaren.DataTypes
{
    /// <summary>
    /// One trace (ECG) sample: the trace value and the two values that follow it in the sample.
    /// </summary>
    [Serializable]
    public struct TraceDataInfo
    {
        public TraceDataInfo(short value, short value1, short value2)
        {
            Value = value;
            Value1 = value1;
            Value2 = value2;
        }

        public short Value { get; private set; }

        public short Value1 { get; private set; }

        public short Value2 { get; private set; }
    }
}
