/*
 * Picks CPU and GPU readings out of the LibreHardwareMonitor sensor tree by matching sensor types
 * and names. Small predicates each classify one sensor, such as CPU load, package temperature,
 * fan, pump or board temperatures. The two detection methods gather the sensors of a CPU or GPU,
 * rank candidate names with ordered scoring lambdas and pack the winning values into
 * AmdCpuDetectionResult or AmdGpuDetectionResult. When the caller reports LibreHardwareMonitor
 * readings as incomplete, the two fallback methods start an Intel or AMD legacy sensor engine on
 * first use and then return its latest snapshot. State shared across calls is the computer field
 * and each engine field with its init-attempted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using CpuTool.Hardware.IntelLegacy;
using global::AmdCpuSensorTest.AmdSensors;
using CpuTool.Hardware.AmdLegacy;

namespace CpuTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefers the first GPU that IsIntegratedGpuHardware rejects and otherwise takes the first GPU
    /// of any kind. With an integrated GPU listed before a discrete one, the discrete one is
    /// returned; with only an integrated GPU, that one is returned; with no GPUs, or before
    /// computer is set, the result is null.
    /// </summary>
    private LibreHardwareMonitor.Hardware.IHardware? GetPreferredMonitoringGpu()
    {
        if (computer is null)
        {
            return null;
        }

        var gpus = computer.Hardware.Where(IsGpuHardware).ToList();
        return gpus.FirstOrDefault(gpu => !IsIntegratedGpuHardware(gpu))
            ?? gpus.FirstOrDefault();
    }

    /// <summary>
    /// True only for Load sensors whose name marks a whole-CPU total or package reading.
    /// </summary>
    private static bool IsCpuTotalLoadSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Load)
        {
            return false;
        }

        var name = SensorName(sensor);
        // These exact names are accepted before the exclusion list below runs, so a plain "total"
        // passes even though it says nothing about the CPU.
        if (name is "cpu total" or "total cpu" or "total")
        {
            return true;
        }

        // Avoid GPU/memory/thread sensors that can outrank the real CPU load.
        if (name.Contains("gpu") ||
            name.Contains("graphics") ||
            name.Contains("d3d") ||
            name.Contains("memory") ||
            name.Contains("thread"))
        {
            return false;
        }

        // Reached only by names that avoided the exclusions, so "cpu package" passes while "gpu
        // package" was already rejected because it contains "gpu".
        return name.Contains("processor total") ||
               name.Contains("cpu package") ||
               name == "package";
    }

    /// <summary>
    /// Matches Temperature sensors by keyword, and the short keys "die" and "ctl" let names like
    /// "cpu die (average)" or "tctl/tdie" through as well.
    /// </summary>
    private static bool IsCpuPackageTempSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "tctl", "tdie", "package", "cpu package", "cpu die", "die", "ccd", "ctl", "cpu temp", "processor temp");
    }

    /// <summary>
    /// A null hardware name is treated as empty, so such a CPU is never taken as Intel.
    /// </summary>
    private static bool IsIntelCpuHardware(LibreHardwareMonitor.Hardware.IHardware hardware)
    {
        return hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu
               && (hardware.Name ?? "").Contains("Intel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null unless the caller reports LibreHardwareMonitor sensors as incomplete and the
    /// CPU is Intel; otherwise it starts the Intel legacy engine on first use and reads its newest
    /// snapshot.
    /// </summary>
    private IntelLegacySensorSnapshot? GetIntelLegacyFallbackSnapshot(
        LibreHardwareMonitor.Hardware.IHardware cpuHardware,
        bool lhmSensorsIncomplete)
    {
        if (!lhmSensorsIncomplete || !IsIntelCpuHardware(cpuHardware))
        {
            return null;
        }

        if (!_intelLegacyFallbackInitAttempted)
        {
            // The flag is set before the attempt, so an engine that throws or fails to start is
            // never tried again and later calls simply return null.
            _intelLegacyFallbackInitAttempted = true;
            try
            {
                _intelLegacySensorEngine = new IntelLegacySensorEngine(Environment.ProcessorCount);
                // An engine whose Start returns false is disposed and dropped at once, so the
                // field holds only an engine that started.
                if (!_intelLegacySensorEngine.Start())
                {
                    _intelLegacySensorEngine.Dispose();
                    _intelLegacySensorEngine = null;
                }
            }
            catch
            {
                _intelLegacySensorEngine?.Dispose();
                _intelLegacySensorEngine = null;
            }
        }

        // A started engine can still have no snapshot ready, in which case the call returns null
        // and the caller keeps its own readings.
        return _intelLegacySensorEngine is not null &&
               _intelLegacySensorEngine.TryGetLatestSnapshot(out var snapshot)
            ? snapshot
            : null;
    }

    /// <summary>
    /// Same start-once pattern as the Intel fallback, but with no vendor check here, so the caller
    /// decides when an AMD CPU needs it.
    /// </summary>
    private AmdCpuSensorSnapshot? GetAmdLegacyFallbackSnapshot(bool lhmSensorsIncomplete)
    {
        if (!lhmSensorsIncomplete)
        {
            return null;
        }

        if (!_amdLegacyFallbackInitAttempted)
        {
            _amdLegacyFallbackInitAttempted = true;
            try
            {
                _amdLegacySensorEngine = new AmdLegacySensorEngine();
                if (!_amdLegacySensorEngine.Start())
                {
                    _amdLegacySensorEngine.Dispose();
                    _amdLegacySensorEngine = null;
                }
            }
            catch
            {
                _amdLegacySensorEngine?.Dispose();
                _amdLegacySensorEngine = null;
            }
        }

        return _amdLegacySensorEngine is not null && _amdLegacySensorEngine.TryGetSnapshot(out var snapshot)
            ? snapshot
            : null;
    }

    /// <summary>
    /// Keeps sensors that have no value, so callers filter with HasUsableSensorValue. Only the
    /// hardware and its direct sub-hardware are read, not deeper levels.
    /// </summary>
    private static void CollectSensors(LibreHardwareMonitor.Hardware.IHardware hardware, List<LibreHardwareMonitor.Hardware.ISensor> destination)
    {
        destination.AddRange(hardware.Sensors);
        foreach (var subHardware in hardware.SubHardware)
        {
            destination.AddRange(subHardware.Sensors);
        }
    }

    private static bool HasUsableSensorValue(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        // A NaN or infinite reading would decide Max and Average, so it counts as no value.
        return sensor.Value is float value && float.IsFinite(value);
    }

    /// <summary>
    /// Returns null for non-CPU hardware or a name without "amd", "ryzen" or "threadripper";
    /// otherwise every field of the result is filled from the CPU and its direct sub-hardware, and
    /// any field can be null when nothing matches.
    /// </summary>
    private static AmdCpuDetectionResult? DetectAmdCpuSensors(LibreHardwareMonitor.Hardware.IHardware cpuHardware)
    {
        if (cpuHardware.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Cpu)
        {
            return null;
        }

        var cpuName = cpuHardware.Name.ToLowerInvariant();
        if (!cpuName.Contains("amd") &&
            !cpuName.Contains("ryzen") &&
            !cpuName.Contains("threadripper"))
        {
            return null;
        }

        var sensors = new List<LibreHardwareMonitor.Hardware.ISensor>();
        CollectSensors(cpuHardware, sensors);

        // Each lookup gets a ranking lambda whose arms are tried top to bottom, so the first test
        // a name passes sets its rank; "tctl/tdie" outranks a separate "tctl" or "tdie" sensor.
        var packageTemperature = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Temperature, name =>
            name == "tctl/tdie" ? 100 :
            name == "tctl" ? 98 :
            name == "tdie" ? 96 :
            name.Contains("cpu package") ? 92 :
            name == "package" ? 90 :
            0);

        // Max over nullable floats gives null for an empty sequence, so a CPU with no core-max
        // sensor leaves coreMaxTemperature null instead of throwing.
        var coreMaxTemperature = sensors
            .Where(sensor => sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
            .Where(HasUsableSensorValue)
            .Where(IsCpuCoreMaxTempSensor)
            .Select(sensor => sensor.Value)
            .Max();

        // Runs only when no usable sensor passed IsCpuCoreMaxTempSensor, and looks again through
        // the ranked lookup with the same keywords.
        if (!coreMaxTemperature.HasValue)
        {
            coreMaxTemperature = (float?)FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Temperature, name =>
                name.Contains("core max") ? 100 :
                name.Contains("max core") ? 98 :
                name.Contains("maximum core") ? 98 :
                name.Contains("cpu max") ? 94 :
                0);
        }

        var packagePower = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Power, name =>
            name.Contains("cpu package") ? 100 :
            name.Contains("cpu power") ? 98 :
            name == "package power" ? 96 :
            name.Contains("processor power") ? 94 :
            name.Contains("ppt") ? 92 :
            name.Contains("total cpu") ? 90 :
            0);

        var totalLoad = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Load, name =>
            name == "cpu total" ? 100 :
            name == "total cpu" ? 98 :
            name.Contains("cpu total") ? 96 :
            name.Contains("processor total") ? 94 :
            0);

        // Without a total load sensor, the mean of all usable per-core loads is used; core loads
        // of 20, 40 and 60 give 40.
        if (!totalLoad.HasValue)
        {
            var coreLoads = sensors
                .Where(sensor => sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Load)
                .Where(HasUsableSensorValue)
                .Where(sensor => SensorName(sensor).Contains("core"))
                .Select(sensor => sensor.Value!.Value)
                .ToArray();

            // Average throws on an empty float array, so the check leaves totalLoad null when no
            // core load sensors exist.
            if (coreLoads.Length > 0)
            {
                totalLoad = coreLoads.Average();
            }
        }

        var coreVoltage = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Voltage, name =>
            name == "cpu core" ? 100 :
            name == "cpu vcore" ? 98 :
            name == "vcore" ? 96 :
            name.Contains("core voltage") ? 94 :
            name.Contains("vddcr cpu") ? 92 :
            name == "cpu" ? 90 :
            0);

        // Takes the fastest core clock, not an average; null when no usable clock name contains
        // "core".
        var highestCoreClock = sensors
            .Where(sensor => sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Clock)
            .Where(HasUsableSensorValue)
            .Where(sensor => SensorName(sensor).Contains("core"))
            .Select(sensor => sensor.Value)
            .Max();

        var busClock = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Clock, name =>
            name.Contains("bus speed") ? 100 :
            name.Contains("bus clock") ? 96 :
            name.Contains("bclk") ? 92 :
            name.Contains("base clock") ? 88 :
            name.Contains("reference clock") ? 86 :
            name.Contains("external clock") ? 84 :
            0);

        // Because arms are checked in order, a name holding several keys gets the earliest one;
        // "l3 cache" matches "cache" first and ranks 96, not the 90 of "l3".
        var cacheClock = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Clock, name =>
            name.Contains("llc") ? 100 :
            name.Contains("ring") ? 98 :
            name.Contains("cache") ? 96 :
            name.Contains("uncore") ? 94 :
            name.Contains("fabric") ? 92 :
            name.Contains("l3") ? 90 :
            name.Contains("nb clock") ? 88 :
            name.Contains("northbridge") ? 86 :
            name.Contains("cpu nb") ? 84 :
            name.Contains("mesh") ? 82 :
            name.Contains("soc clock") ? 80 :
            name.Contains("fclk") ? 78 :
            name.Contains("uclk") ? 76 :
            0);

        var cpuCurrent = FindBestSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Current, name =>
            name.Contains("vr") ? 100 :
            name.Contains("vrm") ? 96 :
            name.Contains("vout") ? 94 :
            name.Contains("iout") ? 92 :
            name.Contains("current") ? 90 :
            name.Contains("icc") ? 88 :
            name.Contains("tdc") ? 84 :
            name.Contains("edc") ? 82 :
            0);

        // Values are stored as found; no unit conversion happens here.
        return new AmdCpuDetectionResult
        {
            PackageTemperature = packageTemperature,
            CoreMaxTemperature = coreMaxTemperature,
            PackagePower = packagePower,
            TotalLoad = totalLoad,
            CoreVoltage = coreVoltage,
            HighestCoreClock = highestCoreClock,
            BusClock = busClock,
            CacheClock = cacheClock,
            CpuCurrent = cpuCurrent
        };
    }

    /// <summary>
    /// Accepts hardware typed GpuAmd or any GPU whose lowercased name contains "amd" or "radeon",
    /// and returns null for the rest.
    /// </summary>
    private static AmdGpuDetectionResult? DetectAmdGpuSensors(LibreHardwareMonitor.Hardware.IHardware gpuHardware)
    {
        // Shadows the class-level CollectSensors: this one walks sub-hardware to every depth and
        // keeps only sensors that report a value.
        static void CollectSensors(LibreHardwareMonitor.Hardware.IHardware hardware, List<LibreHardwareMonitor.Hardware.ISensor> destination)
        {
            destination.AddRange(hardware.Sensors.Where(sensor => sensor.Value.HasValue));
            foreach (var subHardware in hardware.SubHardware)
            {
                CollectSensors(subHardware, destination);
            }
        }

        var gpuName = gpuHardware.Name.ToLowerInvariant();
        if (gpuHardware.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.GpuAmd &&
            !gpuName.Contains("amd") &&
            !gpuName.Contains("radeon"))
        {
            return null;
        }

        var sensors = new List<LibreHardwareMonitor.Hardware.ISensor>();
        CollectSensors(gpuHardware, sensors);

        // Each lookup also passes a range lambda; here only temperatures strictly between -30 and
        // 200 count. Names containing "hot" are kept out of the partial-match arms so a hotspot
        // sensor cannot win as the core temperature.
        var coreTemperature = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Temperature, name =>
            name == "gpu core" ? 100 :
            name == "gpu temperature" ? 98 :
            name == "gpu edge" ? 96 :
            name == "edge temperature" ? 94 :
            name == "edge" ? 92 :
            name.Contains("gpu core") && !name.Contains("hot") ? 90 :
            name.Contains("gpu temperature") && !name.Contains("hot") ? 88 :
            0,
            value => value > -30d && value < 200d);

        // The first arm ranks every memory or VRAM name 0 before any hotspot test runs, so "memory
        // hot spot" can never be taken as the GPU hotspot.
        var hotSpotTemperature = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Temperature, name =>
            name.Contains("memory") || name.Contains("vram") ? 0 :
            name == "gpu hot spot" || name == "gpu hotspot" ? 100 :
            name == "hot spot" || name == "hotspot" ? 98 :
            name.Contains("gpu") && name.Contains("hot spot") ? 96 :
            name.Contains("gpu") && name.Contains("hotspot") ? 95 :
            name.Contains("junction temperature") || name == "junction" ? 85 :
            0,
            value => value > -30d && value < 220d);

        var memoryTemperature = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Temperature, name =>
            name == "gpu memory junction" ? 100 :
            name == "memory junction" ? 98 :
            name == "gpu memory" ? 96 :
            name == "gpu memory temperature" ? 95 :
            name == "memory temperature" ? 92 :
            name == "vram temperature" ? 90 :
            name.Contains("memory") && name.Contains("junction") ? 88 :
            name.Contains("gpu memory") ? 85 :
            name.Contains("vram") ? 82 :
            0,
            value => value > -30d && value < 220d);

        // Accepts loads from 0 up to 100.5, so a reading slightly above 100, such as 100.3, still
        // counts.
        var totalLoad = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Load, name =>
            name == "gpu core" ? 100 :
            name == "gpu" ? 98 :
            name == "graphics" ? 96 :
            name == "d3d 3d" ? 90 :
            name.Contains("render") && !name.Contains("memory") ? 80 :
            0,
            value => value >= 0d && value <= 100.5d);

        // Full-board names rank highest, and ASIC or chip power only act as lower-ranked matches
        // because they can cover part of the board.
        var boardPower = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Power, name =>
            name == "gpu total board power" || name == "total board power" ? 100 :
            name == "gpu board power" || name == "board power" ? 98 :
            name == "gpu package power" ? 96 :
            name == "total graphics power" ? 94 :
            name == "graphics power" ? 90 :
            name == "gpu power" ? 88 :
            name.Contains("total board") ? 86 :
            name.Contains("board power") ? 84 :
            name.Contains("package power") ? 80 :
            name.Contains("asic power") ? 60 :
            name.Contains("chip power") ? 50 :
            0,
            value => value >= 0d && value < 2000d);

        // Partial matches skip names containing "effective", so only the plain core clock names
        // rank there.
        var coreClock = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Clock, name =>
            name == "gpu core" ? 100 :
            name == "gpu core clock" ? 98 :
            name == "graphics clock" ? 96 :
            name == "core clock" ? 92 :
            name.Contains("gpu core") && !name.Contains("effective") ? 88 :
            name.Contains("graphics") && !name.Contains("effective") ? 84 :
            0,
            value => value >= 0d && value < 10000d);

        var memoryClock = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Clock, name =>
            name == "gpu memory" ? 100 :
            name == "gpu memory clock" ? 98 :
            name == "memory clock" ? 95 :
            name == "vram clock" ? 92 :
            name.Contains("gpu memory") && !name.Contains("effective") ? 88 :
            name.Contains("memory clock") && !name.Contains("effective") ? 85 :
            0,
            value => value >= 0d && value < 30000d);

        // Only values above 0 and below 5 are accepted for the core voltage.
        var coreVoltage = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Voltage, name =>
            name == "gpu core" ? 100 :
            name == "gpu core voltage" ? 98 :
            name == "vddc" ? 96 :
            name == "gpu voltage" ? 92 :
            name == "graphics voltage" ? 90 :
            name.Contains("gpu core") && name.Contains("voltage") ? 88 :
            name.Contains("vddc") ? 86 :
            0,
            value => value > 0d && value < 5d);

        // Tries to find the first fan: "gpu fan 1" ranks 98, while a partial "gpu fan 2" gets 0
        // from the arm that rejects any "2".
        var fanRpm = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Fan, name =>
            name == "gpu fan" || name == "gpu" ? 100 :
            name == "gpu fan 1" || name == "gpu fan #1" ? 98 :
            name == "fan 1" || name == "fan #1" ? 92 :
            name.Contains("gpu fan") && !name.Contains("2") && !name.Contains("#2") ? 88 :
            name == "fan" ? 80 :
            0,
            value => value >= 0d && value < 20000d);

        // Uses the same name ranking as fanRpm but reads Control sensors, with 0 to 100.5 as the
        // accepted range.
        var fanPercent = FindBestValidSensorValue(sensors, LibreHardwareMonitor.Hardware.SensorType.Control, name =>
            name == "gpu fan" || name == "gpu" ? 100 :
            name == "gpu fan 1" || name == "gpu fan #1" ? 98 :
            name == "fan 1" || name == "fan #1" ? 92 :
            name.Contains("gpu fan") && !name.Contains("2") && !name.Contains("#2") ? 88 :
            name == "fan" ? 80 :
            0,
            value => value >= 0d && value <= 100.5d);

        return new AmdGpuDetectionResult
        {
            CoreTemperature = coreTemperature,
            MemoryTemperature = memoryTemperature,
            HotSpotTemperature = hotSpotTemperature,
            TotalLoad = totalLoad,
            BoardPower = boardPower,
            CoreClock = coreClock,
            MemoryClock = memoryClock,
            CoreVoltage = coreVoltage,
            FanRpm = fanRpm,
            FanPercent = fanPercent
        };
    }

    /// <summary>
    /// Used both as a filter in DetectAmdCpuSensors and as a plain predicate; it checks only type
    /// and name, not whether a value exists.
    /// </summary>
    private static bool IsCpuCoreMaxTempSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "core max", "max core", "maximum core", "cpu max");
    }

    /// <summary>
    /// True for per-core temperatures such as "core #1" or "ccd1 (tdie)"? no: any name with "tdie"
    /// is rejected, as are names with "distance", "average" or "max", so "core #1 distance to
    /// tjmax" and "core max" fail while "core #1" passes. Sensors with no value are rejected.
    /// </summary>
    private static bool IsCpuCoreTempSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature || sensor.Value is null)
        {
            return false;
        }

        var name = SensorName(sensor);
        if (name.Contains("distance") || name.Contains("average") || name.Contains("max") ||
            name.Contains("tctl") || name.Contains("tdie"))
        {
            return false;
        }

        return name.Contains("core") || name.Contains("p core") || name.Contains("e core") || name.Contains("cpu core") || name.Contains("ccd");
    }

    /// <summary>
    /// Scores every Temperature sensor under the CPU by name and returns the reading with the best
    /// score, or null when none scores above 0.
    /// </summary>
    private static double? GetLaptopCpuTemperatureFallback(LibreHardwareMonitor.Hardware.IHardware cpuHardware)
    {
        var candidates = new List<(double Value, int Score)>();

        foreach (var sensor in EnumerateSensorsRecursive(cpuHardware))
        {
            if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature || sensor.Value is null)
            {
                continue;
            }

            var value = sensor.Value.Value;
            // NaN fails both range comparisons, so the explicit NaN test is needed to keep it out;
            // the range keeps readings above 0 and up to 130.
            if (value <= 0 || value > 130 || double.IsNaN(value))
            {
                continue;
            }

            var name = SensorName(sensor);
            var score = 0;

            // The if-else chain stops at the first matching name test, so "cpu package" exactly
            // gets 100 while "cpu package (die)" falls to the contains test and gets 94.
            if (name == "cpu package") score = 100;
            else if (name == "package") score = 98;
            else if (name.Contains("package temperature")) score = 96;
            else if (name.Contains("cpu package")) score = 94;
            else if (name == "cpu temp") score = 92;
            else if (name.Contains("cpu temperature")) score = 90;
            else if (name.Contains("processor temperature")) score = 88;
            else if (name.Contains("processor temp")) score = 86;
            else if (name.Contains("cpu die")) score = 84;
            else if (name.Contains("tctl") || name.Contains("tdie")) score = 82;
            else if (name.Contains("core max")) score = 78;
            else if (name.Contains("core") && !name.Contains("distance")) score = 70;
            else if (name.Contains("cpu") && name.Contains("thermal")) score = 68;
            else if (name.Contains("processor") && name.Contains("thermal")) score = 66;

            // Runs after scoring and overrides it, so "gpu core" first scored 70 for "core" ends
            // at 0 and is dropped.
            if (name.Contains("gpu") || name.Contains("graphics") || name.Contains("pch") ||
                name.Contains("chipset") || name.Contains("vrm") || name.Contains("ssd") ||
                name.Contains("nvme") || name.Contains("memory") || name.Contains("battery"))
            {
                score = 0;
            }

            if (score > 0)
            {
                candidates.Add((value, score));
            }
        }

        // Highest score wins, and ties go to the hotter reading; "core #1" at 65 and "core #2" at
        // 72 both score 70, so 72 is returned.
        return candidates
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Value)
            .Select(x => (double?)x.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Combines exact package names with broad contains tests, so "ia cores" and "core power"
    /// readings also count as CPU power.
    /// </summary>
    private static bool IsCpuPowerSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Power)
        {
            return false;
        }

        var name = SensorName(sensor);
        return name == "package" ||
               name == "cpu package" ||
               name.Contains("cpu package") ||
               name.Contains("package power") ||
               name.Contains("cpu power") ||
               name.Contains("processor power") ||
               name.Contains("total cpu") ||
               name.Contains("ppt") ||
               name.Contains("tdp") ||
               name.Contains("ia cores") ||
               name.Contains("core power");
    }

    /// <summary>
    /// Accepts any Clock sensor whose name contains "core", "effective" or "cpu clock".
    /// </summary>
    private static bool IsCpuClockSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock)
        {
            return false;
        }

        var name = SensorName(sensor);
        return name.Contains("core") ||
               name.Contains("p core") ||
               name.Contains("e core") ||
               name.Contains("effective") ||
               name.Contains("cpu clock");
    }

    /// <summary>
    /// Shares its keywords with the busClock ranking in DetectAmdCpuSensors but ranks nothing, only
    /// answers yes or no.
    /// </summary>
    private static bool IsBusClockSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock)
        {
            return false;
        }

        return NameHasAny(sensor, "bus speed", "bus clock", "bclk", "base clock", "reference clock", "external clock");
    }

    /// <summary>
    /// Matches P-core clocks under the spaced, hyphenated and spelled-out forms; IsECoreClockSensor
    /// below does the same for E-cores.
    /// </summary>
    private static bool IsPCoreClockSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock)
        {
            return false;
        }

        return NameHasAny(sensor, "p core", "p-core", "performance core");
    }

    private static bool IsECoreClockSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock)
        {
            return false;
        }

        return NameHasAny(sensor, "e core", "e-core", "efficiency core");
    }

    /// <summary>
    /// Uses the same keyword set as the cacheClock ranking in DetectAmdCpuSensors.
    /// </summary>
    private static bool IsCacheClockSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Clock)
        {
            return false;
        }

        return NameHasAny(sensor, "llc", "ring", "cache", "uncore", "fabric", "l3", "nb clock", "northbridge", "cpu nb", "mesh", "soc clock", "fclk", "uclk");
    }

    /// <summary>
    /// A name must hold a CPU core voltage keyword and none of "soc", "sa" or "ioc", so "cpu vcore"
    /// passes and "cpu soc" fails.
    /// </summary>
    private static bool IsCpuVoltageSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Voltage)
        {
            return false;
        }

        var name = SensorName(sensor);
        return (name.Contains("cpu") || name.Contains("vcore") || name.Contains("core voltage") ||
                name.Contains("vddcr cpu") || name.Contains("vid")) &&
               !name.Contains("soc") &&
               !name.Contains("sa") &&
               !name.Contains("ioc");
    }

    /// <summary>
    /// Type and name are checked in a single expression here, unlike the early-return style of the
    /// other predicates.
    /// </summary>
    private static bool IsPCoreVoltageSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        return sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Voltage &&
               NameHasAny(sensor, "p core", "p-core", "performance core");
    }

    private static bool IsECoreVoltageSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        return sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.Voltage &&
               NameHasAny(sensor, "e core", "e-core", "efficiency core");
    }

    /// <summary>
    /// Accepts Current sensors with any of the listed voltage-regulator or CPU current keywords.
    /// </summary>
    private static bool IsCpuCurrentSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Current)
        {
            return false;
        }

        return NameHasAny(sensor, "vr", "vrm", "vout", "iout", "current", "icc", "tdc", "edc", "core current", "cpu current", "vcore current");
    }

    /// <summary>
    /// Besides named CPU fan headers, the first numbered fan ("fan #1" or "fan 1") counts as the
    /// CPU fan.
    /// </summary>
    private static bool IsCpuFanRpmSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
        {
            return false;
        }

        return NameHasAny(sensor, "cpu fan", "cpu_fan", "processor fan", "cpu cooler", "cpu opt", "cpu optional", "fan #1", "fan 1");
    }

    /// <summary>
    /// For hardware without named fan headers: only generic names such as "fan", "fan 0" or "main
    /// fan" pass, and a sensor with no value is rejected.
    /// </summary>
    private static bool IsLaptopCpuFanFallbackSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan || sensor.Value is null)
        {
            return false;
        }

        var name = SensorName(sensor);
        return name == "fan" ||
               name == "fan 0" ||
               name == "fan #0" ||
               name == "fan0" ||
               name.Contains("main fan") ||
               name.Contains("thermal fan") ||
               name.Contains("cooling fan") ||
               name.Contains("internal fan");
    }

    /// <summary>
    /// Same names as IsCpuFanRpmSensor, but for Control sensors, which carry the fan duty rather
    /// than its speed.
    /// </summary>
    private static bool IsCpuFanControlSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Control)
        {
            return false;
        }

        return NameHasAny(sensor, "cpu fan", "cpu_fan", "processor fan", "cpu cooler", "cpu opt", "cpu optional", "fan #1", "fan 1");
    }

    /// <summary>
    /// Pump speed is recognised by pump or liquid-cooling names; IsPumpControlSensor below uses the
    /// same list for Control sensors.
    /// </summary>
    private static bool IsPumpRpmSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
        {
            return false;
        }

        return NameHasAny(sensor, "pump", "aio", "water pump", "w pump", "wpump", "liquid");
    }

    private static bool IsPumpControlSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Control)
        {
            return false;
        }

        return NameHasAny(sensor, "pump", "aio", "water pump", "w pump", "wpump", "liquid");
    }

    /// <summary>
    /// The second numbered fan ("fan #2" or "fan 2") is taken as a case fan, mirroring the "fan #1"
    /// rule for the CPU fan.
    /// </summary>
    private static bool IsCaseFanRpmSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
        {
            return false;
        }

        return NameHasAny(sensor, "system fan", "sys fan", "case fan", "chassis fan", "cha fan", "fan #2", "fan 2", "aux fan");
    }

    /// <summary>
    /// Matches VRM and MOSFET temperature names, including the bare key "mos".
    /// </summary>
    private static bool IsVrmTemperatureSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "vrm", "vr mos", "vrm mos", "mos", "mosfet", "vcore vrm", "cpu vrm", "vr loop", "power stage");
    }

    /// <summary>
    /// Matches chipset temperatures under PCH, southbridge and similar names.
    /// </summary>
    private static bool IsPchTemperatureSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "pch", "chipset", "southbridge", "sb temp", "platform controller hub");
    }

    /// <summary>
    /// Matches M.2 slot temperatures written with or without the dot, with or without a "#" or
    /// "socket" suffix.
    /// </summary>
    private static bool IsM2SocketTemperatureSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "m2", "m.2", "m2 #", "m.2 #", "nvme socket", "ssd socket", "m2 socket", "m.2 socket");
    }

    /// <summary>
    /// Besides CPU socket names, the bare key "socket" and "tcase" also match.
    /// </summary>
    private static bool IsCpuSocketTemperatureSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature)
        {
            return false;
        }

        return NameHasAny(sensor, "cpu socket", "socket", "cpu substrate", "tcase", "cpu external", "processor socket");
    }
}
