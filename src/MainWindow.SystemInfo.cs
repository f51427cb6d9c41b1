/*
 * Builds the main window's system information panel and its live per-thread CPU view.
 * LoadSystemInformation queries WMI for the processor, board, BIOS, video controllers, memory and
 * disks, adds readings from the shared LibreHardwareMonitor computer object, and writes each value
 * as a labelled row through AddInfo; a block whose query throws gets N/A or Unknown rows instead.
 * InitNetworkMonitoring fills the newline-joined adapter and MAC strings that the Network section
 * later splits, and it opens the network rate counters. InitCpuCores builds one performance
 * counter, label and bar per logical processor, and StartMonitoring runs UpdateCpu on them every
 * 500 ms. Each disk's rows are tied to a StorageUiBinding whose keys and counters let later ticks
 * update its speed and temperature rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using ProcessDiagnostics = System.Diagnostics.Process;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;


namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the panel in a fixed order: Processor, Motherboard with its BIOS rows, one header
        /// per video controller, Memory, Storage, Network, and then the Other / Unknown Sensors
        /// section. Most WMI blocks sit in their own try, so a failing query replaces only that
        /// block's rows with placeholders. The Network rows split networkAdapterNames and
        /// networkMacs, so InitNetworkMonitoring has to run before this for adapters to be listed.
        /// </summary>
        void LoadSystemInformation()
        {
            AddInfoHeader("Processor");

            try
            {
                // Each processor instance that WMI returns adds its own full set of Processor
                // rows.
                using var cpuSearcher = new ManagementObjectSearcher(
                    "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, SocketDesignation, MaxClockSpeed FROM Win32_Processor");

                foreach (ManagementObject cpu in cpuSearcher.Get())
                {
                    string cpuName = cpu["Name"]?.ToString()?.Trim() ?? "Unknown CPU";
                    // When WMI leaves the core or thread count null, the .NET logical processor
                    // count stands in for that value.
                    int configuredPhysicalCores = cpu["NumberOfCores"] != null
                        ? Convert.ToInt32(cpu["NumberOfCores"])
                        : Environment.ProcessorCount;
                    int configuredLogicalThreads = cpu["NumberOfLogicalProcessors"] != null
                        ? Convert.ToInt32(cpu["NumberOfLogicalProcessors"])
                        : Environment.ProcessorCount;

                    // Ryzen names whose thread count is not above the core count get twice the
                    // cores. For example, 8 cores and 8 threads are shown as 16 threads; 8 cores
                    // with 16 threads are left as they are.
                    if (configuredLogicalThreads <= configuredPhysicalCores &&
                        cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
                    {
                        configuredLogicalThreads = configuredPhysicalCores * 2;
                    }

                    AddInfo("Processor", cpuName);

                    // The P- and E-core counts are the highest number that follows "P-Core #" or
                    // "E-Core #" in a LibreHardwareMonitor sensor name. Sensors "P-Core #1" to
                    // "P-Core #8" give 8, and a suffix that does not parse as an integer is
                    // ignored.
                    int pCoreCount = 0;
                    int eCoreCount = 0;
                    foreach (var hw in computer.Hardware)
                    {
                        if (hw.HardwareType == global::LibreHardwareMonitor.Hardware.HardwareType.Cpu)
                        {
                            // The overlay takes its CPU name from LibreHardwareMonitor, not from
                            // WMI. When several CPU hardware entries exist, the last one wins.
                            overlayCpuName = hw.Name;
                            // The hardware is refreshed before its sensors are enumerated, so the
                            // names are read from current data.
                            hw.Update();
                            foreach (var sensor in hw.Sensors)
                            {
                                string sensorName = sensor.Name;
                                if (sensorName.StartsWith("P-Core #"))
                                {
                                    if (int.TryParse(sensorName.Replace("P-Core #", ""), out int coreNumber))
                                        pCoreCount = Math.Max(pCoreCount, coreNumber);
                                }
                                else if (sensorName.StartsWith("E-Core #"))
                                {
                                    if (int.TryParse(sensorName.Replace("E-Core #", ""), out int coreNumber))
                                        eCoreCount = Math.Max(eCoreCount, coreNumber);
                                }
                            }
                        }
                    }

                    string coresText = configuredPhysicalCores.ToString();
                    // The split is shown only when both kinds were found. A hybrid part then
                    // reads, for example, "24 (8P-Core + 16E-Core)"; any other CPU shows just the
                    // WMI core count.
                    if (pCoreCount > 0 && eCoreCount > 0)
                    {
                        coresText += $" ({pCoreCount}P-Core + {eCoreCount}E-Core)";
                    }
                    AddInfo("Physical Cores", coresText);
                    AddInfo("Logical Threads", configuredLogicalThreads.ToString());

                    // The socket row comes from GetCpuSocket applied to the CPU name.
                    string socket = GetCpuSocket(cpuName);
                    AddInfo("Socket", socket);

                    // MaxClockSpeed is shown as reported, in MHz, and the row is left out when WMI
                    // has no value.
                    if (cpu["MaxClockSpeed"] != null)
                    {
                        int mhz = Convert.ToInt32(cpu["MaxClockSpeed"]);
                        AddInfo("Base Clock Speed", $"{mhz} MHz");
                    }
                }
            }
            catch
            {
                // Placeholder rows for a failed processor query. The thread count still comes from
                // .NET, because it does not depend on WMI.
                AddInfo("Processor", "Unknown CPU");
                AddInfo("Physical Cores", "N/A");
                AddInfo("Logical Threads", Environment.ProcessorCount.ToString());
                AddInfo("Socket", "N/A");
            }

            try
            {
                // The cache sizes are read in a separate query, so a failure here keeps the
                // Processor rows already added. WMI reports the sizes in KB, so a value of 1024
                // shows as "1024 KB".
                using var cacheSearcher = new ManagementObjectSearcher(
                    "SELECT L2CacheSize, L3CacheSize FROM Win32_Processor");

                foreach (ManagementObject cpu in cacheSearcher.Get())
                {
                    string l2 = cpu["L2CacheSize"]?.ToString();
                    string l3 = cpu["L3CacheSize"]?.ToString();

                    AddInfo("L2 Cache", string.IsNullOrWhiteSpace(l2) ? "N/A" : l2 + " KB");
                    AddInfo("L3 Cache", string.IsNullOrWhiteSpace(l3) ? "N/A" : l3 + " KB");
                }
            }
            catch
            {
                AddInfo("L2 Cache", "N/A");
                AddInfo("L3 Cache", "N/A");
            }

            // The L1 row is always N/A; no source is queried for it.
            AddInfo("L1 Cache", "N/A");

            AddInfoHeader("Motherboard");

            try
            {
                using var mbSearcher = new ManagementObjectSearcher(
                    "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard");

                foreach (ManagementObject mb in mbSearcher.Get())
                {
                    // Missing properties become empty strings, so the whitespace checks below drop
                    // their rows.
                    string manufacturer = mb["Manufacturer"]?.ToString()?.Trim() ?? "";
                    string product = mb["Product"]?.ToString()?.Trim() ?? "";
                    string version = mb["Version"]?.ToString()?.Trim() ?? "";

                    if (!string.IsNullOrWhiteSpace(manufacturer))
                    {
                        AddInfo("Manufacturer", manufacturer);
                        // The row just added for the board maker is looked up by its label in
                        // infoValues, and its first element is given a separate foreground through
                        // HdtBrush.
                        if (infoValues.TryGetValue("Manufacturer", out var manufacturerRows))
                        {
                            manufacturerRows.Item1.Foreground = HdtBrush("HdtWakeButtonBrush", HdtValueBrush);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(product))
                        AddInfo("Model", product);

                    // The firmware placeholder text "To be filled by O.E.M." counts as no
                    // revision, so no Revision row is shown for it.
                    if (!string.IsNullOrWhiteSpace(version) && version != "To be filled by O.E.M.")
                        AddInfo("Revision", version);
                }
            }
            catch
            {
                // If the baseboard query throws, the Model row falls back to the name of each
                // LibreHardwareMonitor Motherboard hardware entry.
                foreach (var hw in computer.Hardware)
                    if (hw.HardwareType == global::LibreHardwareMonitor.Hardware.HardwareType.Motherboard)
                        AddInfo("Model", hw.Name);
            }

            try
            {
                using var biosSearcher = new ManagementObjectSearcher(
                    "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");

                foreach (ManagementObject bios in biosSearcher.Get())
                {
                    // A missing maker or version reads "N/A", not an empty cell.
                    AddInfo("BIOS Manufacturer", bios["Manufacturer"]?.ToString() ?? "N/A");
                    AddInfo("BIOS Version", bios["SMBIOSBIOSVersion"]?.ToString() ?? "N/A");

                    string releaseDate = bios["ReleaseDate"]?.ToString();

                    // ReleaseDate is a WMI datetime string that begins with four year digits, two
                    // month digits and two day digits. Those eight characters become
                    // year-month-day, and a shorter or empty value shows "N/A".
                    if (!string.IsNullOrWhiteSpace(releaseDate) && releaseDate.Length >= 8)
                    {
                        string formattedBiosDate =
                            $"{releaseDate.Substring(0, 4)}-{releaseDate.Substring(4, 2)}-{releaseDate.Substring(6, 2)}";

                        AddInfo("BIOS Date", formattedBiosDate);
                    }
                    else
                    {
                        AddInfo("BIOS Date", "N/A");
                    }
                }
            }
            catch
            {
                AddInfo("BIOS Manufacturer", "N/A");
                AddInfo("BIOS Version", "N/A");
                AddInfo("BIOS Date", "N/A");
            }

            try
            {
                // All columns are selected because the loop reads the name, PNP device ID, driver
                // fields and current display mode.
                using var gpuSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");

                var gpusFound = gpuSearcher
                    .Get()
                    .Cast<ManagementObject>()
                    .ToList();

                // With no controller the loop below does not run, so this adds the only Graphic
                // Card header and row.
                if (gpusFound.Count == 0)
                {
                    AddInfoHeader("Graphic Card");
                    AddInfo("GPU Name", "N/A");
                }

                // Dedicated cards sort ahead of integrated ones. The secondary key on the original
                // index keeps WMI order within each group.
                var sortedGpus = gpusFound
                    .Select((gpu, originalIndex) => new
                    {
                        Gpu = gpu,
                        OriginalIndex = originalIndex,
                        Name = gpu["Name"]?.ToString() ?? "Unknown GPU"
                    })
                    .OrderBy(item => IsIntegratedGpuName(item.Name) ? 1 : 0)
                    .ThenBy(item => item.OriginalIndex)
                    .ToList();

                for (int i = 0; i < sortedGpus.Count; i++)
                {
                    var gpu = sortedGpus[i].Gpu;
                    string gpuName = sortedGpus[i].Name;
                    bool isIntegrated = IsIntegratedGpuName(gpuName);

                    // A single controller gets an unnumbered header. With two, a dedicated card
                    // and then an integrated one give "Graphic Card 1 (Dedicated)" and "Graphic
                    // Card 2 (Integrated)".
                    string headerTitle = sortedGpus.Count <= 1
                        ? (isIntegrated ? "Graphic Card (Integrated)" : "Graphic Card")
                        : $"Graphic Card {i + 1} ({(isIntegrated ? "Integrated" : "Dedicated")})";

                    AddInfoHeader(headerTitle);
                    AddInfo("GPU Name", gpuName);

                    // The entry is null when no database key matches after normalisation, and it
                    // is handed to AddGpuDbInfo as it is.
                    GpuDbEntry? dbEntry = FindGpuInDatabase(gpuName);
                    AddGpuDbInfo(dbEntry);

                    string gpuMemorySize = "Unknown";
                    // An empty PNP ID skips the registry lookup, so the size stays "Unknown".
                    string? pnpId = gpu["PNPDeviceID"]?.ToString() ?? "";

                    if (!string.IsNullOrWhiteSpace(pnpId))
                    {
                        gpuMemorySize = GetGpuMemoryFromRegistry(pnpId);
                    }

                    if (isIntegrated)
                    {
                        // An integrated GPU with no registry size is shown as using shared system
                        // memory rather than "Unknown". Its row has its own key, as the graph tick
                        // updates "Memory capacity" with the dedicated card's VRAM.
                        AddInfo("Memory capacity",
                            gpuMemorySize == "Unknown"
                                ? "Shared system memory"
                                : gpuMemorySize,
                            $"Gpu.{i + 1}.MemoryCapacity");
                    }
                    else
                    {
                        // Dedicated branch: gpuTotalVram is overwritten for each dedicated card,
                        // so the last one in sorted order is the one kept. The used amount is
                        // appended only when GetUsedGpuMemory returns text.
                        string usedVram = GetUsedGpuMemory();

                        gpuTotalVram = gpuMemorySize;

                        if (!string.IsNullOrWhiteSpace(usedVram))
                            AddInfo("Memory capacity", $"{gpuMemorySize} ({usedVram} used)");
                        else
                            AddInfo("Memory capacity", $"{gpuMemorySize}");
                    }

                    // DriverDate uses the same datetime layout as the BIOS date; its first eight
                    // characters become year-month-day, or "Unknown" when it is shorter.
                    string driverVersion = gpu["DriverVersion"]?.ToString() ?? "Unknown";
                    string driverDate = gpu["DriverDate"]?.ToString();

                    string formattedDriverDate = "Unknown";
                    if (!string.IsNullOrWhiteSpace(driverDate) && driverDate.Length >= 8)
                    {
                        formattedDriverDate = $"{driverDate.Substring(0, 4)}-{driverDate.Substring(4, 2)}-{driverDate.Substring(6, 2)}";
                    }
                    AddInfo("Driver", $"{driverVersion} ({formattedDriverDate})");

                    string resolutionDisplay = "Unknown";
                    // Any failure to convert the current mode values leaves the display as
                    // "Unknown" without aborting the GPU section. A controller with no active
                    // display reports null, which fails the unboxing.
                    try
                    {
                        int width = Convert.ToInt32((uint)gpu["CurrentHorizontalResolution"]);
                        int height = Convert.ToInt32((uint)gpu["CurrentVerticalResolution"]);
                        int refreshRate = Convert.ToInt32((uint)gpu["CurrentRefreshRate"]);
                        resolutionDisplay = $"{width}x{height}@{refreshRate}Hz";
                    }
                    catch { }
                    AddInfo("Display", resolutionDisplay);
                }
            }
            catch
            {
                AddInfoHeader("Graphic Card");
                AddInfo("GPU Name", "N/A");
                AddInfo("Driver", "N/A");
                AddInfo("Display", "N/A");
            }

            AddInfoHeader("Memory");

            try
            {
                // Totals are summed across all modules, while speeds keep the highest value seen
                // on any module.
                double physicalTotalBytes = 0;
                int dimmCount = 0;
                int configuredSpeedMHz = 0;
                int rawSpeedMHz = 0;
                var manufacturers = new HashSet<string>();
                var moduleSizesGB = new List<double>();

                using (var memSearcher = new ManagementObjectSearcher(
                    "SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject mem in memSearcher.Get())
                    {
                        // The module count includes modules with no capacity, so the fallback
                        // Modules row can still give a DIMM count.
                        dimmCount++;

                        if (mem["Capacity"] != null)
                        {
                            double capacityBytes = Convert.ToDouble(mem["Capacity"]);
                            physicalTotalBytes += capacityBytes;
                            // Bytes are converted to binary GB, so an 8589934592-byte module is
                            // stored as 8.0.
                            moduleSizesGB.Add(capacityBytes / 1024.0 / 1024.0 / 1024.0);
                        }

                        if (mem["ConfiguredClockSpeed"] != null)
                        {
                            int confSpeed = Convert.ToInt32(mem["ConfiguredClockSpeed"]);
                            if (confSpeed > configuredSpeedMHz) configuredSpeedMHz = confSpeed;
                        }

                        if (mem["Speed"] != null)
                        {
                            int rawSpeed = Convert.ToInt32(mem["Speed"]);
                            if (rawSpeed > rawSpeedMHz) rawSpeedMHz = rawSpeed;
                        }

                        string manufacturerName = mem["Manufacturer"]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(manufacturerName))
                        {
                            manufacturers.Add(manufacturerName);
                        }
                    }
                }

                if (manufacturers.Count > 0)
                {
                    AddInfo("Manufacturer", string.Join(" / ", manufacturers));
                }

                // The configured clock speed wins when any module reports one; otherwise the
                // highest rated Speed is used. The memory type is only a guess from that speed:
                // 5600 gives DDR5, 3200 gives DDR4, 1600 gives DDR3, and 0 or anything under 800
                // gives Unknown.
                int effectiveSpeed = configuredSpeedMHz > 0 ? configuredSpeedMHz : rawSpeedMHz;
                string ramTypeStr = effectiveSpeed >= 4800 ? "DDR5"
                                 : effectiveSpeed >= 2133 ? "DDR4"
                                 : effectiveSpeed >= 800 ? "DDR3"
                                 : "Unknown";

                // The OS reports these two values in KB. If several rows came back, only the last
                // one would be kept.
                double visibleTotalKB = 0;
                double freeKB = 0;
                using (var osSearcher = new ManagementObjectSearcher(
                    "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in osSearcher.Get())
                    {
                        visibleTotalKB = Convert.ToDouble(os["TotalVisibleMemorySize"]);
                        freeKB = Convert.ToDouble(os["FreePhysicalMemory"]);
                    }
                }

                // Used memory is visible minus free, converted from KB to GB. For example,
                // 16000000 KB visible and 6000000 KB free gives 10000000 / 1048576 ≈ 9.5 GB. The
                // total, by contrast, is the sum of the installed modules, not the visible amount.
                double usedGB = (visibleTotalKB - freeKB) / 1024.0 / 1024.0;
                double totalGB = physicalTotalBytes / 1024.0 / 1024.0 / 1024.0;

                AddInfo("Memory Type", ramTypeStr);

                AddInfo("Total / Used RAM", $"{totalGB:0.0} GB / {usedGB:0.0} GB");

                if (moduleSizesGB.Count > 0)
                {
                    // Sizes are rounded to whole GB and grouped in order of first appearance. Two
                    // 16 GB modules read "2 DIMM x 16 GB", and 8 GB plus 16 GB reads "1 DIMM x 8
                    // GB + 1 DIMM x 16 GB".
                    var grouped = moduleSizesGB.GroupBy(x => Math.Round(x))
                        .Select(g => $"{g.Count()} DIMM x {g.Key:0} GB");
                    AddInfo("Modules", string.Join(" + ", grouped));
                }
                else
                {
                    AddInfo("Modules", $"{dimmCount} DIMM");
                }

                if (effectiveSpeed > 0)
                    AddInfo("Speed", $"{effectiveSpeed} MHz");
                else
                    AddInfo("Speed", "N/A");
            }
            catch
            {
                AddInfo("Memory Type", "Unknown");
                AddInfo("Total / Used RAM", "N/A");
                AddInfo("Modules", "N/A");
                AddInfo("Speed", "N/A");
            }

            AddInfoHeader("Storage");

            // The disk number advances once per WMI disk, even for a disk whose rows stop early.
            // This keeps "Disk N" and the "Storage.N.*" keys in step.
            int diskCounter = 1;

            // The previous load's counters are disposed before their bindings are dropped, so
            // reloading the panel does not leave them open.
            foreach (StorageUiBinding binding in storageUiBindings)
            {
                binding.ReadCounter?.Dispose();
                binding.WriteCounter?.Dispose();
            }

            storageUiBindings.Clear();

            using (var diskSearcher = new ManagementObjectSearcher(
                "SELECT Model, DeviceID, PNPDeviceID, InterfaceType, Index FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject disk in diskSearcher.Get())
                {
                    // The shared temperature fields are reset for each disk, so one drive's
                    // reading cannot show under the next drive.
                    ssdTemp = "N/A";
                    ssdTempValue = -1;

                    string model = disk["Model"]?.ToString() ?? "Unknown Disk";
                    string deviceId = disk["DeviceID"]?.ToString() ?? "";

                    AddInfo($"Disk {diskCounter}", model);

                    string powerOnHours = "";
                    string powerCycles = "";
                    string dataRead = "";
                    string dataWritten = "";

                    IHardware? diskHardware = null;

                    // A storage entry matches when either name contains the other. Every storage
                    // entry is refreshed while each disk is checked, and if several match, later
                    // ones overwrite both the readings and diskHardware.
                    foreach (var hardware in computer.Hardware)
                    {
                        if (hardware.HardwareType == global::LibreHardwareMonitor.Hardware.HardwareType.Storage)
                        {
                            hardware.Update();

                            if (hardware.Name.Contains(model) ||
                                model.Contains(hardware.Name))
                            {
                                diskHardware = hardware;

                                foreach (var sensor in hardware.Sensors)
                                {
                                    // Sensors with no current value are skipped, so they cannot
                                    // blank a reading that has already been found.
                                    if (!sensor.Value.HasValue)
                                        continue;

                                    string sensorName = sensor.Name.ToLower();

                                    if (sensor.SensorType == global::LibreHardwareMonitor.Hardware.SensorType.Temperature)
                                    {
                                        // Only a sensor with one of these exact lowercase names
                                        // counts as the drive temperature, and any name that also
                                        // mentions a limit word is rejected. Alert and threshold
                                        // sensors therefore cannot replace the live reading.
                                        bool isTemperatureSensor =
                                            sensorName == "composite temperature" ||
                                            sensorName == "composite" ||
                                            sensorName == "temperature" ||
                                            sensorName == "drive temperature";

                                        bool isThresholdSensor =
                                            sensorName.Contains("critical") ||
                                            sensorName.Contains("warning") ||
                                            sensorName.Contains("limit") ||
                                            sensorName.Contains("threshold") ||
                                            sensorName.Contains("maximum") ||
                                            sensorName.Contains("max");

                                        if (isTemperatureSensor && !isThresholdSensor)
                                        {
                                            ssdTempValue = sensor.Value.Value;
                                            ssdTemp = $"{ssdTempValue:0} °C";
                                        }
                                    }
                                    else if (sensorName.Contains("power on count") ||
                                             sensorName.Contains("power cycle count"))
                                    {
                                        powerCycles = $"{sensor.Value.Value:0}";
                                    }
                                    else if (sensorName.Contains("power on hours") ||
                                             sensorName.Contains("power-on hours"))
                                    {
                                        powerOnHours = $"{sensor.Value.Value:0} h";
                                    }
                                    else if (sensorName.Contains("data read") ||
                                             sensorName.Contains("host reads"))
                                    {
                                        dataRead = $"{sensor.Value.Value:0} GB";
                                    }
                                    else if (sensorName.Contains("data written") ||
                                             sensorName.Contains("host writes"))
                                    {
                                        dataWritten = $"{sensor.Value.Value:0} GB";
                                    }
                                }
                            }
                        }
                    }

                    // A disk with no DeviceID gets only its Disk row, with no volumes, speed rows
                    // or binding.
                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        // Single quotes in the ID are backslash-escaped because the ID sits inside
                        // a quoted WQL literal. The query walks disk to partitions, and the inner
                        // query walks each partition to its logical disks.
                        string partitionQuery =
                            $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{deviceId.Replace("'", "\\'")}'}} " +
                            "WHERE AssocClass = Win32_DiskDriveToDiskPartition";

                        using var partitionSearcher = new ManagementObjectSearcher(partitionQuery);

                        bool hasMountedVolume = false;

                        foreach (ManagementObject partition in partitionSearcher.Get())
                        {
                            string partitionId = partition["DeviceID"]?.ToString()?.Replace("'", "\\'") ?? "";
                            string logicalQuery =
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partitionId}'}} " +
                                "WHERE AssocClass = Win32_LogicalDiskToPartition";

                            using var logicalSearcher = new ManagementObjectSearcher(logicalQuery);

                            foreach (ManagementObject logicalDisk in logicalSearcher.Get())
                            {
                                DriveInfo drive =
                                    new DriveInfo(logicalDisk["DeviceID"].ToString());

                                // A volume that is not ready, such as a drive with no media, is
                                // skipped because its sizes cannot be read.
                                if (!drive.IsReady)
                                    continue;

                                double totalGb =
                                    drive.TotalSize / 1024.0 / 1024.0 / 1024.0;

                                double freeGb =
                                    drive.TotalFreeSpace / 1024.0 / 1024.0 / 1024.0;

                                double usedGb = totalGb - freeGb;
                                // For example, a 500.0 GB volume with 125.0 GB free reads
                                // "375.0/500.0 GB (75.0% used)".
                                double usedPercent =
                                    (usedGb / totalGb) * 100.0;

                                // The row is labelled with the drive name minus its trailing
                                // backslash, so "C:\" shows as "C:".
                                AddInfo(
                                    drive.Name.TrimEnd('\\'),
                                    $"{usedGb:0.0}/{totalGb:0.0} GB ({usedPercent:0.0}% used)"
                                );

                                hasMountedVolume = true;
                            }
                        }

                        // The keys carry the disk number so that each tick can update this disk's
                        // rows and no other.
                        string temperatureKey = $"Storage.{diskCounter}.Temperature";
                        string readSpeedKey = $"Storage.{diskCounter}.ReadSpeed";
                        string writeSpeedKey = $"Storage.{diskCounter}.WriteSpeed";

                        // Drive Temp is added only when a reading was found. UpdateInfoValue then
                        // applies the temperature brush to the same key.
                        if (ssdTempValue >= 0)
                        {
                            AddInfo("Drive Temp", ssdTemp, temperatureKey);
                            UpdateInfoValue(temperatureKey, ssdTemp, GetTemperatureBrush(ssdTempValue));
                        }

                        // The speed rows start at zero and are updated later through their keys.
                        AddInfo("Read Speed", "0.0 MB/s", readSpeedKey);
                        AddInfo("Write Speed", "0.0 MB/s", writeSpeedKey);

                        // An empty TemperatureKey marks a disk that has no Drive Temp row.
                        // Hardware stays null when no LibreHardwareMonitor entry matched the
                        // model.
                        StorageUiBinding binding = new StorageUiBinding
                        {
                            DiskNumber = diskCounter,
                            Hardware = diskHardware,
                            TemperatureKey = ssdTempValue >= 0 ? temperatureKey : "",
                            ReadSpeedKey = readSpeedKey,
                            WriteSpeedKey = writeSpeedKey
                        };

                        // The Windows disk index is parsed with invariant culture. Without a
                        // parsable index, no performance counters are set up and the binding's
                        // counters stay unset.
                        if (disk["Index"] != null &&
                            int.TryParse(disk["Index"].ToString(),
                                         System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture,
                                         out int windowsDiskIndex))
                        {
                            ConfigureStoragePerformanceCounters(binding, windowsDiskIndex);
                        }

                        storageUiBindings.Add(binding);

                        string pnpId = disk["PNPDeviceID"]?.ToString()?.ToUpper() ?? "";
                        string interfaceType = disk["InterfaceType"]?.ToString()?.ToUpper() ?? "";

                        string detectedInterface = "Unknown";

                        // The checks run in order, so a disk whose IDs mention both NVME and USB
                        // is classed NVMe. An IDE interface type is reported as SATA, and anything
                        // unmatched stays "Unknown".
                        if (pnpId.Contains("NVME") || interfaceType.Contains("NVME"))
                        {
                            detectedInterface = "NVMe";
                        }
                        else if (pnpId.Contains("USB") || interfaceType.Contains("USB"))
                        {
                            detectedInterface = "USB";
                        }
                        else if (pnpId.Contains("SATA") ||
                                 interfaceType.Contains("SATA") ||
                                 interfaceType.Contains("IDE"))
                        {
                            detectedInterface = "SATA";
                        }

                        AddInfo("Interface", detectedInterface);

                        // SMART rows appear only for values a matching sensor supplied.
                        if (!string.IsNullOrWhiteSpace(powerOnHours))
                        {
                            AddInfo("Power-On Time", powerOnHours);
                        }

                        if (!string.IsNullOrWhiteSpace(powerCycles))
                        {
                            AddInfo("Power Cycles", powerCycles);
                        }

                        if (!string.IsNullOrWhiteSpace(dataRead))
                        {
                            AddInfo("Data Read", dataRead);
                        }

                        if (!string.IsNullOrWhiteSpace(dataWritten))
                        {
                            AddInfo("Data Written", dataWritten);
                        }

                        // The spacer follows only disks that listed at least one mounted volume.
                        if (hasMountedVolume)
                            AddSeparator();
                    }

                    diskCounter++;
                }
            }

            AddInfoHeader("Network");

            // The fields hold newline-joined lists, or "N/A" when nothing was found; "N/A" then
            // shows as a single adapter named N/A.
            string[] nicNames = networkAdapterNames.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] nicMacs = networkMacs.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < nicNames.Length; i++)
            {
                // A single entry gets a plain title. Several entries get numbered titles, and a
                // MAC row is added only when one exists at the same position.
                string adapterTitle = nicNames.Length == 1 ? "Adapter" : $"Adapter {i + 1}";
                AddInfo(adapterTitle, nicNames[i]);

                if (i < nicMacs.Length)
                {
                    string macTitle = nicMacs.Length == 1 ? "MAC Address" : $"MAC Address {i + 1}";
                    AddInfo(macTitle, nicMacs[i]);
                }
            }

            // Placeholder rates that the monitoring ticks are expected to replace.
            AddInfo("Download", "0 B/s");
            AddInfo("Upload", "0 B/s");

            otherSensorsSection = CreateSection("Other / Unknown Sensors");
        }

        /// <summary>
        /// WMI and the database keys spell names differently, for example "NVIDIA GeForce RTX
        /// 4070" against "RTX 4070", so both sides are normalized before comparing. Null when no
        /// key matches.
        /// </summary>
        GpuDbEntry? FindGpuInDatabase(string gpuName)
        {
            string wanted = NormalizeHardwareName(gpuName);
            // Every key is normalised and compared, and the first match in dictionary order wins.
            // With no match, FirstOrDefault yields the default pair, whose Value is null.
            return gpuDatabase.FirstOrDefault(entry => NormalizeHardwareName(entry.Key) == wanted).Value;
        }

        /// <summary>
        /// Reads the memory size the display driver wrote under its adapter key, for example
        /// "8 GB". "Unknown" when no adapter key matches the PNP ID or none holds a size.
        /// </summary>
        string GetGpuMemoryFromRegistry(string pnpId)
        {
            try
            {
                using RegistryKey? adaptersKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");

                // If the class key cannot be opened, the empty array ends the loop and the method
                // returns "Unknown".
                foreach (string subKeyName in adaptersKey?.GetSubKeyNames() ?? [])
                {
                    // Only the numbered adapter keys. "Properties" beside them cannot be opened
                    // without administrator rights and would end the search.
                    if (!int.TryParse(subKeyName, out _))
                        continue;

                    using RegistryKey? adapterKey = adaptersKey!.OpenSubKey(subKeyName);

                    // MatchingDeviceId is the part of the hardware ID the driver was matched on,
                    // for example "pci\ven_10de&dev_2786", so it starts the WMI PNP ID in another
                    // case.
                    if (adapterKey?.GetValue("MatchingDeviceId") is not string matchingId ||
                        !pnpId.StartsWith(matchingId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // qwMemorySize holds sizes of 4 GB and more. Older drivers write only the
                    // 32-bit MemorySize, as a DWORD or as binary bytes.
                    long bytes = (adapterKey.GetValue("HardwareInformation.qwMemorySize") ??
                                  adapterKey.GetValue("HardwareInformation.MemorySize")) switch
                    {
                        long qword => qword,
                        int dword => (uint)dword,
                        byte[] binary => binary.Length >= 8 ? BitConverter.ToInt64(binary) : BitConverter.ToUInt32(binary),
                        _ => 0
                    };

                    // Two decimals keep older cards readable: 1536 MB shows as 1.5 GB, not 2 GB.
                    if (bytes > 0)
                        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB";
                }
            }
            catch
            {
            }

            // Also reached after any exception, because the catch above swallows it.
            return "Unknown";
        }

        void AddSeparator()
        {
            // An invisible 8-pixel border serves as vertical space between groups of rows.
            SystemInfoPanel!.Children.Add(new Border { Height = 8, Opacity = 0 });
        }

        /// <summary>
        /// Swaps the button between the light and dark gray brushes as the pointer enters and
        /// leaves.
        /// </summary>
        void SetupGrayHover(Button btn)
        {
            btn.MouseEnter += (s, e) =>
            {
                btn.Background = LightGrayBrush;
                btn.InvalidateVisual();
            };

            btn.MouseLeave += (s, e) =>
            {
                // A button with an entry in pulseTimers keeps its current background on leave, so
                // the hover reset does not overwrite a running pulse.
                if (!pulseTimers.ContainsKey(btn))
                {
                    btn.Background = DarkGrayBrush;
                    btn.InvalidateVisual();
                }
            };
        }

        void StartMonitoring()
        {
            // Each tick calls UpdateCpu on the UI thread, every 500 ms.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += UpdateCpu;
            timer.Start();
        }

        void InitNetworkMonitoring()
        {
            try
            {
                // Picks the adapters to list, formats and deduplicates their MACs, and opens
                // receive and send counters for the first adapter that matches a Network Interface
                // counter instance. Any exception sets both lists to "N/A".
                var category = new PerformanceCounterCategory("Network Interface");
                var nics = NetworkInterface.GetAllNetworkInterfaces();

                var nicNames = new List<string>();
                var nicMacs = new List<string>();
                var uniqueMacs = new HashSet<string>();

                foreach (var nic in nics)
                {
                    // Adapters whose description contains any of these words are left out, and the
                    // check is case-insensitive.
                    string desc = nic.Description.ToLower();
                    if (desc.Contains("virtual") || desc.Contains("hyper-v") || desc.Contains("vmware") ||
                        desc.Contains("loopback") || desc.Contains("pseudo") || desc.Contains("miniport") ||
                        desc.Contains("vpn") || desc.Contains("docker") || desc.Contains("tunnel"))
                        continue;

                    if (nic.OperationalStatus == OperationalStatus.Unknown ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    string mac = nic.GetPhysicalAddress().ToString();
                    if (string.IsNullOrWhiteSpace(mac)) continue;

                    // A twelve-character address is split into six two-character pairs joined by
                    // colons. Any other length is kept as returned.
                    if (mac.Length == 12)
                    {
                        mac = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                    }

                    // The duplicate check runs on the formatted address, so an adapter that
                    // repeats an earlier MAC is not listed again.
                    if (uniqueMacs.Contains(mac)) continue;
                    uniqueMacs.Add(mac);

                    nicNames.Add(nic.Description);
                    nicMacs.Add(mac);

                    // Once a download counter exists, later adapters are listed but get no
                    // counters.
                    if (netDownloadCounter == null)
                    {
                        string cleanNic = nic.Description.Replace("(", "")
                            .Replace(")", "")
                            .Replace("[", "")
                            .Replace("]", "")
                            .Replace("#", "")
                            .Replace("_", "")
                            .Replace("-", "")
                            .Replace(" ", "")
                            .ToLower();

                        // Counter instance names and adapter descriptions differ in brackets and
                        // punctuation. Both are stripped of brackets, '#', '_', '-' and spaces and
                        // lowercased, so "Adapter (2)" and "Adapter [2]" both become "adapter2". A
                        // match in either direction of containment counts.
                        string? matchingInstance = category.GetInstanceNames().FirstOrDefault(instanceName =>
                        {
                            string cleanInstance = instanceName.Replace("(", "").Replace(")", "").Replace("[", "").Replace("]", "")
                                .Replace("#", "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLower();
                            return cleanInstance.Contains(cleanNic) || cleanNic.Contains(cleanInstance);
                        });

                        if (!string.IsNullOrWhiteSpace(matchingInstance))
                        {
                            netDownloadCounter = new PerformanceCounter(
                                "Network Interface",
                                "Bytes Received/sec",
                                matchingInstance);

                            netUploadCounter = new PerformanceCounter(
                                "Network Interface",
                                "Bytes Sent/sec",
                                matchingInstance);

                            // A rate counter's first NextValue has no earlier sample and returns
                            // 0. Sampling it here gives the first real read a baseline.
                            netDownloadCounter.NextValue();
                            netUploadCounter.NextValue();
                        }
                    }
                }

                // Joined with newlines because LoadSystemInformation splits the lists on '\n'.
                networkAdapterNames = nicNames.Count > 0 ? string.Join("\n", nicNames) : "N/A";
                networkMacs = nicMacs.Count > 0 ? string.Join("\n", nicMacs) : "N/A";
            }
            catch
            {
                networkAdapterNames = "N/A";
                networkMacs = "N/A";
            }
        }

        void UpdateCpu(object sender, EventArgs e)
        {
            // Ticks that arrive before InitCpuCores has created the arrays do nothing.
            if (coreTemps == null || coreBars == null || coreLabels == null || coreTempRuns == null ||
                coreLoadRuns == null || cpuCounters == null)
                return;

            // Temperatures are refreshed before the loop, which reads coreTemps.
            UpdateTemperatures();

            for (int i = 0; i < cpuCounters.Length; i++)
            {
                // Index i reads the counter for logical processor i, so every array here shares
                // the same index.
                float usage = cpuCounters[i].NextValue();

                coreBars[i].Value = usage;

                Brush usageBrush = GetCoreUsageBrush(usage);
                coreBars[i].Foreground = usageBrush;

                // Only the label text is clamped to 0–100; the bar receives the raw value.
                coreLoadRuns[i].Text = $"[{Math.Clamp(usage, 0f, 100f):0}%]";
                coreLoadRuns[i].Foreground = usageBrush;

                // Each pair of threads shares one temperature slot. With 12 threads there are 6
                // slots, and thread 7 reads slot 3; the Min keeps an odd last thread inside the
                // array.
                int tempIndex = Math.Min(i / 2, coreTemps.Length - 1);
                float temp = coreTemps[tempIndex];

                // A reading of zero or below counts as no reading: the text is cleared and the
                // brush is set to gray.
                coreTempRuns[i].Text = temp > 0 ? $"[{temp:0}°C]" : "";
                coreTempRuns[i].Foreground = temp > 0
                    ? GetTemperatureBrush(temp)
                    : new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
            }

            UpdateFanCurveControl();

            // Throttling is checked on every third tick, which is every 1.5 s at the 500 ms
            // interval.
            throttleTickCounter++;
            if (throttleTickCounter >= 3)
            {
                throttleTickCounter = 0;
                SetThrottling(CheckThrottle());
            }
        }

        void InitCpuCores()
        {
            // One counter, bar and label per logical processor. UpdateCpu depends on all these
            // arrays having the same length.
            int threadCount = Environment.ProcessorCount;

            cpuCounters = new PerformanceCounter[threadCount];
            coreBars = new ProgressBar[threadCount];
            coreLabels = new TextBlock[threadCount];
            coreTempRuns = new Run[threadCount];
            coreLoadRuns = new Run[threadCount];
            // UpdateCpu gives one temperature to each pair of threads, so there is a slot per
            // pair, rounded up so that a single thread still has one.
            coreTemps = new float[(threadCount + 1) / 2];

            // A fixed label width keeps the bars lined up while the bracketed values change
            // length.
            CoresPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
            CoresPanel.ColumnDefinitions.Add(new ColumnDefinition());

            for (int i = 0; i < threadCount; i++)
            {
                // The counter instance name is the processor's index as a string.
                cpuCounters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());

                coreLoadRuns[i] = new Run();
                coreTempRuns[i] = new Run();
                coreLabels[i] = new TextBlock { FontSize = 12.5, Margin = new Thickness(6, 2, 6, 2) };
                // Only the name takes the label's brush, so it follows a skin change. UpdateCpu
                // colours the two runs on every tick.
                coreLabels[i].SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");
                coreLabels[i].Inlines.Add(new Run($"Thread {i} "));
                coreLabels[i].Inlines.Add(coreLoadRuns[i]);
                coreLabels[i].Inlines.Add(new Run(" "));
                coreLabels[i].Inlines.Add(coreTempRuns[i]);

                // The bar's range matches the percentage from the counter.
                coreBars[i] = new ProgressBar { Maximum = 100, Height = 8, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 6, 0) };
                coreBars[i].SetResourceReference(Control.BackgroundProperty, "HdtRowBrush");

                // Each thread gets an auto-height row, with its label in column 0 and its bar in
                // column 1.
                CoresPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(coreLabels[i], i);
                Grid.SetRow(coreBars[i], i);
                Grid.SetColumn(coreBars[i], 1);
                CoresPanel.Children.Add(coreLabels[i]);
                CoresPanel.Children.Add(coreBars[i]);
            }
        }

        void SetThrottling(bool throttling)
        {
            // Called on every check, so only a change of state shows or hides the warning. A
            // running pulse is not restarted.
            if (throttling == isThrottling)
                return;

            isThrottling = throttling;

            // Stops the pulse and hides the warning when throttling ends.
            if (!throttling)
            {
                throttleTimer.Stop();
                ThrottleWarningPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ThrottleIcon.Text = "⚠ ";
            ThrottleWarningText.Text = "CPU throttling detected";
            ThrottleWarningPanel.Visibility = Visibility.Visible;

            // The pulse timer and its handler are created once and reused, so later starts do not
            // add another handler.
            if (throttleTimer == null)
            {
                throttleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                throttleTimer.Tick += (_, _) =>
                {
                    // Swapping the two reds on each tick makes the warning pulse.
                    pulseState = !pulseState;
                    Brush pulseBrush = pulseState ? throttleBrightBrush : throttleDarkBrush;
                    ThrottleIcon.Foreground = pulseBrush;
                    ThrottleWarningText.Foreground = pulseBrush;
                };
            }

            throttleTimer.Start();
        }

        void LoadCpuInfo()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "select * from Win32_Processor"))
            {
                foreach (ManagementObject cpu in searcher.Get())
                {
                    string name = cpu["Name"]?.ToString() ?? "Unknown CPU";
                    int logicalProcessors =
                        Convert.ToInt32(cpu["NumberOfLogicalProcessors"]);
                    int physicalCores =
                        Convert.ToInt32(cpu["NumberOfCores"]);

                    string lower = name.ToLower();

                    bool isIntel = lower.Contains("intel");
                    bool isAmd = lower.Contains("amd");
                }
            }
        }

        /// <summary>
        /// The sensor sections are created once; later calls return early because of the flag.
        /// </summary>
        void InitSensorSections()
        {
            if (sensorsInitialized)
                return;

            cpuSection = CreateSection("CPU");
            gpuSection = CreateSection("GPU");
            coolingSection = CreateSection("Cooling");
            motherboardSection = CreateSection("Motherboard");
            voltageSection = CreateSection("Voltages");

            sensorsInitialized = true;
        }

    }
}
