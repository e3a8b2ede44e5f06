/*
 * Pairs a payload with a TransferStatus; Good is true only for Ok, and the shared Dummy instance
 * carries default data marked ErrorInReceive.
 */
namespace Alsaren.DataManager.Acq
{
    public class DataStatus<T>
    {
        public T Data { get; private set; }

        public TransferStatus Status { get; private set; }

        public DataStatus(T data, TransferStatus status = TransferStatus.Ok)
        {
            Data = data;
            Status = status;
        }

        public bool Good()
        {
            return Status == TransferStatus.Ok;
        }
        internal static readonly DataStatus<T> Dummy = new DataStatus<T>(default(T), TransferStatus.ErrorInReceive);
    }
}
