/*
 * Carries the DataModelResult code of a failed result check alongside its message, and prints both
 * together with the stack trace.
 */
using Alsaren.DataManager.API;

namespace Alsaren.DataManager
{
    /// <summary>
    /// DataModelResult result 校验异常
    /// </summary>
    public class DMResultVerifyException : DMException
    {
        internal DataModelResult Error { get { return _error; } }
        DataModelResult _error = DataModelResult.GeneralError;

        internal DMResultVerifyException(DataModelResult error, string message = "") : base(message)
        {
            _error = error;
        }

        public override string ToString()
        {
            // Output shape: "Res:<code>, msg:<message>." followed by a CRLF and the stack trace.
            return $"Res:{_error}, msg:{Message}. \r\n{StackTrace}";
        }
    }
}
