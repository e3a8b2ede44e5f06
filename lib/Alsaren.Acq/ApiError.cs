namespace Alsaren.Acq
{
    /// <summary>
    /// Errors of the acquisition interface.
    /// </summary>
    public enum ApiError
    {
        None = 0,
        TheClientCanOnlyBeConnectToOneServer = 1
    }
}
