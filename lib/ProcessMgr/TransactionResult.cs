namespace ProcessMgr
{
    /// <summary>
    /// Result of a process-unit transaction step.
    /// </summary>
    public enum TransactionResult
    {
        OK = 0,
    }
}
