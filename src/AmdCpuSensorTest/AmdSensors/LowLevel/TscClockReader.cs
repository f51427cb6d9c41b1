using System;
using System.Runtime.Intrinsics.X86;
using Microsoft.Win32;

namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    /// <summary>
    /// The rate of the time stamp counter. .NET exposes no RDTSC, so the counter is not timed here:
    /// the rate comes from the processor itself where it reports one, else from Windows.
    /// </summary>
    public static class TscClockReader
    {
        private const int TSC_CRYSTAL_LEAF = 0x15;
        private const string PROCESSOR_KEY = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

        public static bool TryGetTscFrequencyMHz(out double frequencyMHz)
        {
            frequencyMHz = 0.0;
            if (!X86Base.IsSupported)
                return false;

            // Leaf 15h gives the exact rate as crystal Hz × EBX / EAX, but only where the processor
            // reports both the ratio and the crystal. AMD processors do not have this leaf.
            if (X86Base.CpuId(0, 0).Eax >= TSC_CRYSTAL_LEAF)
            {
                (int denominator, int numerator, int crystalHz, _) = X86Base.CpuId(TSC_CRYSTAL_LEAF, 0);
                if (denominator != 0 && numerator != 0 && crystalHz != 0)
                {
                    frequencyMHz = (double)crystalHz * numerator / denominator / 1_000_000.0;
                    return true;
                }
            }

            // Windows measures the processor clock at boot and keeps it, in whole MHz, as ~MHz.
            // The TSC of these processors counts at that nominal rate.
            if (!OperatingSystem.IsWindows())
                return false;

            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(PROCESSOR_KEY);
            if (key?.GetValue("~MHz") is int megahertz && megahertz > 0)
            {
                frequencyMHz = megahertz;
                return true;
            }

            return false;
        }
    }
}
