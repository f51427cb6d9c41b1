using System;
using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    /// <summary>
    /// MSR and PCI configuration reads through the WinRing0 driver DLL. Where the DLL or its driver
    /// is missing, IsAvailable is false and every read fails without throwing.
    /// </summary>
    public sealed class WinRing0PciAccess : IDisposable
    {
        // GetDllStatus returns this when the driver is loaded and usable.
        private const uint OLS_DLL_NO_ERROR = 0;

        private readonly bool _is64Bit = Environment.Is64BitProcess;

        public bool IsAvailable { get; private set; }

        public WinRing0PciAccess()
        {
            try
            {
                if (!InitializeOls())
                    return;

                if (GetDllStatus() != OLS_DLL_NO_ERROR)
                {
                    DeinitializeOls();
                    return;
                }

                IsAvailable = true;
            }
            catch (Exception exception) when (
                exception is DllNotFoundException ||
                exception is EntryPointNotFoundException ||
                exception is BadImageFormatException)
            {
                IsAvailable = false;
            }
        }

        public bool TryReadOnLogicalProcessor(uint msr, int logicalProcessor, out uint eax, out uint edx)
        {
            eax = 0;
            edx = 0;

            // The affinity mask has one bit per logical processor. A shift past its width would
            // wrap around and read on the wrong processor.
            if (!IsAvailable || logicalProcessor < 0 || logicalProcessor >= IntPtr.Size * 8)
                return false;

            UIntPtr mask = (UIntPtr)(1UL << logicalProcessor);
            return _is64Bit
                ? Native64.RdmsrTx(msr, out eax, out edx, mask)
                : Native32.RdmsrTx(msr, out eax, out edx, mask);
        }

        /// <summary>
        /// pciAddress is WinRing0's bus/device/function encoding: bus in bits 8-15, device in bits
        /// 3-7, function in bits 0-2.
        /// </summary>
        public bool TryReadPciConfigDword(uint pciAddress, uint register, out uint value)
        {
            value = 0;
            if (!IsAvailable)
                return false;

            return _is64Bit
                ? Native64.ReadPciConfigDwordEx(pciAddress, register, out value)
                : Native32.ReadPciConfigDwordEx(pciAddress, register, out value);
        }

        public void Dispose()
        {
            // Only a successful initialization is undone, once.
            if (!IsAvailable)
                return;

            IsAvailable = false;
            DeinitializeOls();
        }

        private bool InitializeOls() =>
            _is64Bit ? Native64.InitializeOls() : Native32.InitializeOls();

        private uint GetDllStatus() =>
            _is64Bit ? Native64.GetDllStatus() : Native32.GetDllStatus();

        private void DeinitializeOls()
        {
            if (_is64Bit)
                Native64.DeinitializeOls();
            else
                Native32.DeinitializeOls();
        }

        // WinRing0 ships one DLL per process bitness, with the same exports.
        private static class Native64
        {
            private const string DLL = "WinRing0x64.dll";

            [DllImport(DLL)]
            public static extern bool InitializeOls();

            [DllImport(DLL)]
            public static extern void DeinitializeOls();

            [DllImport(DLL)]
            public static extern uint GetDllStatus();

            [DllImport(DLL)]
            public static extern bool RdmsrTx(uint index, out uint eax, out uint edx, UIntPtr threadAffinityMask);

            [DllImport(DLL)]
            public static extern bool ReadPciConfigDwordEx(uint pciAddress, uint regAddress, out uint value);
        }

        private static class Native32
        {
            private const string DLL = "WinRing0.dll";

            [DllImport(DLL)]
            public static extern bool InitializeOls();

            [DllImport(DLL)]
            public static extern void DeinitializeOls();

            [DllImport(DLL)]
            public static extern uint GetDllStatus();

            [DllImport(DLL)]
            public static extern bool RdmsrTx(uint index, out uint eax, out uint edx, UIntPtr threadAffinityMask);

            [DllImport(DLL)]
            public static extern bool ReadPciConfigDwordEx(uint pciAddress, uint regAddress, out uint value);
        }
    }
}
