using System;
using Alsaren.Acq;

namespace Alsaren.DataManager
{
    /// <summary>
    /// An error raised by the data layer.
    /// </summary>
    public class DMException : Exception
    {
        public DMException(string message) : base(message)
        {
        }

        /// <summary>
        /// Message: the error, then the arguments, e.g. "TheClientCanOnlyBeConnectToOneServer: 5, 7".
        /// </summary>
        public DMException(ApiError error, params object[] args)
            : base(args == null || args.Length == 0 ? error.ToString() : error + ": " + string.Join(", ", args))
        {
        }
    }
}
