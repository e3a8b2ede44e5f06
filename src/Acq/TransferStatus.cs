namespace Alsaren.DataManager.Acq
{
    public enum TimeoutMode
    {
        Immediate = 0,
        /// <summary>
        /// Matches the usual infinite-timeout value of -1.
        /// </summary>
        Forever = -1
    }

    public enum TransferStatus
    {
        /// <summary>
        /// Negative values are failures; Good treats only Ok as success.
        /// </summary>
        ErrorInReceive = -2,
        Failed = -1,
        Ok = 0,
        StopFrameProcessing = 1, // No sent data and renders just showing data
        Stop = 2 // No sent data
    }
}
