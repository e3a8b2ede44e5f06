using System;
using System.Runtime.InteropServices;

namespace Alsaren.ProcessUnits.DisplayLib
{
    /// <summary>
    /// A colour look-up table in native memory: one 32-bit pixel (BGRA) per sample value, read by
    /// the scan converter at Address.
    /// </summary>
    public class ColorTable : IDisposable
    {
        private IntPtr _address;

        public ColorTable(int[] colors)
        {
            Length = colors.Length;
            _address = Marshal.AllocHGlobal(Length * sizeof(int));
            Marshal.Copy(colors, 0, _address, Length);
        }

        ~ColorTable()
        {
            Dispose();
        }

        public IntPtr Address => _address;

        /// <summary>Number of entries.</summary>
        public int Length { get; }

        public void Dispose()
        {
            if (_address != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_address);
                _address = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }
    }
}
