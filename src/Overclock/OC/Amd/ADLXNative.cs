using System.Runtime.InteropServices;

namespace CpuTool.Overclock.OC.Amd
{
    /// <summary>
    /// The program's own native bridge to AMD ADLX, HDTeXAdlx.dll, shipped beside the executable
    /// and not built from this repository. Callers handle DllNotFoundException and
    /// EntryPointNotFoundException, as the library may be missing.
    /// </summary>
    internal static class ADLXNative
    {
        // Cdecl, the default for exported C functions; it only matters in a 32-bit process.
        // Returns 0 on success.
        [DllImport("HDTeXAdlx.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int HDTeXAdlxGetGpuHotspotTemperature(out double celsius);
    }
}
