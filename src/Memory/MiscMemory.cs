using System;
using System.Runtime.InteropServices;

namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// Loose native blocks, freed by VCL_AlsarenMemoryDeallocate. File and line name the caller.
    /// </summary>
    public static class MiscMemory
    {
        public static IntPtr VCL_AlsarenMemoryAllocate(string file, int line, int size)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size), $"{file}:{line}");
            return Marshal.AllocHGlobal(Math.Max(size, 1));
        }

        public static void VCL_AlsarenMemoryDeallocate(IntPtr address)
        {
            if (address != IntPtr.Zero) Marshal.FreeHGlobal(address);
        }
    }
}
