// Stand-in for the program's NVAPI binding (the NVIDIA driver interface for clocks, voltage,
// power limit and fans). A real binding would far outgrow its callers; this one holds only the
// members they use, and every query fails as if no NVIDIA driver were present.
namespace CpuTool.Overclock.OC
{
    public sealed class NvidiaGpuControl
    {
        private const string Unavailable = "NVIDIA driver interface (NVAPI) is not available in this build.";

        public uint FanCount => 0;

        public bool SupportsVoltageBoost => false;

        public bool SupportsVfCurveVoltageOffset => false;

        public bool TryGetVoltage(out int current, out int minimum, out int maximum, out bool isVoltageBoostControl, out string message)
        {
            current = minimum = maximum = 0;
            isVoltageBoostControl = false;
            return Fail(out message);
        }

        public bool TryGetCoreOffsetRange(out int current, out int minimum, out int maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetMemoryOffsetRange(out int current, out int minimum, out int maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetPowerLimit(out uint current, out uint minimum, out uint maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetFanCount(out uint fanCount, out string message)
        {
            fanCount = 0;
            return Fail(out message);
        }

        public bool TrySetFanSpeed(uint fanIndex, uint percent, out string message) => Fail(out message);

        public bool TrySetFanSpeedRuntime(uint fanIndex, uint percent, out string message) => Fail(out message);

        public bool TryRestoreAllFansAuto(out string message) => Fail(out message);

        public bool TryRestoreInitialState(out string message) => Fail(out message);

        private static bool Fail(out string message)
        {
            message = Unavailable;
            return false;
        }
    }
}
