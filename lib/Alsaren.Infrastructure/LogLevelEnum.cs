namespace Alsaren.Infrastructure
{
    /// <summary>
    /// Log levels, from the fewest messages to the most; a message is written when its level is
    /// at most Logger.LogLevel.
    /// </summary>
    public enum LogLevelEnum
    {
        None,
        Error,
        Warning,
        Info,
        Debug,
        Verbose
    }
}
