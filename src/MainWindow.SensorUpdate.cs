/*
 * Refreshes the hardware sensors on each tick and rebuilds the cooling, CPU, GPU, motherboard and
 * voltage rows of the window, filling gaps from a chain of fallbacks. UpdateTemperatures collects
 * readings into locals and shared fields in stages: fan fallbacks, an AMD legacy snapshot when the
 * library reports no CPU, and then a loop over top-level hardware that reads storage, the chosen
 * GPU, CPU sensors and motherboard sub-hardware. Library sensor readings come first. Vendor
 * detection results then override or fill them, and legacy and laptop snapshots only fill values
 * that are still zero or empty. Many rows re-parse their own display text with double.Parse after
 * stripping the unit, so those texts need a leading number. After the loop the method applies
 * motherboard fallbacks, writes GPU info and network speed, and stores the overlay and tray
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using CpuTool.Hardware;
using CpuTool.Hardware.IntelLegacy;
using LibreHardwareMonitor.Hardware;
using AmdCpuSensorTest.AmdSensors;
using SensorType = LibreHardwareMonitor.Hardware.SensorType;
using Window = System.Windows.Window;
namespace CpuTool;

public partial class MainWindow : Window
{
	/// <summary>
	/// Runs one refresh tick. The local texts below start empty and the numeric locals start at
	/// zero, and later stages test for a blank or non-positive value to decide whether a fallback
	/// may still fill them.
	/// </summary>
	private void UpdateTemperatures()
	{
		// Hardware is refreshed before anything is read, so the sensor values read below belong to
		// this tick.
		RefreshAllHardware();
		// Holds the highest CPU clock seen in this tick only, unlike the maxCpuClock field, which
		// keeps its maximum across ticks. It feeds overlayCpuClockValue at the end.
		double peakCpuClock = 0.0;
		// Sections are emptied first because every row is added again from scratch on each tick.
		ClearSection(cpuSection);
		ClearSection(gpuSection);
		ClearSection(coolingSection);
		ClearSection(motherboardSection);
		ClearSection(voltageSection);
		string cpuLoadText = "";
		double packageTempValue = 0.0;
		double coreMaxValue = 0.0;
		string coreMaxText = "";
		string busClockText = "";
		double cpuPowerValue = 0.0;
		string cpuPowerText = "";
		string cpuVoltageText = "";
		string pCoreVoltageText = "";
		string eCoreVoltageText = "";
		string nbVoltageText = "";
		string cacheClockText = "";
		string pCoreClockText = "";
		// The formatted CPU current text, such as "12.3 A", is shown as "VR Out".
		string cpuCurrentText = "";
		bool cpuClockFound = false;
		// The P-core and E-core flags decide whether their clock rows appear at all, so those rows
		// show only when a matching sensor was classified this tick.
		bool pCoreClockFound = false;
		bool eCoreClockFound = false;
		// Only the second set of motherboard temperature checks sets this flag. When it stays
		// false, the board temperature fallback runs after the loop.
		bool motherboardTempFound = false;
		string eCoreClockText = "";
		string plus12Voltage = "";
		string plus5Voltage = "";
		string ramVoltage = "";
		string saVoltage = "";
		// These fallbacks run before the cooling rows below, which read the fan and pump fields
		// they may fill. Readings found later in the sub-hardware loop reach those rows only on
		// the next tick.
		TryReadMotherboardPumpFallback();
		TryReadMotherboardCaseFanFallback();
		TryReadMotherboardCpuFanFallback();
		// Laptop fallback for the CPU fan. It walks every hardware tree until a sensor accepted by
		// IsLaptopCpuFanFallbackSensor reports an RPM above 0 and at most 20000. For example, 2350
		// is kept as "2350 RPM", while 0 or 25000 is skipped.
		if ((cpuFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(cpuFanRpm)) && computer != null)
		{
			foreach (IHardware root in computer.Hardware)
			{
				IHardware[] hardwareTree = EnumerateHardwareRecursive(root).ToArray();
				foreach (IHardware fanHardware in hardwareTree)
				{
					foreach (ISensor fanSensor in fanHardware.Sensors)
					{
						if (!IsLaptopCpuFanFallbackSensor(fanSensor))
						{
							continue;
						}
						// A sensor without a value reads as 0 and so fails the range test.
						double rpm = fanSensor.Value.GetValueOrDefault();
						if (!(rpm <= 0.0) && !(rpm > 20000.0))
						{
							cpuFanRpm = $"{rpm:0} RPM";
							overlayCpuFanValue = rpm;
							break;
						}
					}
					// This check and the one after it end the outer loops once the fan text is
					// set, so the first accepted sensor wins.
					if (cpuFanRpm != "0 RPM" && !string.IsNullOrWhiteSpace(cpuFanRpm))
					{
						break;
					}
				}
				if (cpuFanRpm != "0 RPM" && !string.IsNullOrWhiteSpace(cpuFanRpm))
				{
					break;
				}
			}
		}
		// A fan RPM text starting with "0" forces a zero percent. The percent text loses its "%"
		// and spaces before parsing, so both "0%" and "45 %" parse, giving 0 and 45.
		string cpuFanPercentText = (cpuFanRpm.StartsWith("0") ? "0%" : cpuFanPercent);
		// Each cooling row pairs the current text with a running maximum from UpdateMaxValue,
		// keyed by the row label. The parse strips the unit, so "1200 RPM" gives 1200.
		AddSensor(coolingSection, "CPU Fan %", cpuFanPercentText, $"{UpdateMaxValue("CPU Fan %", double.Parse(cpuFanPercentText.Replace("%", "").Trim())):0} %", InfoBrush);
		AddSensor(coolingSection, "CPU Fan RPM", cpuFanRpm, $"{UpdateMaxValue("CPU Fan RPM", double.Parse(cpuFanRpm.Replace(" RPM", ""))):0} RPM", InfoBrush);
		AddSensor(coolingSection, "GPU Fan %", gpuFanPercent, $"{UpdateMaxValue("GPU Fan %", double.Parse(gpuFanPercent.Replace("%", "").Trim())):0} %", InfoBrush);
		// The GPU fan RPM row appears only when gpuFanRpmSensorDetected is set, while the GPU fan
		// percent, pump and case fan rows are always added.
		if (gpuFanRpmSensorDetected)
		{
			AddSensor(coolingSection, "GPU Fan RPM", gpuFanRpm, $"{UpdateMaxValue("GPU Fan RPM", double.Parse(gpuFanRpm.Replace(" RPM", ""))):0} RPM", InfoBrush);
		}
		AddSensor(coolingSection, "Pump %", pumpPercent, $"{UpdateMaxValue("Pump %", double.Parse(pumpPercent.Replace("%", "").Trim())):0} %", InfoBrush);
		AddSensor(coolingSection, "Pump RPM", pumpRpm, $"{UpdateMaxValue("Pump RPM", double.Parse(pumpRpm.Replace(" RPM", ""))):0} RPM", InfoBrush);
		AddSensor(coolingSection, "Case Fan RPM", caseFanRpm, $"{UpdateMaxValue("Case Fan RPM", double.Parse(caseFanRpm.Replace(" RPM", ""))):0} RPM", InfoBrush);
		// When the library reports no CPU hardware, the AMD legacy snapshot is requested with
		// lhmSensorsIncomplete set. When a CPU is present, the snapshot stays null here and the
		// per-CPU AMD fallback further down is used instead.
		bool hasCpuHardware = computer.Hardware.Any(h => h.HardwareType == HardwareType.Cpu);
		AmdCpuSensorSnapshot amdLegacyFallbackSnapshot = null;
		if (!hasCpuHardware)
		{
			amdLegacyFallbackSnapshot = GetAmdLegacyFallbackSnapshot(lhmSensorsIncomplete: true);
		}
		if (amdLegacyFallbackSnapshot != null)
		{
			// Temperature prefers package, then Tdie, then Tctl. A missing or non-positive result
			// leaves the package temperature unset.
			double? legacyTemp = amdLegacyFallbackSnapshot.PackageTemperatureC ?? amdLegacyFallbackSnapshot.TdieTemperatureC ?? amdLegacyFallbackSnapshot.TctlTemperatureC;
			if (legacyTemp.HasValue && legacyTemp.Value > 0.0)
			{
				packageTempValue = legacyTemp.Value;
				packageTempText = $"{packageTempValue:0} °C";
				overlayCpuTempValue = packageTempValue;
			}
			// Clock prefers peak, then average core, then effective clock. Any positive value
			// becomes the current clock and raises both the tick peak and the lasting maximum.
			double? legacyClock = amdLegacyFallbackSnapshot.PeakClockMHz ?? amdLegacyFallbackSnapshot.AverageCoreClockMHz ?? amdLegacyFallbackSnapshot.EffectiveClockMHz;
			if (legacyClock.HasValue && legacyClock.Value > 0.0)
			{
				currentCpuClock = legacyClock.Value;
				cpuClockFound = true;
				maxCpuClock = Math.Max(maxCpuClock, legacyClock.Value);
				peakCpuClock = Math.Max(peakCpuClock, legacyClock.Value);
			}
			double? legacyVoltage = amdLegacyFallbackSnapshot.CoreVoltageV ?? amdLegacyFallbackSnapshot.CoreVidV;
			if (legacyVoltage.HasValue && legacyVoltage.Value > 0.0)
			{
				cpuVoltageText = $"{legacyVoltage.Value:0.000} V";
			}
			// One float variable is reused for the snapshot values. Each must be positive, except
			// total load, which is taken whenever present, so 0 % counts as a valid load.
			float? snapshotValue = amdLegacyFallbackSnapshot.BusClockMHz;
			if (snapshotValue.HasValue && snapshotValue.Value > 0f)
			{
				busClockText = $"{snapshotValue.Value:0.0} MHz";
			}
			snapshotValue = amdLegacyFallbackSnapshot.PackagePowerW;
			if (snapshotValue.HasValue && snapshotValue.Value > 0f)
			{
				cpuPowerValue = snapshotValue.Value;
				cpuPowerText = $"{cpuPowerValue:0.0} W";
				overlayCpuPowerValue = cpuPowerValue;
			}
			snapshotValue = amdLegacyFallbackSnapshot.TotalLoadPercent;
			if (snapshotValue.HasValue)
			{
				cpuSensorLoad = snapshotValue.Value;
				cpuLoadText = $"{cpuSensorLoad:0} %";
				overlayCpuLoadValue = cpuSensorLoad;
			}
		}
		// Main pass over top-level hardware. Each item's whole tree feeds AddOtherSensorIfUseful,
		// and then the storage, GPU, CPU and sub-hardware handling run for that item.
		foreach (IHardware hardwareItem in computer.Hardware)
		{
			foreach (IHardware item in EnumerateHardwareRecursive(hardwareItem))
			{
				foreach (ISensor itemSensor in item.Sensors)
				{
					AddOtherSensorIfUseful(item, itemSensor);
				}
			}
			// Storage temperature takes only the four exact drive-temperature names. When several
			// sensors match, the last one read is kept in ssdTempValue.
			if (hardwareItem.HardwareType == HardwareType.Storage)
			{
				foreach (ISensor storageSensor in EnumerateSensorsRecursive(hardwareItem))
				{
					if (storageSensor.SensorType != SensorType.Temperature || !storageSensor.Value.HasValue)
					{
						continue;
					}
					string storageSensorName = storageSensor.Name.ToLower();
					bool isDriveTemperature = storageSensorName == "composite temperature" || storageSensorName == "composite" || storageSensorName == "temperature" || storageSensorName == "drive temperature";
					bool isLimitSensor = storageSensorName.Contains("critical") || storageSensorName.Contains("warning") || storageSensorName.Contains("limit") || storageSensorName.Contains("threshold") || storageSensorName.Contains("maximum") || storageSensorName.Contains("max");
					if (isDriveTemperature && !isLimitSensor)
					{
						ssdTempValue = storageSensor.Value.Value;
						ssdTemp = $"{ssdTempValue:0} °C";
					}
				}
			}
			// With no preferred GPU, every GPU item passes this test and AddSensor is called for
			// each one. The shared GPU fields end up holding the values from the last GPU read.
			IHardware preferredMonitoringGpu = GetPreferredMonitoringGpu();
			if (IsGpuHardware(hardwareItem) && (preferredMonitoringGpu == null || hardwareItem == preferredMonitoringGpu))
			{
				overlayGpuName = hardwareItem.Name;
				// A GPU counts as AMD by its hardware type or by "radeon" or "amd" in its
				// lower-cased name. This flag gates the native hot spot read below.
				isAmdGpuDetected = hardwareItem.HardwareType == HardwareType.GpuAmd || hardwareItem.Name.ToLowerInvariant().Contains("radeon") || hardwareItem.Name.ToLowerInvariant().Contains("amd");
				// Load and hot spot start at -1 and "N/A" for each GPU, so later steps can tell
				// that no sensor has supplied them yet. The other GPU fields are not reset here
				// and keep earlier values until a sensor overwrites them.
				gpuLoadValue = -1.0;
				gpuLoad = "N/A";
				gpuHotSpotTempValue = -1.0;
				gpuHotSpotTemp = "N/A";
				// ReadGpuSensor runs before ApplyGpuSensorFallback for each sensor. The fallback
				// writes temperature, power, clock, voltage and fan fields without checking them,
				// so it can replace what ReadGpuSensor set from the same sensor.
				foreach (ISensor gpuSensor in EnumerateSensorsRecursive(hardwareItem))
				{
					ReadGpuSensor(gpuSensor);
					ApplyGpuSensorFallback(gpuSensor);
				}
				// Results from DetectAmdGpuSensors come after the sensor pass and override each
				// field they carry. Fields they leave null keep the sensor readings.
				AmdGpuDetectionResult amdGpuDetectionResult = DetectAmdGpuSensors(hardwareItem);
				if (amdGpuDetectionResult != null)
				{
					if (amdGpuDetectionResult.TotalLoad.HasValue)
					{
						gpuLoadValue = amdGpuDetectionResult.TotalLoad.Value;
						gpuLoad = $"{gpuLoadValue:0} %";
					}
					if (amdGpuDetectionResult.CoreTemperature.HasValue)
					{
						gpuCoreTempValue = amdGpuDetectionResult.CoreTemperature.Value;
						gpuCoreTemp = $"{gpuCoreTempValue:0} °C";
					}
					if (amdGpuDetectionResult.MemoryTemperature.HasValue)
					{
						gpuMemTempValue = amdGpuDetectionResult.MemoryTemperature.Value;
						gpuMemTemp = $"{gpuMemTempValue:0} °C";
					}
					if (amdGpuDetectionResult.HotSpotTemperature.HasValue)
					{
						gpuHotSpotTempValue = amdGpuDetectionResult.HotSpotTemperature.Value;
						gpuHotSpotTemp = $"{gpuHotSpotTempValue:0} °C";
					}
					if (amdGpuDetectionResult.BoardPower.HasValue)
					{
						gpuPowerValue = amdGpuDetectionResult.BoardPower.Value;
						gpuPower = $"{gpuPowerValue:0.0} W";
					}
					if (amdGpuDetectionResult.CoreClock.HasValue)
					{
						gpuCoreClock = $"{amdGpuDetectionResult.CoreClock.Value:0} MHz";
					}
					if (amdGpuDetectionResult.MemoryClock.HasValue)
					{
						gpuMemClock = $"{amdGpuDetectionResult.MemoryClock.Value:0} MHz";
					}
					if (amdGpuDetectionResult.CoreVoltage.HasValue)
					{
						gpuVoltage = $"{amdGpuDetectionResult.CoreVoltage.Value:0.000} V";
					}
					if (amdGpuDetectionResult.FanRpm.HasValue)
					{
						gpuFanRpm = $"{amdGpuDetectionResult.FanRpm.Value:0} RPM";
						// The AMD result sets overlayGpuFanValue together with the text, which the
						// name-based fan match in ApplyGpuSensorFallback does not do.
						overlayGpuFanValue = amdGpuDetectionResult.FanRpm.Value;
					}
					if (amdGpuDetectionResult.FanPercent.HasValue)
					{
						gpuFanPercent = $"{amdGpuDetectionResult.FanPercent.Value:0} %";
					}
				}
				// The native AMD hot spot read runs only when no sensor gave a positive hot spot.
				// Its value is kept only when the call returns 0 and the reading lies strictly
				// between 0 and 220. A missing library or entry point is ignored so the tick goes
				// on.
				if (isAmdGpuDetected && gpuHotSpotTempValue <= 0.0)
				{
					try
					{
						if (CpuTool.Overclock.OC.Amd.ADLXNative.HDTeXAdlxGetGpuHotspotTemperature(out var temp) == 0 && temp > 0.0 && temp < 220.0)
						{
							gpuHotSpotTempValue = temp;
							gpuHotSpotTemp = $"{gpuHotSpotTempValue:0} °C";
						}
					}
					catch (DllNotFoundException)
					{
					}
					catch (EntryPointNotFoundException)
					{
					}
				}
				// An NVIDIA GPU is recognised by hardware type or by name, ignoring case. Its
				// fallback is tried only while the hot spot is still unset.
				if ((hardwareItem.HardwareType == HardwareType.GpuNvidia || hardwareItem.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || hardwareItem.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)) && gpuHotSpotTempValue <= 0.0 && NvidiaPawnIoHotSpotFallback.TryRead(hardwareItem.Name, out var celsius))
				{
					gpuHotSpotTempValue = celsius;
					gpuHotSpotTemp = $"{gpuHotSpotTempValue:0} °C";
				}
				// GPU rows are built from the shared fields right after this GPU's reads. The hot
				// spot row is left out while its value is not positive, such as the -1 start
				// value.
				AddSensor(gpuSection, "GPU Load", gpuLoad, $"{UpdateMaxValue("GPU Load", gpuLoadValue):0} %", GetCoreUsageBrush(gpuLoadValue));
				AddSensor(gpuSection, "GPU Core Temp", gpuCoreTemp, $"{UpdateMaxValue("GPU Core Temp", gpuCoreTempValue):0} °C", GetTemperatureBrush(gpuCoreTempValue));
				AddSensor(gpuSection, "GPU Memory Temp", gpuMemTemp, $"{UpdateMaxValue("GPU Memory Temp", gpuMemTempValue):0} °C", GetTemperatureBrush(gpuMemTempValue));
				if (gpuHotSpotTempValue > 0.0)
				{
					AddSensor(gpuSection, "GPU Hot Spot", gpuHotSpotTemp, $"{UpdateMaxValue("GPU Hot Spot", gpuHotSpotTempValue):0} °C", GetTemperatureBrush(gpuHotSpotTempValue));
				}
				AddSensor(gpuSection, "GPU Power", gpuPower, $"{UpdateMaxValue("GPU Power", gpuPowerValue):0.0} W", GetGpuPowerBrush(gpuPowerValue));
				// Clock rows recover the number from the formatted text through ParseValue.
				AddSensor(gpuSection, "GPU Core Clock", gpuCoreClock, $"{UpdateMaxValue("GPU Core Clock", ParseValue(gpuCoreClock)):0} MHz", InfoBrush);
				AddSensor(gpuSection, "GPU Memory Clock", gpuMemClock, $"{UpdateMaxValue("GPU Memory Clock", ParseValue(gpuMemClock)):0} MHz", InfoBrush);
			}
			// Core temperatures go into coreTemps in the order the matching sensors appear, one
			// slot each, and stop once the array is full. With eight slots and twelve matching
			// sensors, the last four are dropped.
			if (hardwareItem.HardwareType == HardwareType.Cpu)
			{
				int coreIndex = 0;
				foreach (ISensor coreSensor in hardwareItem.Sensors)
				{
					if (IsCpuCoreTempSensor(coreSensor) && coreSensor.Value.HasValue && coreTemps != null && coreIndex < coreTemps.Length)
					{
						coreTemps[coreIndex] = coreSensor.Value.Value;
						coreIndex++;
					}
				}
			}
			// CPU-wide pass. Each sensor with a value gets unit text from its type, and types
			// outside the switch are skipped entirely, so the CPU checks below only see these
			// types.
			foreach (ISensor hardwareSensor in hardwareItem.Sensors)
			{
				if (!hardwareSensor.Value.HasValue)
				{
					continue;
				}
				string formattedValue = "";
				switch (hardwareSensor.SensorType)
				{
				case SensorType.Temperature:
					formattedValue = $"{hardwareSensor.Value.Value:0} °C";
					break;
				case SensorType.Voltage:
					formattedValue = $"{hardwareSensor.Value.Value:0.000} V";
					break;
				case SensorType.Fan:
					formattedValue = $"{hardwareSensor.Value.Value:0} RPM";
					break;
				case SensorType.Power:
					formattedValue = $"{hardwareSensor.Value.Value:0.0} W";
					break;
				case SensorType.Clock:
					formattedValue = $"{hardwareSensor.Value.Value:0} MHz";
					// currentCpuClock ends as the last matching clock sensor in read order, while
					// peakCpuClock keeps the highest of them. With sensors at 4200, 4700 and 3900
					// MHz, current is 3900 and peak is 4700.
					if (hardwareItem.HardwareType == HardwareType.Cpu && IsCpuClockSensor(hardwareSensor))
					{
						currentCpuClock = hardwareSensor.Value.Value;
						cpuClockFound = true;
						if (currentCpuClock > peakCpuClock)
						{
							peakCpuClock = currentCpuClock;
						}
						if (currentCpuClock > maxCpuClock)
						{
							maxCpuClock = currentCpuClock;
						}
					}
					break;
				case SensorType.Load:
					formattedValue = $"{hardwareSensor.Value.Value:0} %";
					break;
				case SensorType.Control:
					formattedValue = $"{hardwareSensor.Value.Value:0} %";
					break;
				case SensorType.Factor:
					formattedValue = $"{hardwareSensor.Value.Value:0}";
					break;
				case SensorType.Current:
					formattedValue = $"{hardwareSensor.Value.Value:0.0} A";
					break;
				default:
					continue;
				}
				// The checks below are separate ifs, so one sensor can update more than one value.
				if (hardwareItem.HardwareType == HardwareType.Cpu)
				{
					if (IsCpuTotalLoadSensor(hardwareSensor))
					{
						cpuSensorLoad = hardwareSensor.Value.Value;
						overlayCpuLoadValue = cpuSensorLoad;
						cpuLoadText = $"{cpuSensorLoad:0} %";
					}
					if (IsCpuPackageTempSensor(hardwareSensor))
					{
						packageTempValue = hardwareSensor.Value.Value;
						overlayCpuTempValue = packageTempValue;
						packageTempText = $"{packageTempValue:0} °C";
					}
					// Core max stands in for the package temperature only while no package value
					// has been read yet. A package sensor read later in the same list replaces it.
					if (IsCpuCoreMaxTempSensor(hardwareSensor))
					{
						coreMaxText = $"{hardwareSensor.Value.Value:0} °C";
						coreMaxValue = hardwareSensor.Value.Value;
						if (packageTempValue <= 0.0)
						{
							overlayCpuTempValue = coreMaxValue;
							packageTempText = coreMaxText;
						}
					}
					if (IsCpuPowerSensor(hardwareSensor))
					{
						cpuPowerValue = hardwareSensor.Value.Value;
						overlayCpuPowerValue = cpuPowerValue;
						cpuPowerText = $"{cpuPowerValue:0.0} W";
					}
					// Clock sensors are classified in a fixed order: bus, P-core, E-core, cache,
					// then general CPU clock. A sensor lands in the first class whose check
					// accepts it.
					if (hardwareSensor.SensorType == SensorType.Clock)
					{
						if (IsBusClockSensor(hardwareSensor))
						{
							// Bus speed keeps one decimal, such as "100.0 MHz", which its row
							// later parses back.
							busClockText = $"{hardwareSensor.Value.Value:0.0} MHz";
						}
						else if (IsPCoreClockSensor(hardwareSensor))
						{
							pCoreClockText = formattedValue;
							pCoreClockFound = true;
						}
						else if (IsECoreClockSensor(hardwareSensor))
						{
							eCoreClockText = formattedValue;
							eCoreClockFound = true;
						}
						else if (IsCacheClockSensor(hardwareSensor))
						{
							cacheClockText = formattedValue;
						}
						else if (IsCpuClockSensor(hardwareSensor))
						{
							currentCpuClock = hardwareSensor.Value.Value;
							if (currentCpuClock > maxCpuClock)
							{
								maxCpuClock = currentCpuClock;
							}
						}
					}
					// Voltage checks use the same first-match order: CPU core, then P-core, then
					// E-core.
					if (hardwareSensor.SensorType == SensorType.Voltage)
					{
						if (IsCpuVoltageSensor(hardwareSensor))
						{
							cpuVoltageText = formattedValue;
						}
						else if (IsPCoreVoltageSensor(hardwareSensor))
						{
							pCoreVoltageText = formattedValue;
						}
						else if (IsECoreVoltageSensor(hardwareSensor))
						{
							eCoreVoltageText = formattedValue;
						}
					}
					if (IsCpuCurrentSensor(hardwareSensor))
					{
						cpuCurrentText = formattedValue;
					}
				}
			}
			// DetectAmdCpuSensors results override package temperature, core max, power, voltage
			// and clock outright. They fill load, bus, cache and current only when those are still
			// blank.
			if (hardwareItem.HardwareType == HardwareType.Cpu)
			{
				AmdCpuDetectionResult amdCpuDetectionResult = DetectAmdCpuSensors(hardwareItem);
				if (amdCpuDetectionResult != null)
				{
					if (amdCpuDetectionResult.PackageTemperature.HasValue)
					{
						packageTempValue = amdCpuDetectionResult.PackageTemperature.Value;
						packageTempText = $"{packageTempValue:0} °C";
						overlayCpuTempValue = packageTempValue;
					}
					if (amdCpuDetectionResult.CoreMaxTemperature.HasValue)
					{
						coreMaxValue = amdCpuDetectionResult.CoreMaxTemperature.Value;
						coreMaxText = $"{coreMaxValue:0} °C";
					}
					if (amdCpuDetectionResult.PackagePower.HasValue)
					{
						cpuPowerValue = amdCpuDetectionResult.PackagePower.Value;
						cpuPowerText = $"{cpuPowerValue:0.0} W";
						overlayCpuPowerValue = cpuPowerValue;
					}
					if (amdCpuDetectionResult.TotalLoad.HasValue && string.IsNullOrWhiteSpace(cpuLoadText))
					{
						cpuSensorLoad = (float)amdCpuDetectionResult.TotalLoad.Value;
						cpuLoadText = $"{cpuSensorLoad:0} %";
						overlayCpuLoadValue = cpuSensorLoad;
					}
					if (amdCpuDetectionResult.CoreVoltage.HasValue)
					{
						cpuVoltageText = $"{amdCpuDetectionResult.CoreVoltage.Value:0.000} V";
					}
					// The highest core clock from detection replaces currentCpuClock, so the CPU
					// Clock row shows that value rather than the last sensor read.
					if (amdCpuDetectionResult.HighestCoreClock.HasValue)
					{
						double highestCoreClock = amdCpuDetectionResult.HighestCoreClock.Value;
						currentCpuClock = highestCoreClock;
						cpuClockFound = true;
						peakCpuClock = Math.Max(peakCpuClock, highestCoreClock);
						maxCpuClock = Math.Max(maxCpuClock, highestCoreClock);
					}
					if (string.IsNullOrWhiteSpace(busClockText) && amdCpuDetectionResult.BusClock.HasValue)
					{
						busClockText = $"{amdCpuDetectionResult.BusClock.Value:0.0} MHz";
					}
					if (string.IsNullOrWhiteSpace(cacheClockText) && amdCpuDetectionResult.CacheClock.HasValue)
					{
						cacheClockText = $"{amdCpuDetectionResult.CacheClock.Value:0} MHz";
					}
					if (string.IsNullOrWhiteSpace(cpuCurrentText) && amdCpuDetectionResult.CpuCurrent.HasValue)
					{
						cpuCurrentText = $"{amdCpuDetectionResult.CpuCurrent.Value:0.0} A";
					}
				}
			}
			// AMD legacy fallback. forceLoad is true when package temperature, power, clock
			// maximum or core voltage is still missing. maxCpuClock is a field kept across ticks,
			// so once any tick has seen a clock, that part of the test stays false. Values below
			// are written only where still missing, except NB voltage, which is taken whenever it
			// is positive.
			if (hardwareItem.HardwareType == HardwareType.Cpu && IsAmdCpuHardware(hardwareItem))
			{
				bool forceLoad = packageTempValue <= 0.0 || double.IsNaN(packageTempValue) || cpuPowerValue <= 0.0 || maxCpuClock <= 0.0 || string.IsNullOrWhiteSpace(cpuVoltageText);
				AmdCpuSensorSnapshot amdCpuSnapshot = GetAmdLegacyFallbackSnapshot(forceLoad);
				if (amdCpuSnapshot != null)
				{
					float? amdValue = amdCpuSnapshot.PackageTemperatureC ?? amdCpuSnapshot.TdieTemperatureC ?? amdCpuSnapshot.TctlTemperatureC;
					double? amdPackageTemp = amdValue;
					if ((packageTempValue <= 0.0 || double.IsNaN(packageTempValue)) && amdPackageTemp.HasValue && amdPackageTemp.Value > 0.0)
					{
						packageTempValue = amdPackageTemp.Value;
						packageTempText = $"{packageTempValue:0} °C";
						overlayCpuTempValue = packageTempValue;
					}
					if (coreMaxValue <= 0.0)
					{
						double? amdCoreMax = amdCpuSnapshot.CcdMaxTemperatureC;
						// Without a CCD maximum, the highest non-null core temperature is used, so
						// {null, 61.5, 64.0} gives 64.0. DefaultIfEmpty(0f) gives 0 when every
						// entry is null, and the positive check below then leaves core max
						// untouched.
						if (!amdCoreMax.HasValue && amdCpuSnapshot.CoreTemperaturesC != null && amdCpuSnapshot.CoreTemperaturesC.Count > 0)
						{
							amdCoreMax = amdCpuSnapshot.CoreTemperaturesC.Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty(0f)
								.Max();
						}
						if (amdCoreMax.HasValue && amdCoreMax.Value > 0.0)
						{
							coreMaxValue = amdCoreMax.Value;
							coreMaxText = $"{coreMaxValue:0} °C";
						}
					}
					if (cpuPowerValue <= 0.0)
					{
						amdValue = amdCpuSnapshot.PackagePowerW;
						if (amdValue.HasValue && amdValue.Value > 0f)
						{
							cpuPowerValue = amdValue.Value;
							cpuPowerText = $"{cpuPowerValue:0.0} W";
							overlayCpuPowerValue = cpuPowerValue;
						}
					}
					if (maxCpuClock <= 0.0)
					{
						double? amdClock = amdCpuSnapshot.PeakClockMHz ?? amdCpuSnapshot.AverageCoreClockMHz ?? amdCpuSnapshot.EffectiveClockMHz;
						if (amdClock.HasValue && amdClock.Value > 0.0)
						{
							currentCpuClock = amdClock.Value;
							cpuClockFound = true;
							peakCpuClock = Math.Max(peakCpuClock, amdClock.Value);
							maxCpuClock = Math.Max(maxCpuClock, amdClock.Value);
						}
					}
					if (string.IsNullOrWhiteSpace(cpuVoltageText))
					{
						double? amdVoltage = amdCpuSnapshot.CoreVoltageV ?? amdCpuSnapshot.CoreVidV;
						if (amdVoltage.HasValue && amdVoltage.Value > 0.0)
						{
							cpuVoltageText = $"{amdVoltage.Value:0.000} V";
						}
					}
					amdValue = amdCpuSnapshot.NorthbridgeVoltageV;
					if (amdValue.HasValue && amdValue.Value > 0f)
					{
						nbVoltageText = $"{amdValue.Value:0.000} V";
					}
					if (string.IsNullOrWhiteSpace(busClockText))
					{
						amdValue = amdCpuSnapshot.BusClockMHz;
						if (amdValue.HasValue && amdValue.Value > 0f)
						{
							busClockText = $"{amdValue.Value:0.0} MHz";
						}
					}
				}
			}
			// Intel legacy fallback. It fills package temperature, core max, power and clock only
			// where they are still missing, and unlike the AMD path it takes values without a
			// positive check.
			if (hardwareItem.HardwareType == HardwareType.Cpu && IsIntelCpuHardware(hardwareItem))
			{
				bool forceInspection = packageTempValue <= 0.0 || double.IsNaN(packageTempValue) || maxCpuClock <= 0.0 || cpuPowerValue <= 0.0;
				IntelLegacySensorSnapshot intelLegacyFallbackSnapshot = GetIntelLegacyFallbackSnapshot(hardwareItem, forceInspection);
				if (intelLegacyFallbackSnapshot != null)
				{
					double? intelValue = null;
					if (packageTempValue <= 0.0 || double.IsNaN(packageTempValue))
					{
						intelValue = intelLegacyFallbackSnapshot.PackageTemperatureC;
						if (intelValue.HasValue)
						{
							packageTempValue = intelValue.Value;
							packageTempText = $"{packageTempValue:0} °C";
							overlayCpuTempValue = packageTempValue;
						}
					}
					if (coreMaxValue <= 0.0)
					{
						intelValue = intelLegacyFallbackSnapshot.CoreMaxTemperatureC;
						if (intelValue.HasValue)
						{
							coreMaxValue = intelValue.Value;
							coreMaxText = $"{coreMaxValue:0} °C";
						}
					}
					if (cpuPowerValue <= 0.0)
					{
						intelValue = intelLegacyFallbackSnapshot.PackagePowerW;
						if (intelValue.HasValue)
						{
							cpuPowerValue = intelValue.Value;
							cpuPowerText = $"{cpuPowerValue:0.0} W";
							overlayCpuPowerValue = cpuPowerValue;
						}
					}
					if (maxCpuClock <= 0.0)
					{
						intelValue = intelLegacyFallbackSnapshot.MaxCoreClockMHz;
						if (intelValue.HasValue)
						{
							double intelClock = intelValue.Value;
							currentCpuClock = intelClock;
							cpuClockFound = true;
							peakCpuClock = Math.Max(peakCpuClock, intelClock);
							maxCpuClock = Math.Max(maxCpuClock, intelClock);
						}
					}
					// Per-core temperatures from the snapshot overwrite coreTemps slot by slot up
					// to the shorter of the two lengths, replacing library values. Null entries
					// leave their slot as it was.
					if (coreTemps != null && intelLegacyFallbackSnapshot.PhysicalCoreTemperaturesC.Count > 0)
					{
						int count = Math.Min(coreTemps.Length, intelLegacyFallbackSnapshot.PhysicalCoreTemperaturesC.Count);
						for (int index = 0; index < count; index++)
						{
							double? coreTemp = intelLegacyFallbackSnapshot.PhysicalCoreTemperaturesC[index];
							if (coreTemp.HasValue)
							{
								coreTemps[index] = (float)coreTemp.Value;
							}
						}
					}
				}
			}
			// Laptop fallback for the package temperature. It tries CPU items in order and stops
			// at the first positive reading. This block and the CPU row additions below sit inside
			// the hardware loop, so they run once for each top-level hardware item with the values
			// gathered so far.
			if ((packageTempValue <= 0.0 || double.IsNaN(packageTempValue)) && computer != null)
			{
				foreach (IHardware cpuHardware in computer.Hardware)
				{
					if (cpuHardware.HardwareType != HardwareType.Cpu)
					{
						continue;
					}
					double? laptopCpuTemperatureFallback = GetLaptopCpuTemperatureFallback(cpuHardware);
					if (laptopCpuTemperatureFallback.HasValue && laptopCpuTemperatureFallback.Value > 0.0)
					{
						packageTempValue = laptopCpuTemperatureFallback.Value;
						packageTempText = $"{packageTempValue:0} °C";
						overlayCpuTempValue = packageTempValue;
						break;
					}
				}
			}
			// packageTemp is written only with a positive, non-NaN value, so it keeps its previous
			// reading on a tick where none was found.
			if (packageTempValue > 0.0 && !double.IsNaN(packageTempValue))
			{
				packageTemp = (float)packageTempValue;
			}
			// Blank texts show as zero with their unit, while the maximum tracks the numeric
			// value, which may still be 0.
			AddSensor(cpuSection, "Package Temp", string.IsNullOrWhiteSpace(packageTempText) ? "0 °C" : packageTempText, $"{UpdateMaxValue("Package Temp", packageTempValue):0} °C", GetTemperatureBrush(packageTempValue));
			AddSensor(cpuSection, "Core Max", string.IsNullOrWhiteSpace(coreMaxText) ? "0 °C" : coreMaxText, $"{UpdateMaxValue("Core Max", coreMaxValue):0} °C", GetTemperatureBrush(coreMaxValue));
			AddSensor(cpuSection, "CPU Power", string.IsNullOrWhiteSpace(cpuPowerText) ? "0.0 W" : cpuPowerText, $"{UpdateMaxValue("CPU Power", cpuPowerValue):0.0} W", GetPowerBrush(cpuPowerValue));
			AddSensor(cpuSection, "CPU Usage", string.IsNullOrWhiteSpace(cpuLoadText) ? "0 %" : cpuLoadText, $"{UpdateMaxValue("CPU Usage", cpuSensorLoad):0} %", GetCoreUsageBrush(cpuSensorLoad));
			// The CPU Clock row needs cpuClockFound, which every path that sets currentCpuClock
			// sets: library clock sensors, AMD detection and the AMD and Intel fallbacks.
			if (cpuClockFound && currentCpuClock > 0.0)
			{
				// The row shows currentCpuClock, which may be the last clock sensor read rather
				// than the tick's peak.
				AddSensor(cpuSection, "CPU Clock", $"{currentCpuClock:0} MHz", $"{UpdateMaxValue("CPU Clock", currentCpuClock):0} MHz", InfoBrush);
			}
			if (!string.IsNullOrWhiteSpace(busClockText))
			{
				// The optional rows parse their own text after removing the unit, so "12.3 A"
				// becomes 12.3. They appear only when some source filled the text.
				AddSensor(cpuSection, "Bus Speed", busClockText, $"{UpdateMaxValue("Bus Speed", double.Parse(busClockText.Replace(" MHz", ""))):0.0} MHz", InfoBrush);
			}
			if (!string.IsNullOrWhiteSpace(cpuCurrentText))
			{
				AddSensor(cpuSection, "VR Out", cpuCurrentText, $"{UpdateMaxValue("VR Out", double.Parse(cpuCurrentText.Replace(" A", ""))):0.0} A", InfoBrush);
			}
			if (!string.IsNullOrWhiteSpace(cacheClockText))
			{
				AddSensor(cpuSection, "LLC Clock", cacheClockText, $"{UpdateMaxValue("LLC Clock", double.Parse(cacheClockText.Replace(" MHz", ""))):0} MHz", InfoBrush);
			}
			if (pCoreClockFound)
			{
				AddSensor(cpuSection, "P-Core Clock", pCoreClockText, $"{UpdateMaxValue("P-Core Clock", double.Parse(pCoreClockText.Replace(" MHz", ""))):0} MHz", InfoBrush);
			}
			if (eCoreClockFound)
			{
				AddSensor(cpuSection, "E-Core Clock", eCoreClockText, $"{UpdateMaxValue("E-Core Clock", double.Parse(eCoreClockText.Replace(" MHz", ""))):0} MHz", InfoBrush);
			}
			// Only the direct sub-hardware of this item is read here.
			foreach (IHardware sub in hardwareItem.SubHardware)
			{
				// Sub-hardware, such as the Super I/O chip under a motherboard, was refreshed with
				// its parent by RefreshAllHardware at the start of the tick.
				foreach (ISensor boardSensor in sub.Sensors)
				{
					if (!boardSensor.Value.HasValue)
					{
						continue;
					}
					string boardValueText = "";
					switch (boardSensor.SensorType)
					{
					case SensorType.Temperature:
						boardValueText = $"{boardSensor.Value.Value:0} °C";
						break;
					case SensorType.Voltage:
						boardValueText = $"{boardSensor.Value.Value:0.000} V";
						break;
					case SensorType.Fan:
						boardValueText = $"{boardSensor.Value.Value:0} RPM";
						break;
					case SensorType.Control:
						boardValueText = $"{boardSensor.Value.Value:0} %";
						break;
					case SensorType.Current:
						boardValueText = $"{boardSensor.Value.Value:0.0} A";
						break;
					case SensorType.Clock:
						boardValueText = $"{boardSensor.Value.Value:0} MHz";
						break;
					default:
						continue;
					}
					// The lower-cased name serves the loose matches further down, while the exact
					// matches compare the original name.
					string boardSensorName = boardSensor.Name.ToLower();
					// Exact-name matches come first. The CPU Fan RPM match also sets the overlay
					// value by running ParseValue on the new text.
					if (boardSensor.Name == "CPU Fan" && boardSensor.SensorType == SensorType.Fan)
					{
						cpuFanRpm = boardValueText;
						overlayCpuFanValue = ParseValue(cpuFanRpm);
					}
					else if (boardSensor.Name == "CPU Fan" && boardSensor.SensorType == SensorType.Control)
					{
						cpuFanPercent = boardValueText;
					}
					else if (boardSensor.Name == "Pump Fan" && boardSensor.SensorType == SensorType.Fan)
					{
						// The pump and case fan flags are set here, but the cooling rows at the
						// top of this method do not check them.
						pumpSensorDetected = true;
						pumpRpm = boardValueText;
					}
					else if (boardSensor.Name == "Pump Fan" && boardSensor.SensorType == SensorType.Control)
					{
						pumpSensorDetected = true;
						pumpPercent = boardValueText;
					}
					else if (boardSensor.Name == "System Fan #2" && boardSensor.SensorType == SensorType.Fan)
					{
						caseFanSensorDetected = true;
						caseFanRpm = boardValueText;
					}
					else if (boardSensor.Name == "System Fan #2" && boardSensor.SensorType == SensorType.Control)
					{
						caseFanSensorDetected = true;
						caseFanPercent = boardValueText;
					}
					// Loose name matches fill a cooling value only while it is still blank or
					// zero, and for the case fan percent also while it is "N/A". These are fields
					// kept across ticks, so a value set on an earlier tick also blocks these
					// matches unless another step cleared it.
					if ((caseFanPercent == "N/A" || caseFanPercent == "0 %" || string.IsNullOrWhiteSpace(caseFanPercent)) && boardSensor.SensorType == SensorType.Control && (boardSensorName.Contains("system fan") || boardSensorName.Contains("sys fan") || boardSensorName.Contains("chassis fan") || boardSensorName.Contains("cha fan") || boardSensorName.Contains("case fan") || boardSensorName.Contains("fan #2") || boardSensorName.Contains("fan #3") || boardSensorName.Contains("fan #4") || boardSensorName.Contains("fan 2") || boardSensorName.Contains("fan 3") || boardSensorName.Contains("fan 4")))
					{
						caseFanSensorDetected = true;
						caseFanPercent = boardValueText;
					}
					// The loose CPU fan RPM match sets only the text, not overlayCpuFanValue.
					if ((cpuFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(cpuFanRpm)) && boardSensor.SensorType == SensorType.Fan && boardSensorName.Contains("cpu") && boardSensorName.Contains("fan"))
					{
						cpuFanRpm = boardValueText;
					}
					if ((cpuFanPercent == "0 %" || string.IsNullOrWhiteSpace(cpuFanPercent)) && boardSensor.SensorType == SensorType.Control && boardSensorName.Contains("cpu") && boardSensorName.Contains("fan"))
					{
						cpuFanPercent = boardValueText;
					}
					if ((pumpRpm == "0 RPM" || string.IsNullOrWhiteSpace(pumpRpm)) && boardSensor.SensorType == SensorType.Fan && (boardSensorName.Contains("pump") || boardSensorName.Contains("aio") || boardSensorName.Contains("water")))
					{
						pumpSensorDetected = true;
						pumpRpm = boardValueText;
					}
					if ((pumpPercent == "0 %" || string.IsNullOrWhiteSpace(pumpPercent)) && boardSensor.SensorType == SensorType.Control && (boardSensorName.Contains("pump") || boardSensorName.Contains("aio") || boardSensorName.Contains("water")))
					{
						pumpSensorDetected = true;
						pumpPercent = boardValueText;
					}
					// Only a Fan sensor gives RPM text; the RPM parse above would fail on percent text.
					if ((caseFanRpm == "0 RPM" || string.IsNullOrWhiteSpace(caseFanRpm)) && boardSensor.SensorType == SensorType.Fan && (boardSensorName.Contains("system fan") || boardSensorName.Contains("sys fan") || boardSensorName.Contains("chassis fan") || boardSensorName.Contains("cha fan") || boardSensorName.Contains("case fan") || boardSensorName.Contains("fan #2") || boardSensorName.Contains("fan #3") || boardSensorName.Contains("fan #4") || boardSensorName.Contains("fan 2") || boardSensorName.Contains("fan 3") || boardSensorName.Contains("fan 4")))
					{
						caseFanRpm = boardValueText;
					}
					// VRM and PCH are exclusive, with VRM checked first. The M2 socket and CPU
					// socket checks stand on their own, so one sensor can feed more than one row
					// when the checks overlap.
					if (IsVrmTemperatureSensor(boardSensor))
					{
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "VRM MOS", $"{boardTemp:0} °C", $"{UpdateMaxValue("VRM MOS", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					else if (IsPchTemperatureSensor(boardSensor))
					{
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "PCH Temp", $"{boardTemp:0} °C", $"{UpdateMaxValue("PCH Temp", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					if (IsM2SocketTemperatureSensor(boardSensor))
					{
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "M2 SSD Socket", $"{boardTemp:0} °C", $"{UpdateMaxValue("M2 SSD Socket", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					if (IsCpuSocketTemperatureSensor(boardSensor))
					{
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "CPU Socket", $"{boardTemp:0} °C", $"{UpdateMaxValue("CPU Socket", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					// This set of checks also sets motherboardTempFound, which decides whether the
					// board temperature fallback runs after the loop.
					if (IsVrmTemperatureSensor(boardSensor))
					{
						motherboardTempFound = true;
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "VRM MOS", $"{boardTemp:0} °C", $"{UpdateMaxValue("VRM MOS", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					else if (IsPchTemperatureSensor(boardSensor))
					{
						motherboardTempFound = true;
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "PCH Temp", $"{boardTemp:0} °C", $"{UpdateMaxValue("PCH Temp", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					if (IsM2SocketTemperatureSensor(boardSensor))
					{
						motherboardTempFound = true;
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "M2 SSD Socket", $"{boardTemp:0} °C", $"{UpdateMaxValue("M2 SSD Socket", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					if (IsCpuSocketTemperatureSensor(boardSensor))
					{
						motherboardTempFound = true;
						double boardTemp = boardSensor.Value.Value;
						AddSensor(motherboardSection, "CPU Socket", $"{boardTemp:0} °C", $"{UpdateMaxValue("CPU Socket", boardTemp):0} °C", GetTemperatureBrush(boardTemp));
					}
					// Board rail voltages go to the first matching class, in the order +12 V, +5
					// V, RAM, SA, and keep their formatted text.
					if (IsPlus12VoltageSensor(boardSensor))
					{
						plus12Voltage = boardValueText;
					}
					else if (IsPlus5VoltageSensor(boardSensor))
					{
						plus5Voltage = boardValueText;
					}
					else if (IsRamVoltageSensor(boardSensor))
					{
						ramVoltage = boardValueText;
					}
					else if (IsSaVoltageSensor(boardSensor))
					{
						saVoltage = boardValueText;
					}
				}
			}
		}
		if (!motherboardTempFound)
		{
			TryReadMotherboardTemperatureFallback();
		}
		// The rail texts are passed by ref so the fallback can fill the rails the sensors left
		// blank.
		TryReadMotherboardVoltageFallback(ref plus12Voltage, ref plus5Voltage, ref ramVoltage, ref saVoltage);
		// Blank voltage texts become "0 V" so the double.Parse calls below read "0" instead of
		// failing on an empty string. E-core and NB voltages get no default, and their rows are
		// skipped when blank.
		if (string.IsNullOrWhiteSpace(cpuVoltageText))
		{
			cpuVoltageText = "0 V";
		}
		if (string.IsNullOrWhiteSpace(pCoreVoltageText))
		{
			pCoreVoltageText = "0 V";
		}
		if (string.IsNullOrWhiteSpace(gpuVoltage))
		{
			gpuVoltage = "0 V";
		}
		if (string.IsNullOrWhiteSpace(plus12Voltage))
		{
			plus12Voltage = "0 V";
		}
		if (string.IsNullOrWhiteSpace(plus5Voltage))
		{
			plus5Voltage = "0 V";
		}
		if (string.IsNullOrWhiteSpace(ramVoltage))
		{
			ramVoltage = "0 V";
		}
		if (string.IsNullOrWhiteSpace(saVoltage))
		{
			saVoltage = "0 V";
		}
		// The CPU Voltage and P-Core Voltage rows always appear, showing "0 V" when nothing was
		// read.
		AddSensor(voltageSection, "CPU Voltage", cpuVoltageText, $"{UpdateMaxValue("CPU Voltage", double.Parse(cpuVoltageText.Replace(" V", ""))):0.000} V", InfoBrush);
		if (!string.IsNullOrWhiteSpace(nbVoltageText))
		{
			AddSensor(voltageSection, "NB Voltage", nbVoltageText, $"{UpdateMaxValue("NB Voltage", double.Parse(nbVoltageText.Replace(" V", ""))):0.000} V", InfoBrush);
		}
		AddSensor(voltageSection, "P-Core Voltage", pCoreVoltageText, $"{UpdateMaxValue("P-Core Voltage", double.Parse(pCoreVoltageText.Replace(" V", ""))):0.000} V", InfoBrush);
		if (!string.IsNullOrWhiteSpace(eCoreVoltageText))
		{
			AddSensor(voltageSection, "E-Core Voltage", eCoreVoltageText, $"{UpdateMaxValue("E-Core Voltage", double.Parse(eCoreVoltageText.Replace(" V", ""))):0.000} V", InfoBrush);
		}
		double gpuVoltageValue = 0.0;
		// GPU voltage uses TryParse, and its maximum shows "N/A" while the value is not positive,
		// such as with the "0 V" default.
		double.TryParse(gpuVoltage.Replace(" V", ""), out gpuVoltageValue);
		AddSensor(voltageSection, "GPU Voltage", gpuVoltage, (gpuVoltageValue > 0.0) ? $"{UpdateMaxValue("GPU Voltage", gpuVoltageValue):0.000} V" : "N/A", InfoBrush);
		// The +12 V and +5 V values also choose their brush through GetPlus12VoltageBrush and
		// GetPlus5VoltageBrush.
		double plus12Value = double.Parse(plus12Voltage.Replace(" V", ""));
		AddSensor(voltageSection, "+12V", plus12Voltage, $"{UpdateMaxValue("+12V", plus12Value):0.000} V", GetPlus12VoltageBrush(plus12Value));
		double plus5Value = double.Parse(plus5Voltage.Replace(" V", ""));
		AddSensor(voltageSection, "+5V", plus5Voltage, $"{UpdateMaxValue("+5V", plus5Value):0.000} V", GetPlus5VoltageBrush(plus5Value));
		AddSensor(voltageSection, "RAM Voltage", ramVoltage, $"{UpdateMaxValue("RAM Voltage", double.Parse(ramVoltage.Replace(" V", ""))):0.000} V", InfoBrush);
		AddSensor(voltageSection, "SA Voltage", saVoltage, $"{UpdateMaxValue("SA Voltage", double.Parse(saVoltage.Replace(" V", ""))):0.000} V", InfoBrush);
		// The extended readouts run after all sections have been rebuilt. The GPU info values
		// below come from the shared GPU fields as the loop left them, or as earlier ticks left
		// them when no GPU was read.
		AddExtendedLibreSensorReadouts();
		// Each GPU info entry pairs UpdateInfoValue, for the text and brush, with
		// UpdateGpuInfoMax, for the numeric maximum.
		UpdateInfoValue("GPU Load", gpuLoad, GetCoreUsageBrush(gpuLoadValue));
		UpdateGpuInfoMax("GPU Load", gpuLoadValue);
		UpdateInfoValue("GPU Core Temp", gpuCoreTemp, GetTemperatureBrush(gpuCoreTempValue));
		UpdateGpuInfoMax("GPU Core Temp", gpuCoreTempValue);
		UpdateInfoValue("GPU Memory Temp", gpuMemTemp, GetTemperatureBrush(gpuMemTempValue));
		UpdateGpuInfoMax("GPU Memory Temp", gpuMemTempValue);
		UpdateInfoValue("GPU Power", gpuPower, GetGpuPowerBrush(gpuPowerValue));
		UpdateGpuInfoMax("GPU Power", gpuPowerValue);
		UpdateInfoValue("Core Clock", gpuCoreClock);
		UpdateGpuInfoMax("Core Clock", ParseValue(gpuCoreClock));
		UpdateInfoValue("Memory Clock", gpuMemClock);
		UpdateGpuInfoMax("Memory Clock", ParseValue(gpuMemClock));
		UpdateStorageInfoValues();
		try
		{
			if (netDownloadCounter != null)
			{
				// Counter values are divided by 1024 twice before formatting, so 5,242,880 becomes
				// 5.0. Any exception from the counters or from formatting is swallowed, and the
				// remaining steps still run.
				double downloadSpeed = netDownloadCounter.NextValue() / 1024f / 1024f;
				networkDownload = FormatNetworkSpeed(downloadSpeed);
				UpdateInfoValue("Download", networkDownload);
			}
			if (netUploadCounter != null)
			{
				double uploadSpeed = netUploadCounter.NextValue() / 1024f / 1024f;
				networkUpload = FormatNetworkSpeed(uploadSpeed);
				UpdateInfoValue("Upload", networkUpload);
			}
		}
		catch
		{
		}
		// currentCpuVoltageValue and overlayCpuClockValue change only on positive readings, so
		// they keep the last good value through a tick that found none. The overlay gets the
		// tick's peak clock rather than currentCpuClock.
		double cpuVoltageValue = ParseValue(cpuVoltageText);
		if (cpuVoltageValue > 0.0)
		{
			currentCpuVoltageValue = cpuVoltageValue;
		}
		if (peakCpuClock > 0.0)
		{
			overlayCpuClockValue = peakCpuClock;
		}
		// Tray icons are updated last, after the fields they may read have been set for this tick.
		UpdateTrayTemperatureIcons();

		// Name-based matching that writes GPU fields straight from one sensor. It is called for
		// each sensor of the GPU being read, after ReadGpuSensor, and returns at once for a sensor
		// without a value.
		void ApplyGpuSensorFallback(ISensor sensor)
		{
			if (!sensor.Value.HasValue)
			{
				return;
			}
			string sensorName = SensorName(sensor);
			double sensorValue = sensor.Value.Value;
			// Load uses the raw lower-cased name rather than SensorName. It accepts core-like
			// names unless they also mention another engine, such as memory, video or encode.
			if (sensor.SensorType == SensorType.Load)
			{
				sensorName = sensor.Name.ToLowerInvariant();
				string rawName = sensor.Name.ToLowerInvariant();
				bool isCoreLoad = sensorName == "d3d 3d" || sensorName == "gpu core" || sensorName == "gpu" || sensorName == "gpu core" || sensorName == "graphics" || sensorName.Contains("render");
				bool isOtherEngine = sensorName.Contains("memory") || sensorName.Contains("copy") || sensorName.Contains("video") || sensorName.Contains("encode") || sensorName.Contains("decode") || sensorName.Contains("compute") || sensorName.Contains("bus") || sensorName.Contains("media");
				if (isCoreLoad && !isOtherEngine)
				{
					// A "gpu core" load always wins and stops here. Other core-like loads only
					// fill the value while it is still negative, as after the -1 reset. With "D3D
					// 3D" at 40 and then "GPU Core" at 55 the result is 55, and in the reverse
					// order it stays 55.
					if (rawName == "gpu core")
					{
						gpuLoadValue = sensor.Value.Value;
						gpuLoad = $"{gpuLoadValue:0} %";
						return;
					}
					if (gpuLoadValue < 0.0)
					{
						gpuLoadValue = sensor.Value.Value;
						gpuLoad = $"{gpuLoadValue:0} %";
					}
				}
			}
			else if (sensor.SensorType == SensorType.Temperature)
			{
				// Temperature classes are tried in the order hot spot, memory, core, so a name
				// containing "junction" counts as memory.
				if (sensorName.Contains("hot spot") || sensorName.Contains("hotspot") || sensorName.Contains("gpu hotspot"))
				{
					gpuHotSpotTempValue = sensorValue;
					gpuHotSpotTemp = $"{gpuHotSpotTempValue:0} °C";
				}
				else if (sensorName.Contains("memory") || sensorName.Contains("vram") || sensorName.Contains("junction"))
				{
					gpuMemTempValue = sensorValue;
					gpuMemTemp = $"{gpuMemTempValue:0} °C";
				}
				else if (sensorName == "gpu core" || sensorName.Contains("gpu core") || sensorName.Contains("gpu temperature") || sensorName.Contains("edge") || sensorName == "core")
				{
					gpuCoreTempValue = sensorValue;
					gpuCoreTemp = $"{gpuCoreTempValue:0} °C";
				}
			}
			else if (sensor.SensorType == SensorType.Power)
			{
				// Power is taken only from package, board or total style names, so other power
				// rails of the GPU leave gpuPowerValue as it was.
				if (sensorName.Contains("gpu package") || sensorName.Contains("gpu power") || sensorName.Contains("board power") || sensorName.Contains("total graphics") || sensorName.Contains("graphics power") || sensorName.Contains("chip power") || sensorName.Contains("asic power") || sensorName.Contains("package power"))
				{
					gpuPowerValue = sensorValue;
					gpuPower = $"{gpuPowerValue:0.0} W";
				}
			}
			else if (sensor.SensorType == SensorType.Clock)
			{
				// A core clock must not mention memory or VRAM, and a memory clock needs one of
				// the memory phrases.
				if ((sensorName == "gpu core" || sensorName == "core" || sensorName.Contains("gpu core") || sensorName.Contains("graphics")) && !sensorName.Contains("memory") && !sensorName.Contains("vram"))
				{
					gpuCoreClock = $"{sensorValue:0} MHz";
				}
				else if (sensorName.Contains("gpu memory") || sensorName.Contains("memory clock") || sensorName.Contains("vram clock") || sensorName.Contains("mem clock"))
				{
					gpuMemClock = $"{sensorValue:0} MHz";
				}
			}
			else if (sensor.SensorType == SensorType.Voltage)
			{
				if (sensorName.Contains("gpu core") || sensorName.Contains("vddc") || sensorName.Contains("core voltage") || sensorName.Contains("vcore") || sensorName.Contains("gpu voltage") || sensorName.Contains("graphics voltage"))
				{
					gpuVoltage = $"{sensorValue:0.000} V";
				}
			}
			else if (sensor.SensorType == SensorType.Fan && (sensorName == "gpu fan" || sensorName == "fan" || sensorName.Contains("gpu fan") || sensorName.Contains("fan 1") || sensorName.Contains("fan #1") || sensorName.Contains("cooler")))
			{
				gpuFanRpm = $"{sensorValue:0} RPM";
			}
		}
	}
}
