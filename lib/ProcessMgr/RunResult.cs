namespace ProcessMgr
{
    /// <summary>
    /// Result of running a process-unit call; errors are negative, as in ParamResult.
    /// </summary>
    public enum RunResult
    {
        PROCESS_OK = 0,
        RUN_ERROR = unchecked((int)0x80000010),
    }
}
