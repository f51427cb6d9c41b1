// Stand-in for the program's ADLX binding (the AMD driver interface for clocks, voltage, power
// limit and fans). A real binding would far outgrow its callers; this one holds only the members
// they use, supports nothing, and every query fails as if no AMD driver were present.
namespace CpuTool.Overclock.OC
{
    public sealed class AmdGpuControl
    {
        private const string Unavailable = "AMD driver interface (ADLX) is not available in this build.";

        public bool SupportsCoreTuning => false;

        public bool SupportsMemoryTuning => false;

        public bool SupportsPowerTuning => false;

        public bool SupportsVoltageTuning => false;

        public bool SupportsFanTuning => false;

        public bool IsInitialStateCaptured => false;

        public bool IsManualFanControlEnabled => false;

        public int MinimumVoltageOffsetMillivolts => 0;

        public int MaximumVoltageOffsetMillivolts => 0;

        public int MinimumFanSpeedPercent => 0;

        public int MaximumFanSpeedPercent => 0;

        public bool TryGetCoreMaxFrequencyRange(out int current, out int minimum, out int maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetMemoryMaxFrequencyRange(out int current, out int minimum, out int maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetPowerLimitRange(out int current, out int minimum, out int maximum, out string message)
        {
            current = minimum = maximum = 0;
            return Fail(out message);
        }

        public bool TryGetDefaultCoreFrequency(out int frequency)
        {
            frequency = 0;
            return false;
        }

        public bool TryGetDefaultMemoryFrequency(out int frequency)
        {
            frequency = 0;
            return false;
        }

        public bool TryDetectVoltageControlType(out int currentOffset, out string message)
        {
            currentOffset = 0;
            return Fail(out message);
        }

        public bool TryGetFanTuningInfo(out string message) => Fail(out message);

        public bool TrySetFanSpeedPercent(int percent, out string message) => Fail(out message);

        public bool TryRestoreDefaultFanControl(out string message) => Fail(out message);

        public bool TryRestoreDefaultVoltage(out string message) => Fail(out message);

        public bool TryRestoreInitialState(out string message) => Fail(out message);

        private static bool Fail(out string message)
        {
            message = Unavailable;
            return false;
        }
    }
}
