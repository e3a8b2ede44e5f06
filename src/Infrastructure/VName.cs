using System;

namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Converts parameter names between RecordParams and text.
    /// </summary>
    public static class VName
    {
        /// <summary>
        /// The member name, or the number for a value without a name.
        /// </summary>
        public static string ToDesc(this RecordParams name)
        {
            return name.ToString();
        }

        /// <summary>
        /// Name and number, for log lines, e.g. "FrameRate(231)".
        /// </summary>
        public static string ToDebug(this RecordParams name)
        {
            return string.Format("{0}({1})", name, (int)name);
        }

        /// <summary>
        /// Parses a member name or a number (as VRD files store them). Text that is neither gives
        /// B_UnkownParameter.
        /// </summary>
        public static RecordParams ToEnum(string name)
        {
            RecordParams result;
            if (!string.IsNullOrEmpty(name) && Enum.TryParse(name.Trim(), false, out result))
                return result;
            return RecordParams.B_UnkownParameter;
        }
    }
}
