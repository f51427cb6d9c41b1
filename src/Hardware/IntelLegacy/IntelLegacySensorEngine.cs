using System;
using System.Diagnostics;
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace CpuTool.Hardware.IntelLegacy
{
    /// <summary>
    /// Reads Intel temperatures, package power and clock straight from the MSRs through WinRing0,
    /// polling on a background thread. Nothing is published before the first poll ends.
    /// </summary>
    public sealed class IntelLegacySensorEngine : IDisposable
    {
        private const uint IA32_THERM_STATUS = 0x19C;
        private const uint IA32_TEMPERATURE_TARGET = 0x1A2;
        private const uint IA32_PACKAGE_THERM_STATUS = 0x1B1;
        private const uint IA32_PERF_STATUS = 0x198;
        private const uint MSR_RAPL_POWER_UNIT = 0x606;
        private const uint MSR_PKG_ENERGY_STATUS = 0x611;

        // The ratio in IA32_PERF_STATUS multiplies a 100 MHz bus clock.
        private const double BUS_CLOCK_MHZ = 100.0;

        private readonly int _logicalProcessorCount;
        private WinRing0PciAccess? _access;
        private SensorPoller<IntelLegacySensorSnapshot>? _poller;

        private int _tjMax;
        // Null when the processor has no RAPL, which leaves PackagePowerW null.
        private double? _energyUnitJoules;
        private uint? _lastEnergyCount;
        private long _lastEnergyTimestamp;

        public IntelLegacySensorEngine(int logicalProcessorCount)
        {
            _logicalProcessorCount = logicalProcessorCount;
        }

        /// <summary>
        /// Returns false when WinRing0 is unavailable or TjMax cannot be read, since every
        /// temperature is an offset below it.
        /// </summary>
        public bool Start()
        {
            _access = new WinRing0PciAccess();
            if (_access.TryReadOnLogicalProcessor(IA32_TEMPERATURE_TARGET, 0, out uint target, out _))
                _tjMax = (int)((target >> 16) & 0xFF);

            if (_tjMax == 0)
            {
                _access.Dispose();
                _access = null;
                return false;
            }

            // Energy is counted in units of 1/2^ESU joules, ESU being bits 8-12.
            if (_access.TryReadOnLogicalProcessor(MSR_RAPL_POWER_UNIT, 0, out uint units, out _))
                _energyUnitJoules = 1.0 / (1 << (int)((units >> 8) & 0x1F));

            // A fresh snapshot each poll, so a failed read shows as null instead of the previous
            // poll's value.
            WinRing0PciAccess access = _access;
            _poller = new SensorPoller<IntelLegacySensorSnapshot>("Intel legacy sensors", () => Read(access));
            return true;
        }

        public bool TryGetLatestSnapshot(out IntelLegacySensorSnapshot? snapshot)
        {
            snapshot = _poller?.Latest;
            return snapshot != null;
        }

        private IntelLegacySensorSnapshot Read(WinRing0PciAccess access)
        {
            IntelLegacySensorSnapshot snapshot = new IntelLegacySensorSnapshot();

            // Every logical processor is read, and each pair goes into one entry (see
            // PhysicalCoreTemperaturesC), so no core is missed with or without hyper-threading.
            for (int logical = 0; logical < _logicalProcessorCount; logical++)
            {
                if (logical % 2 == 0)
                    snapshot.PhysicalCoreTemperaturesC.Add(null);

                double? temperature = ReadTemperature(access, IA32_THERM_STATUS, logical);
                int core = logical / 2;
                snapshot.PhysicalCoreTemperaturesC[core] = Higher(snapshot.PhysicalCoreTemperaturesC[core], temperature);
                snapshot.CoreMaxTemperatureC = Higher(snapshot.CoreMaxTemperatureC, temperature);

                // A ratio of zero is no reading.
                if (access.TryReadOnLogicalProcessor(IA32_PERF_STATUS, logical, out uint perf, out _) &&
                    ((perf >> 8) & 0xFF) != 0)
                {
                    snapshot.MaxCoreClockMHz = Higher(snapshot.MaxCoreClockMHz, ((perf >> 8) & 0xFF) * BUS_CLOCK_MHZ);
                }
            }

            snapshot.PackageTemperatureC = ReadTemperature(access, IA32_PACKAGE_THERM_STATUS, 0);
            snapshot.PackagePowerW = ReadPackagePower(access);
            return snapshot;
        }

        private static double? Higher(double? current, double? candidate)
        {
            return current == null || candidate > current ? candidate : current;
        }

        /// <summary>
        /// The thermal status MSRs hold the distance below TjMax in bits 16-22. The per-core one
        /// is valid only while bit 31 is set; in the package one that bit is reserved and reads 0.
        /// </summary>
        private double? ReadTemperature(WinRing0PciAccess access, uint msr, int logicalProcessor)
        {
            if (!access.TryReadOnLogicalProcessor(msr, logicalProcessor, out uint status, out _) ||
                (msr == IA32_THERM_STATUS && (status & 0x8000_0000) == 0))
            {
                return null;
            }

            return _tjMax - (int)((status >> 16) & 0x7F);
        }

        /// <summary>
        /// The energy counter only grows, so power is its growth since the last poll over the time
        /// between the reads. The first poll only sets the baseline.
        /// </summary>
        private double? ReadPackagePower(WinRing0PciAccess access)
        {
            if (_energyUnitJoules == null ||
                !access.TryReadOnLogicalProcessor(MSR_PKG_ENERGY_STATUS, 0, out uint count, out _))
            {
                return null;
            }

            long now = Stopwatch.GetTimestamp();
            uint? last = _lastEnergyCount;
            double seconds = (double)(now - _lastEnergyTimestamp) / Stopwatch.Frequency;
            _lastEnergyCount = count;
            _lastEnergyTimestamp = now;
            if (last == null || seconds <= 0)
                return null;

            // Unsigned subtraction also gives the right difference across the 32-bit wrap.
            uint consumed = unchecked(count - last.Value);
            return consumed * _energyUnitJoules.Value / seconds;
        }

        public void Dispose()
        {
            // WinRing0 is released only after the poll thread is gone.
            _poller?.Dispose();
            _poller = null;
            _access?.Dispose();
            _access = null;
        }
    }
}
