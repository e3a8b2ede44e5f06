namespace ProcessMgr
{
    /// <summary>
    /// Tests on ParamResult codes.
    /// </summary>
    public static class ResultCheck
    {
        /// <summary>
        /// True for OK and the success flags, false for the (negative) error codes.
        /// </summary>
        public static bool SUCCEEDED(ParamResult result)
        {
            return (int)result >= 0;
        }

        /// <summary>
        /// True when every bit of code is set in result.
        /// </summary>
        public static bool ReturnCodeSet(ParamResult result, ParamResult code)
        {
            return (result & code) == code;
        }
    }
}
