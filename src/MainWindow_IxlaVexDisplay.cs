/*
 * Turns LibreHardwareMonitor readings into plain-text log blocks and WPF sensor rows. Each
 * Write*Log method refreshes the hardware, walks every device through EnumerateHardwareRecursive
 * and appends a timestamped block to its own writer, doing nothing when that writer is null; the
 * timer tick drives only the sensors log. ReadGpuSensor matches lowercase sensor names against
 * fixed lists and stores the matches in shared GPU fields as numbers and display strings.
 * CreateSection and AddInfoHeader build card panels, and AddSensor adds or refreshes rows in them,
 * keyed by section and name in sensorValues after ShouldHideSensorDisplay filters out empty
 * readings. AddExtendedLibreSensorReadouts picks a few extra board, CPU and GPU sensors and passes
 * them to AddSensor.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each tick appends one block to the sensors log; the temperature, voltage and full logs
        /// are not written from this handler.
        /// </summary>
        private void LoggingTimer_Tick(object sender, EventArgs e)
        {
            WriteSensorsLog();
        }

        /// <summary>
        /// Only builds a path and does not create the file. The path is "&lt;application base
        /// directory&gt;/HDT Lite Logs/&lt;folder&gt;/HDT
        /// Lite_&lt;prefix&gt;_&lt;timestamp&gt;.txt". The timestamp has one-second resolution, so
        /// two calls with the same folder and prefix within the same second return the same path.
        /// </summary>
        private string CreateLogFile(string folder, string prefix)
        {
            string folderPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "HDT Lite Logs",
                folder);

            // CreateDirectory creates every missing level of the path and does nothing if the
            // folder already exists, so this is safe to repeat on each call.
            Directory.CreateDirectory(folderPath);

            string fileName =
                $"HDT Lite_{prefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";

            return Path.Combine(folderPath, fileName);
        }

        /// <summary>
        /// Only starts the timer; the ticks write nothing until sensorsLogWriter has been assigned.
        /// </summary>
        private void StartLogging()
        {
            loggingTimer.Start();
        }

        /// <summary>
        /// The timer keeps running while the sensors writer is still open, so a caller must set
        /// sensorsLogWriter to null before calling this for the timer to stop.
        /// </summary>
        private void StopLoggingIfNeeded()
        {
            if (sensorsLogWriter == null)
            {
                loggingTimer.Stop();
            }
        }

        /// <summary>
        /// Appends one block holding every temperature reading that currently has a value, then a
        /// dashed separator line.
        /// </summary>
        private void WriteTemperatureLog()
        {
            if (temperatureLogWriter == null)
                return;

            // Refreshing first makes the values in this block current rather than left over from
            // the previous poll.
            RefreshAllHardware();

            temperatureLogWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (var hardware in computer.Hardware)
            {
                foreach (var device in EnumerateHardwareRecursive(hardware))
                {
                    foreach (var sensor in device.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Temperature)
                            continue;

                        // Sensors that have no reading yet are skipped, so a block can hold only
                        // the timestamp and the separator line.
                        if (!sensor.Value.HasValue)
                            continue;

                        // The "0.#" format keeps at most one decimal place, so 45.67 is written as
                        // "45.7" and 45.0 as "45". The format uses the current culture, so the
                        // decimal separator can be a comma.
                        temperatureLogWriter.WriteLine(
                            $"{device.Name} | {device.Identifier} | {sensor.Name} | {sensor.Identifier} | {sensor.Value.Value:0.#} °C"
                        );
                    }
                }
            }

            temperatureLogWriter.WriteLine("--------------------------------------------------");
            // Flushing after each block puts the whole block in the file straight away instead of
            // leaving it in the writer's buffer.
            temperatureLogWriter.Flush();
        }

        /// <summary>
        /// Works the same way as the temperature log, but keeps only voltage sensors.
        /// </summary>
        private void WriteVoltageLog()
        {
            if (voltageLogWriter == null)
                return;

            RefreshAllHardware();

            voltageLogWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (var hardware in computer.Hardware)
            {
                foreach (var device in EnumerateHardwareRecursive(hardware))
                {
                    foreach (var sensor in device.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Voltage)
                            continue;

                        if (!sensor.Value.HasValue)
                            continue;

                        // With "0.###", 1.2 is written as "1.2" and 1.23456 as "1.235".
                        voltageLogWriter.WriteLine(
                            $"{device.Name} | {device.Identifier} | {sensor.Name} | {sensor.Identifier} | {sensor.Value.Value:0.###} V"
                        );
                    }
                }
            }

            voltageLogWriter.WriteLine("--------------------------------------------------");
            voltageLogWriter.Flush();
        }

        /// <summary>
        /// Writes one header line per device, including devices with no readable sensors, followed
        /// by each sensor that has a value together with its unit, minimum and maximum.
        /// </summary>
        private void WriteSensorsLog()
        {
            if (sensorsLogWriter == null)
                return;

            RefreshAllHardware();

            sensorsLogWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (var hardware in computer.Hardware)
            {
                foreach (var device in EnumerateHardwareRecursive(hardware))
                {
                    // The device header is written before the sensors are filtered, so a device
                    // whose sensors all lack values still shows up, followed only by a blank line.
                    sensorsLogWriter.WriteLine(
                        $"[{device.HardwareType}] {device.Name} | {device.Identifier}"
                    );

                    foreach (var sensor in device.Sensors)
                    {
                        if (!sensor.Value.HasValue)
                            continue;

                        // "0.##" keeps at most two decimal places, so 3.14159 becomes "3.14" and
                        // 1500 stays "1500".
                        string value = sensor.Value.Value.ToString("0.##");

                        // Sensor types without a case here, such as data or throughput types, are
                        // written as a bare number with no unit.
                        switch (sensor.SensorType)
                        {
                            case SensorType.Temperature:
                                value += " °C";
                                break;

                            case SensorType.Voltage:
                                value += " V";
                                break;

                            case SensorType.Power:
                                value += " W";
                                break;

                            case SensorType.Clock:
                                value += " MHz";
                                break;

                            // Load and Control both get a percent sign, because both are
                            // percentages.
                            case SensorType.Load:
                            case SensorType.Control:
                                value += " %";
                                break;

                            case SensorType.Fan:
                                value += " RPM";
                                break;

                            case SensorType.Current:
                                value += " A";
                                break;
                        }

                        // Min and Max come from the sensor object itself. Either one is written as
                        // "N/A" when the sensor reports no value for it, and neither gets a unit
                        // appended.
                        string min =
                            sensor.Min.HasValue
                            ? sensor.Min.Value.ToString("0.##")
                            : "N/A";

                        string max =
                            sensor.Max.HasValue
                            ? sensor.Max.Value.ToString("0.##")
                            : "N/A";

                        sensorsLogWriter.WriteLine(
                            $"{sensor.SensorType} | {sensor.Name} | {sensor.Identifier} | " +
                            $"Value={value} | Min={min} | Max={max}"
                        );
                    }

                    // A blank line separates devices within one timestamped block.
                    sensorsLogWriter.WriteLine("");
                }
            }

            sensorsLogWriter.WriteLine("--------------------------------------------------");
            sensorsLogWriter.Flush();
        }

        /// <summary>
        /// Produces the same layout as the sensors log but without the Min and Max columns. Each
        /// block ends with an "=" separator and a blank line instead of a dashed line.
        /// </summary>
        private void WriteFullLog()
        {
            if (fullLogWriter == null)
                return;

            RefreshAllHardware();

            fullLogWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");

            foreach (var hardware in computer.Hardware)
            {
                foreach (var device in EnumerateHardwareRecursive(hardware))
                {
                    fullLogWriter.WriteLine(
                        $"[{device.HardwareType}] {device.Name} | {device.Identifier}"
                    );

                    foreach (var sensor in device.Sensors)
                    {
                        if (!sensor.Value.HasValue)
                            continue;

                        string value = sensor.Value.Value.ToString("0.##");

                        switch (sensor.SensorType)
                        {
                            case SensorType.Temperature:
                                value += " °C";
                                break;

                            case SensorType.Voltage:
                                value += " V";
                                break;

                            case SensorType.Power:
                                value += " W";
                                break;

                            case SensorType.Clock:
                                value += " MHz";
                                break;

                            case SensorType.Load:
                            case SensorType.Control:
                                value += " %";
                                break;

                            case SensorType.Fan:
                                value += " RPM";
                                break;

                            case SensorType.Current:
                                value += " A";
                                break;
                        }

                        // The unit is already part of value here, so a line reads, for example,
                        // "Temperature | CPU Package | <id> | 54.25 °C".
                        fullLogWriter.WriteLine(
                            $"{sensor.SensorType} | {sensor.Name} | {sensor.Identifier} | {value}"
                        );
                    }

                    fullLogWriter.WriteLine("");
                }
            }

            fullLogWriter.WriteLine("==================================================");
            fullLogWriter.WriteLine("");
            fullLogWriter.Flush();
        }

        /// <summary>
        /// Sensors without a value leave every GPU field as it was, so the fields keep their last
        /// known readings. When several sensors of one type match the same list, the one read last
        /// wins, except for load.
        /// </summary>
        private void ReadGpuSensor(ISensor sensor)
        {
            if (!sensor.Value.HasValue)
                return;

            // The name is lowercased once so that every comparison below ignores case.
            string name = sensor.Name.ToLowerInvariant();
            double value = sensor.Value.Value;

            if (sensor.SensorType == SensorType.Load)
            {
                // The main-load names must match exactly, while the sub-engine check looks for
                // substrings. A sensor counts only if it is a main name and contains none of the
                // sub-engine words.
                bool isMainGpuLoad =
                    name == "d3d 3d" ||
                    name == "gpu core" ||
                    name == "gpu" ||
                    name == "graphics";

                bool isSubEngineLoad =
                    name.Contains("memory") ||
                    name.Contains("copy") ||
                    name.Contains("video") ||
                    name.Contains("encode") ||
                    name.Contains("decode") ||
                    name.Contains("compute") ||
                    name.Contains("timer") ||
                    name.Contains("security") ||
                    name.Contains("bus");

                if (isMainGpuLoad && !isSubEngineLoad)
                {
                    // "gpu core" always overwrites the load. The other main names fill it in only
                    // while gpuLoadValue is still negative. For example, if "d3d 3d" reads 40 and
                    // "gpu core" later reads 38, the result is 38; if "gpu core" comes first, a
                    // later "gpu" reading is ignored.
                    if (name == "gpu core")
                    {
                        gpuLoadValue = sensor.Value.Value;
                        // "0" rounds to a whole number, so 37.6 is shown as "38 %".
                        gpuLoad = $"{gpuLoadValue:0} %";
                    }
                    else if (gpuLoadValue < 0)
                    {
                        gpuLoadValue = sensor.Value.Value;
                        gpuLoad = $"{gpuLoadValue:0} %";
                    }
                }
            }

            if (sensor.SensorType == SensorType.Temperature)
            {
                // Core and memory temperatures are checked independently, so a name that matches
                // both lists updates both fields.
                if (name == "gpu core" ||
                    name.Contains("gpu core") ||
                    name.Contains("gpu temperature") ||
                    name.Contains("edge"))
                {
                    gpuCoreTempValue = value;
                    gpuCoreTemp = $"{gpuCoreTempValue:0} °C";
                }

                if (name == "gpu memory" ||
                    name.Contains("gpu memory") ||
                    name.Contains("memory junction") ||
                    name.Contains("memory temperature") ||
                    name.Contains("vram"))
                {
                    gpuMemTempValue = value;
                    gpuMemTemp = $"{gpuMemTempValue:0} °C";
                }
            }

            if (sensor.SensorType == SensorType.Clock)
            {
                // The "graphics" match is guarded by the memory exclusion so that a name
                // containing both words is not taken as the core clock; any such name that
                // contains "memory clock" still updates the memory clock below.
                if ((name == "gpu core" ||
                     name.Contains("gpu core") ||
                     name.Contains("graphics")) &&
                    !name.Contains("memory"))
                {
                    gpuCoreClock = $"{value:0} MHz";
                }

                if (name == "gpu memory" ||
                    name.Contains("gpu memory") ||
                    name.Contains("memory clock") ||
                    name.Contains("vram clock"))
                {
                    gpuMemClock = $"{value:0} MHz";
                }
            }

            if (sensor.SensorType == SensorType.Power)
            {
                // Because "package" is matched on its own, any power sensor whose name contains
                // "package" counts as GPU power. The last match read wins.
                if (name.Contains("gpu package") ||
                    name.Contains("gpu power") ||
                    name.Contains("board power") ||
                    name.Contains("total graphics") ||
                    name.Contains("graphics power") ||
                    name.Contains("chip power") ||
                    name.Contains("asic power") ||
                    name.Contains("package"))
                {
                    gpuPowerValue = value;
                    gpuPower = $"{gpuPowerValue:0.0} W";
                }
            }

            if (sensor.SensorType == SensorType.Voltage)
            {
                if (name.Contains("gpu core") ||
                    name.Contains("vddc") ||
                    name.Contains("gpu voltage") ||
                    name.Contains("core voltage"))
                {
                    // The voltage keeps three decimal places, so 0.8625 becomes "0.863 V" (the
                    // exact rounding follows the double value).
                    gpuVoltage = $"{value:0.000} V";
                }
            }

            if (sensor.SensorType == SensorType.Fan)
            {
                // name.Contains("fan") already covers most of the other fan patterns, so in
                // practice any fan-type sensor whose name includes "fan" or "cooler", or equals
                // "gpu", sets the RPM.
                if (name == "gpu" ||
                    name == "gpu fan" ||
                    name.Contains("gpu fan") ||
                    name.Contains("fan 1") ||
                    name.Contains("fan #1") ||
                    name.Contains("cooler") ||
                    name.Contains("fan"))
                {
                    // The detection flag and the overlay value are set together with the RPM text,
                    // so all three always describe the same reading.
                    gpuFanRpmSensorDetected = true;
                    gpuFanRpm = $"{value:0} RPM";
                    overlayGpuFanValue = value;
                }
            }

            if (sensor.SensorType == SensorType.Control)
            {
                // Control sensors report the fan duty as a percentage. The same name patterns
                // apply as for RPM, except that a bare "gpu" name is not matched here.
                if (name == "gpu fan" ||
                    name.Contains("gpu fan") ||
                    name.Contains("fan 1") ||
                    name.Contains("fan #1") ||
                    name.Contains("cooler") ||
                    name.Contains("fan"))
                {
                    gpuFanPercent = $"{value:0} %";
                }
            }
        }

        /// <summary>
        /// Looks up the shared shadow in the window's resources on every call. A missing key gives
        /// null, which means no shadow, and a resource that is not an Effect makes the cast throw.
        /// </summary>
        private System.Windows.Media.Effects.Effect HdtPanelShadowEffect() => (System.Windows.Media.Effects.Effect)Resources["HdtPanelShadow"];

        /// <summary>
        /// Builds one card with a header row (icon, title and a MAX column label) and returns the
        /// inner panel, which AddSensor fills with rows. The card is added to SensorsPanel, except
        /// for the "Other / Unknown Sensors" card, which goes into SystemInfoPanel.
        /// </summary>
        private StackPanel CreateSection(string title)
        {
            StackPanel contentPanel = new StackPanel
            {
                Margin = new Thickness(0)
            };

            // The zero-gravity layout uses rounder corners (15 instead of 10), side margins of 3
            // instead of 0, and a bottom gap of 13 instead of 10.
            Border border = new Border
            {
                Background = HdtCardBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(1),

                CornerRadius =
                new CornerRadius(_zeroGravityLayout ? 15 : 10),
                
                Padding = new Thickness(10, 8, 10, 8),
                
                Margin = new Thickness(
                    _zeroGravityLayout ? 3 : 0,
                    0,
                    _zeroGravityLayout ? 3 : 0,
                    _zeroGravityLayout ? 13 : 10),
                
                Effect = HdtPanelShadowEffect()
            };

            Grid headerGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 7)
            };

            // The three columns are icon (auto width), title (fills the remaining space) and MAX
            // label (auto width), which keeps MAX aligned with the right-hand maximum column of
            // the rows.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            FrameworkElement sectionIcon = CreateSectionVectorIcon(title, false);
            sectionIcon.Width = 18;
            sectionIcon.Height = 14;
            sectionIcon.VerticalAlignment = VerticalAlignment.Center;
            sectionIcon.HorizontalAlignment = HorizontalAlignment.Center;
            sectionIcon.Margin = new Thickness(0, 1, 4, 0);

            TextBlock header = new TextBlock
            {
                Text = title,
                Foreground = HdtTextBrush,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The fixed 56-pixel width and the right alignment line the label up above each row's
            // maximum value.
            TextBlock maxHeader = new TextBlock
            {
                Text = "MAX",
                Foreground = HdtMutedTextBrush,
                FontSize = 13,
                Margin = new Thickness(0, 0, 10, 0),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 56,
                TextAlignment = TextAlignment.Right
            };

            // The flag is reset to false below, so a rebuilt header starts on the collapsed arrow.
            if (title == "Other / Unknown Sensors")
            {
                maxHeader.Text = "MAX ▶";
            }

            Grid.SetColumn(sectionIcon, 0);
            Grid.SetColumn(header, 1);
            Grid.SetColumn(maxHeader, 2);

            headerGrid.Children.Add(sectionIcon);
            headerGrid.Children.Add(header);
            headerGrid.Children.Add(maxHeader);

            contentPanel.Children.Add(headerGrid);

            // The title is compared as a literal string in three places, so renaming the section
            // means changing all three or it loses its toggle and its placement.
            if (title == "Other / Unknown Sensors")
            {
                otherUnknownSensorsExpanded = false;
                headerGrid.Cursor = Cursors.Hand;

                // The handler captures contentPanel and maxHeader, so it acts on this card only.
                // It flips the shared flag, which AddSensor also reads when it adds new rows to
                // the other-sensors section.
                headerGrid.MouseLeftButtonDown += (s, e) =>
                {
                    otherUnknownSensorsExpanded = !otherUnknownSensorsExpanded;
                    maxHeader.Text = otherUnknownSensorsExpanded ? "MAX ▼" : "MAX ▶";

                    // The loop starts at index 1 because child 0 is the header grid, which must
                    // stay visible so the card can be expanded again.
                    for (int i = 1; i < contentPanel.Children.Count; i++)
                    {
                        contentPanel.Children[i].Visibility =
                            otherUnknownSensorsExpanded
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                    }
                };
            }

            border.Child = contentPanel;

            if (title == "Other / Unknown Sensors")
            {
                SystemInfoPanel.Children.Add(border);
            }
            else
            {
                SensorsPanel.Children.Add(border);
            }

            return contentPanel;
        }

        /// <summary>
        /// Sections are identified by reference against the stored section fields. Cooling hides
        /// only pump rows that have no reading, CPU and GPU load rows are never hidden, and every
        /// other row in the CPU, GPU, voltage or motherboard sections is hidden when its value is
        /// zero or unavailable. Every other section shows every row.
        /// </summary>
        private bool ShouldHideSensorDisplay(StackPanel section, string name, string value)
        {
            bool isCpu = section == cpuSection;
            bool isGpu = section == gpuSection;
            bool isVoltage = section == voltageSection;
            bool isMotherboard = section == motherboardSection;

            if (section == coolingSection)
            {
                return name.Contains("Pump", StringComparison.OrdinalIgnoreCase)
                       && IsZeroOrNotAvailable(value);
            }

            // This exception lets a "CPU Total Load" row at "0 %" stay visible, while a CPU "Core
            // Clock" row at "0 MHz" is hidden.
            if ((isCpu || isGpu) &&
                name.Contains("Load", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if ((isCpu || isGpu || isVoltage || isMotherboard) &&
                IsZeroOrNotAvailable(value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats blank text, placeholder words and any number at or below zero as empty. Text that
        /// cannot be parsed as a number counts as a real value, so it is shown.
        /// </summary>
        private bool IsZeroOrNotAvailable(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;

            string cleaned = value.Trim();

            if (cleaned.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
                cleaned.Equals("NA", StringComparison.OrdinalIgnoreCase) ||
                cleaned.Equals("NaN", StringComparison.OrdinalIgnoreCase) ||
                cleaned.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                cleaned == "-")
                return true;

            // The order matters: "MB/s" and "GB/s" are removed before "MB" and "GB", and "W"
            // before "V", so that compound units do not leave stray letters behind. Replace is
            // case-sensitive, so for example "45 °C" becomes "45" and "1.200 V" becomes "1.200".
            string numericText = cleaned
                .Replace("°C", "")
                .Replace("%", "")
                .Replace("RPM", "")
                .Replace("MHz", "")
                .Replace("MB/s", "")
                .Replace("GB/s", "")
                .Replace("KB/s", "")
                .Replace("W", "")
                .Replace("V", "")
                .Replace("A", "")
                .Replace("GB", "")
                .Replace("MB", "")
                .Trim();

            // The current culture is tried first, to match values formatted with ToString
            // elsewhere; the invariant culture is the fallback for dot-decimal text. Negative
            // numbers also count as empty here, so "-5 V" is hidden.
            if (double.TryParse(numericText, NumberStyles.Any, CultureInfo.CurrentCulture, out double numberCurrent))
                return double.IsNaN(numberCurrent) || numberCurrent <= 0.0;

            if (double.TryParse(numericText, NumberStyles.Any, CultureInfo.InvariantCulture, out double numberInvariant))
                return double.IsNaN(numberInvariant) || numberInvariant <= 0.0;

            return false;
        }

        /// <summary>
        /// Adds a fixed set of extra readings that are selected by exact lowercase names. Board
        /// voltages go to the voltage section, numbered board temperatures to the motherboard
        /// section, two CPU voltages to the voltage section, and some GPU load engines to the GPU
        /// section. Any sensor that matches none of these is skipped.
        /// </summary>
        private void AddExtendedLibreSensorReadouts()
        {
            if (computer == null)
                return;

            foreach (var hardwareItem in computer.Hardware)
            {
                bool isBoard = hardwareItem.HardwareType == HardwareType.Motherboard;
                bool isCpu = hardwareItem.HardwareType == HardwareType.Cpu;

                bool isGpu =
                    hardwareItem.HardwareType == HardwareType.GpuNvidia ||
                    hardwareItem.HardwareType == HardwareType.GpuAmd ||
                    hardwareItem.HardwareType == HardwareType.GpuIntel;

                if (!isBoard && !isCpu && !isGpu)
                    continue;

                // Values that are NaN or infinite are skipped before formatting, so they never
                // reach UpdateMaxValue or the display.
                foreach (var sensor in EnumerateSensorsRecursive(hardwareItem))
                {
                    if (!sensor.Value.HasValue)
                        continue;

                    double value = sensor.Value.Value;

                    if (double.IsNaN(value) || double.IsInfinity(value))
                        continue;

                    string cleanName = sensor.Name.Trim();
                    string lower = cleanName.ToLowerInvariant();

                    // The defaults (no section, no suffix, a whole-number format) apply unless a
                    // branch below matches. The hardware-type and sensor-type pairs exclude one
                    // another, so at most one branch sets them.
                    StackPanel targetSection = null;
                    string displayName = cleanName;
                    string suffix = "";
                    string format = "0";

                    if (isBoard && sensor.SensorType == SensorType.Voltage)
                    {
                        if (lower == "vcc3v" ||
                            lower == "vsb3v" ||
                            lower == "cmos battery" ||
                            lower == "vbat" ||
                            lower == "+3.3v" ||
                            lower == "3.3v")
                        {
                            targetSection = voltageSection;
                            displayName = "Board " + cleanName;
                            suffix = " V";
                            format = "0.000";
                        }
                    }

                    if (isBoard && sensor.SensorType == SensorType.Temperature)
                    {
                        // StartsWith accepts any numbered board temperature, such as "temperature
                        // #3". These keep the default "0" format, so 41.6 is shown as "42 °C".
                        if (lower.StartsWith("temperature #") ||
                            lower.StartsWith("temp #"))
                        {
                            targetSection = motherboardSection;
                            displayName = "Board " + cleanName;
                            suffix = " °C";
                        }
                    }

                    if (isCpu && sensor.SensorType == SensorType.Voltage)
                    {
                        if (lower == "northbridge" ||
                            lower == "cpu cores")
                        {
                            targetSection = voltageSection;
                            displayName = "CPU " + cleanName + " Voltage";
                            suffix = " V";
                            format = "0.000";
                        }
                    }

                    if (isGpu && sensor.SensorType == SensorType.Load)
                    {
                        if (lower == "gpu memory controller" ||
                            lower == "gpu video engine" ||
                            lower == "gpu memory" ||
                            lower == "gpu bus" ||
                            lower == "gpu board power")
                        {
                            targetSection = gpuSection;
                            displayName = cleanName + " Load";
                            suffix = " %";
                            format = "0.0";
                        }
                    }

                    if (targetSection == null)
                        continue;

                    // The key combines the hardware group, the sensor type and the trimmed name,
                    // for example "Libre Extra / Board / Voltage / VBAT". It keeps these peaks
                    // apart from other readings that have similar display names.
                    string sourceKey =
                        "Libre Extra / " +
                        (isBoard ? "Board" : isCpu ? "CPU" : "GPU") +
                        " / " +
                        sensor.SensorType.ToString() +
                        " / " +
                        cleanName;

                    // Both texts use the same format and suffix. For example, a board voltage of
                    // 3.3021 shows "3.302 V", with the MAX column showing the value UpdateMaxValue
                    // returns for the key, formatted the same way.
                    string valueText = value.ToString(format) + suffix;
                    string maxText = UpdateMaxValue(sourceKey, value).ToString(format) + suffix;

                    AddSensor(
                        targetSection,
                        displayName,
                        valueText,
                        maxText,
                        suffix == " °C"
                            ? GetTemperatureBrush(value)
                            : InfoBrush
                    );
                }
            }
        }

        /// <summary>
        /// Creates a row the first time a section and name pair is seen and only updates its text
        /// and colours after that. The hide check runs first, so a row already on screen keeps its
        /// previous text while its value reads as zero or unavailable.
        /// </summary>
        private void AddSensor(StackPanel section, string name, string value, string maxValue, Brush color)
        {
            if (ShouldHideSensorDisplay(section, name, value))
                return;

            // The key includes the section's hash code, so the same name in two sections produces
            // two separate rows, and repeating a name in one section updates that row in place.
            string key = section.GetHashCode() + "_" + name;

            if (sensorValues.ContainsKey(key))
            {
                sensorValues[key].Item1.Text = value;
                sensorValues[key].Item1.Foreground = color;

                sensorValues[key].Item2.Text = maxValue;
                sensorValues[key].Item2.Opacity = 0.55;

                double maxNumber = 0;

                // Only the units listed here are stripped. A maximum such as "12.3 A" or an empty
                // maximum fails to parse and leaves maxNumber at 0, which then feeds any brush
                // chosen by name.
                double.TryParse(
                    maxValue.Replace("°C", "")
                            .Replace("%", "")
                            .Replace("W", "")
                            .Replace("V", "")
                            .Replace("MHz", "")
                            .Replace("RPM", "")
                            .Trim(),
                    out maxNumber);

                // The skin checks match a new row's, so the peak keeps the skin brush on refresh.
                if (IsBlackNoirSkin)
                {
                    sensorValues[key].Item2.Foreground = BlackNoirMaxBrush;
                }
                else if (IsRainbowABCDSkin)
                {
                    sensorValues[key].Item2.Foreground = RainbowMaxBrush;
                }
                else if (IsYellowChameleonSkin)
                {
                    sensorValues[key].Item2.Foreground = YellowChameleonMaxBrush;
                }
                else if (maxValue.Contains("°C"))
                {
                    sensorValues[key].Item2.Foreground =
                        GetTemperatureBrush(maxNumber);
                }
                else if (maxValue.Contains("W"))
                {
                    sensorValues[key].Item2.Foreground =
                        name.Contains("GPU")
                        ? GetGpuPowerBrush(maxNumber)
                        : GetPowerBrush(maxNumber);
                }
                else if (name.Contains("Usage") || name.Contains("Load"))
                {
                    sensorValues[key].Item2.Foreground =
                        GetCoreUsageBrush(maxNumber);
                }
                else if (name == "+12V")
                {
                    sensorValues[key].Item2.Foreground =
                        GetPlus12VoltageBrush(maxNumber);
                }
                else if (name == "+5V")
                {
                    sensorValues[key].Item2.Foreground =
                        GetPlus5VoltageBrush(maxNumber);
                }
                else
                {
                    sensorValues[key].Item2.Foreground = MaxInfoBrush;
                }

                return;
            }

            // A new row is a two-column grid: the name stretches on the left, and the current
            // value and the faded maximum sit side by side on the right.
            Grid grid = new Grid();

            grid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });

            grid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Auto
                });

            Border rowBorder = new Border
            {
                Background = HdtRowBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 0, 2),
                MinHeight = 20
            };

            // MaxWidth together with CharacterEllipsis cuts long names short with "…", so they
            // cannot push the value columns off the card.
            TextBlock nameText = new TextBlock
            {
                Text = name,
                Foreground = HdtTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxWidth = 260
            };

            TextBlock valueText = new TextBlock
            {
                Text = value,
                Foreground = color,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };

            double maxValueNumber = 0;

            double.TryParse(
                maxValue.Replace("°C", "")
                        .Replace("%", "")
                        .Replace("W", "")
                        .Replace("V", "")
                        .Replace("MHz", "")
                        .Replace("RPM", "")
                        .Trim(),
                out maxValueNumber);

            // This uses the same branch order as the update path. Skin brushes take priority over
            // brushes chosen by value, so changing one chain without the other makes new rows and
            // refreshed rows look different.
            Brush finalMaxValueColor;

            if (IsBlackNoirSkin)
            {
                finalMaxValueColor = BlackNoirMaxBrush;
            }
            else if (IsRainbowABCDSkin)
            {
                finalMaxValueColor = RainbowMaxBrush;
            }
            else if (IsYellowChameleonSkin)
            {
                finalMaxValueColor = YellowChameleonMaxBrush;
            }
            else if (maxValue.Contains("°C"))
            {
                finalMaxValueColor = GetTemperatureBrush(maxValueNumber);
            }
            else if (maxValue.Contains("W"))
            {
                finalMaxValueColor =
                    name.Contains("GPU")
                    ? GetGpuPowerBrush(maxValueNumber)
                    : GetPowerBrush(maxValueNumber);
            }
            else if (name.Contains("Usage") || name.Contains("Load"))
            {
                finalMaxValueColor =
                    GetCoreUsageBrush(maxValueNumber);
            }
            else if (name == "+12V")
            {
                finalMaxValueColor =
                    GetPlus12VoltageBrush(maxValueNumber);
            }
            else if (name == "+5V")
            {
                finalMaxValueColor =
                    GetPlus5VoltageBrush(maxValueNumber);
            }
            else
            {
                finalMaxValueColor = MaxInfoBrush;
            }

            TextBlock maxValueText = new TextBlock
            {
                Text = maxValue,
                Foreground = finalMaxValueColor,
                Opacity = 0.55,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                MinWidth = 60,
                FontSize = 12.5
            };

            StackPanel rightStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            valueText.Margin = new Thickness(0, 0, 10, 0);

            rightStack.Children.Add(valueText);
            rightStack.Children.Add(maxValueText);

            Grid.SetColumn(nameText, 0);
            Grid.SetColumn(rightStack, 1);

            grid.Children.Add(nameText);
            grid.Children.Add(rightStack);

            rowBorder.Child = grid;

            // Rows added while the other-sensors card is collapsed start hidden, so they match the
            // state of the header's toggle.
            if (section == otherSensorsSection && !otherUnknownSensorsExpanded)
            {
                rowBorder.Visibility = Visibility.Collapsed;
            }

            section.Children.Add(rowBorder);

            // Only the two TextBlocks are stored, which is enough for later calls to update the
            // row without searching the visual tree.
            sensorValues[key] =
                new ValueTuple<TextBlock, TextBlock>(
                    valueText,
                    maxValueText);
        }

        /// <summary>
        /// Passes an empty maximum, so the MAX column shows nothing. Its colour then falls through
        /// to the name-based branches with a parsed value of 0.
        /// </summary>
        private void AddSensor(StackPanel section, string name, string value, Brush color)
        {
            AddSensor(section, name, value, "", color);
        }

        /// <summary>
        /// Adds a card with an icon and title to SystemInfoPanel and stores its content panel in
        /// currentInfoSectionPanel. The card has no MAX column and no collapse toggle.
        /// </summary>
        private void AddInfoHeader(string text)
        {
            StackPanel sectionContentPanel =
                new StackPanel
                {
                    Margin = new Thickness(0)
                };

            Border border = new Border
            {
                Background = HdtCardBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(1),

                CornerRadius = new CornerRadius(10),

                Padding = new Thickness(10, 8, 10, 8),

                Margin =
                    new Thickness(
                        currentInfoSectionPanel == null ? 0 : 0,
                        currentInfoSectionPanel == null ? 9 : 0,
                        0,
                        10),

                Effect = HdtPanelShadowEffect()
            };

            Grid headerGrid =
                new Grid
                {
                    Margin = new Thickness(0, 0, 0, 7)
                };

            headerGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Auto
                });

            headerGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });

            // Passing true, together with a 24-pixel width instead of 18, gives info headers a
            // different icon size from sensor sections.
            FrameworkElement sectionIcon = CreateSectionVectorIcon(text, true);
            sectionIcon.Width = 24;
            sectionIcon.Height = 14;
            sectionIcon.VerticalAlignment = VerticalAlignment.Center;
            sectionIcon.HorizontalAlignment = HorizontalAlignment.Center;
            sectionIcon.Margin = new Thickness(0, 1, 4, 0);

            TextBlock header =
                new TextBlock
                {
                    Text = text,
                    Foreground = HdtTextBrush,
                    FontWeight = FontWeights.Bold,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center
                };

            Grid.SetColumn(sectionIcon, 0);
            Grid.SetColumn(header, 1);

            headerGrid.Children.Add(sectionIcon);
            headerGrid.Children.Add(header);

            sectionContentPanel.Children.Add(headerGrid);

            border.Child = sectionContentPanel;

            SystemInfoPanel.Children.Add(border);

            currentInfoSectionPanel = sectionContentPanel;
        }

        /// <summary>
        /// Attaches a right-click menu whose single "Copy" item puts the block's text on the
        /// clipboard. HdtBrush supplies theme brushes and falls back to the given system brushes.
        /// </summary>
        private void EnableCopy(TextBlock textBlock)
        {
            textBlock.Cursor = Cursors.Hand;
            textBlock.ToolTip = "Right click to copy";

            ContextMenu menu =
                new ContextMenu
                {
                    Background =
                        HdtBrush("HdtPanelBrush", Brushes.DimGray),

                    Foreground =
                        HdtBrush("HdtTextBrush", Brushes.White),

                    BorderBrush =
                        HdtBrush("HdtSoftBorderBrush", Brushes.Gray),

                    BorderThickness = new Thickness(1)
                };

            MenuItem copyItem =
                new MenuItem
                {
                    Header = "Copy",

                    Foreground =
                        HdtBrush("HdtTextBrush", Brushes.White),

                    Background =
                        HdtBrush("HdtButtonBrush", Brushes.DimGray)
                };

            // The text is read when the item is clicked, not when the menu is built, so a block
            // whose text is updated later copies its newest value.
            copyItem.Click += (s, e) =>
            {
                Clipboard.SetText(textBlock.Text);
            };

            menu.Items.Add(copyItem);

            textBlock.ContextMenu = menu;
        }
    }
}
