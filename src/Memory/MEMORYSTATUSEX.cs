namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// Memory status of the machine in bytes, the fields of the Win32 structure that the callers read.
    /// </summary>
    public struct MEMORYSTATUSEX
    {
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullAvailVirtual;
    }
}
