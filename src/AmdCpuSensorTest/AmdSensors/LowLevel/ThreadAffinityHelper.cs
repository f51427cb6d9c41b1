using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    /// <summary>
    /// Runs code on one logical processor, for reads that see only the processor they run on.
    /// </summary>
    public static class ThreadAffinityHelper
    {
        /// <summary>
        /// Returns false without running the action when the thread cannot be pinned: off Windows,
        /// or for a processor outside the affinity mask. Exceptions from the action propagate after
        /// the previous mask is restored.
        /// </summary>
        public static bool TryRunOnLogicalProcessor(int logicalProcessor, Action action)
        {
            if (!OperatingSystem.IsWindows() ||
                logicalProcessor < 0 ||
                logicalProcessor >= IntPtr.Size * 8)
            {
                return false;
            }

            // The managed thread must stay on this OS thread while its mask is changed.
            Thread.BeginThreadAffinity();
            try
            {
                IntPtr thread = GetCurrentThread();
                UIntPtr previousMask = SetThreadAffinityMask(thread, (UIntPtr)(1UL << logicalProcessor));

                // Zero means the mask was refused, for example a processor this process may not use.
                if (previousMask == UIntPtr.Zero)
                    return false;

                try
                {
                    // Windows reschedules the calling thread onto an allowed processor when the
                    // new mask excludes the one it is on, so the action already runs there.
                    action();
                }
                finally
                {
                    SetThreadAffinityMask(thread, previousMask);
                }

                return true;
            }
            finally
            {
                Thread.EndThreadAffinity();
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        private static extern UIntPtr SetThreadAffinityMask(IntPtr thread, UIntPtr threadAffinityMask);
    }
}
