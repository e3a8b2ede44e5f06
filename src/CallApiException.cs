/*
 * Exception for failed calls, whose message is the formatted text prefixed with "Call: ".
 */
using System;

namespace Alsaren.DataManager
{
    /// <summary>
    /// 接口调用异常
    /// </summary>
    public class CallApiException : Exception
    {
        public CallApiException(string format, params object[] args) : base(string.Format("Call: " + format, args))
        { }
    }
}
