using System;

namespace Alsaren.DataManager.Modes.Trace
{
    public partial class TraceRecord
    {
        /// <summary>
        /// Reads the raw sample of the channel in the vector and returns its bits under the trigger
        /// mask maskNo: non-zero marks a trigger point.
        /// </summary>
        private short CalculateTrig(int channel, IntPtr array, int maskNo)
        {
            unsafe
            {
                short val = ((short*)array.ToPointer())[channel];
                return (short)(val & GetTrigMask(maskNo));
            }
        }
    }
}
