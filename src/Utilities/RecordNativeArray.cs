using System;

namespace Alsaren.DataManager.Utilities
{
    /// <summary>
    /// A native buffer stored as a record parameter. Copies of the parameter clone the bytes.
    /// </summary>
    public class RecordNativeArray : NativeArray, ILargeElement, ICloneable
    {
        public RecordNativeArray(int length) : base(length)
        {
        }

        public void Free()
        {
            Dispose();
        }

        public object Clone()
        {
            RecordNativeArray copy = new RecordNativeArray((int)Length);
            Memory.NativeMemory.Copy(copy.Start, Start, Length);
            return copy;
        }
    }
}
