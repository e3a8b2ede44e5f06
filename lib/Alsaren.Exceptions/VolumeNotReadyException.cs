using System;

namespace Alsaren.Exceptions
{
    /// <summary>
    /// Thrown when a record is stored while its 3D volume data is not there yet.
    /// </summary>
    public class VolumeNotReadyException : Exception
    {
        public VolumeNotReadyException(string message)
            : base(message)
        {
        }
    }
}
