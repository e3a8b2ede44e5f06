using System;
using System.IO;

namespace Alsaren.DataManager.Memory
{
    /// <summary>
    /// Raw copy, clear and alignment of native memory, and the machine's memory status.
    /// </summary>
    public static class NativeMemory
    {
        private const int Alignment = 8;

        /// <summary>
        /// Copies length bytes from source to destination; overlapping ranges are copied correctly.
        /// </summary>
        public static unsafe void Copy(IntPtr destination, IntPtr source, long length)
        {
            if (length <= 0 || destination == IntPtr.Zero || source == IntPtr.Zero) return;
            System.Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), length, length);
        }

        public static unsafe void MemZero(IntPtr address, long length)
        {
            if (length <= 0 || address == IntPtr.Zero) return;
            System.Runtime.InteropServices.NativeMemory.Clear(address.ToPointer(), (nuint)length);
        }

        /// <summary>
        /// Rounds the address up to the next 8-byte boundary.
        /// </summary>
        public static IntPtr Align(IntPtr address)
        {
            long a = address.ToInt64();
            return new IntPtr((a + Alignment - 1) & ~(long)(Alignment - 1));
        }

        /// <summary>
        /// Total memory as the runtime sees it (the machine's or the container's limit), available
        /// memory from /proc/meminfo on Linux, else from the GC's last memory load.
        /// </summary>
        public static MEMORYSTATUSEX GlobalMemoryStatus()
        {
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            ulong total = (ulong)info.TotalAvailableMemoryBytes;
            ulong available = total - (ulong)Math.Min(info.MemoryLoadBytes, info.TotalAvailableMemoryBytes);
            if (OperatingSystem.IsLinux())
            {
                long kb = ReadMemInfo("MemAvailable:");
                if (kb >= 0) available = Math.Min(total, (ulong)kb * 1024);
            }

            ulong addressSpace = Environment.Is64BitProcess ? 1UL << 47 : 1UL << 31;
            ulong used = (ulong)System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64;
            return new MEMORYSTATUSEX
            {
                ullTotalPhys = total,
                ullAvailPhys = available,
                ullAvailVirtual = used < addressSpace ? addressSpace - used : 0
            };
        }

        private static long ReadMemInfo(string key)
        {
            try
            {
                foreach (string line in File.ReadLines("/proc/meminfo"))
                {
                    if (!line.StartsWith(key, StringComparison.Ordinal)) continue;
                    string[] parts = line.Substring(key.Length).Trim().Split(' ');
                    return long.Parse(parts[0]);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return -1;
        }
    }
}
