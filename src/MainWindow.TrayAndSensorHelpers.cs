/*
 * Shows chosen temperatures as icons in the notification area, saves that choice in the current
 * user's registry, and provides sensor helpers for the main window. UpdateTrayTemperatureIcons
 * compares three dictionaries keyed by source key (the NotifyIcons, the Icons drawn for them, and
 * the last rounded readings) against the selection and the sources that have a reading now.
 * RemoveTrayTemperatureIcon and DisposeTrayTemperatureIcons clear all three dictionaries together.
 * The dialog and the registry load and save feed the selection set. The remaining helpers match
 * LibreHardwareMonitor sensors by lowercased name substrings and scores, format and parse values,
 * track running maxima, and classify GPUs as integrated or dedicated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CpuTool
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Runs at most once per second unless forced. Icons for keys that are no longer selected or
    /// have no source are removed first. Each remaining selected source is then read once and its
    /// icon is created, updated or removed. An icon is redrawn only when its rounded reading
    /// changes. For example, 64.4 then 64.2 both round to 64, so the bitmap is kept. 64.4 then 64.6
    /// gives 65, so it is redrawn. The tooltip text is refreshed on every pass.
    /// </summary>
    private void UpdateTrayTemperatureIcons(bool force = false)
    {
        // The timestamp is set before any work, so a call that returns early still counts as the
        // last refresh.
        if (!force && DateTime.UtcNow - lastTrayTemperatureRefresh < TimeSpan.FromSeconds(1))
            return;

        lastTrayTemperatureRefresh = DateTime.UtcNow;

        // With nothing selected, every tray temperature icon and its drawn image is released at
        // once.
        if (selectedTrayTemperatureSensors.Count == 0)
        {
            DisposeTrayTemperatureIcons();
            return;
        }

        // The lookup ignores case, so a key stored with different casing in the registry still
        // finds its source.
        var availableSources = GetAvailableTrayTemperatureSources()
            .ToDictionary(source => source.Key, StringComparer.OrdinalIgnoreCase);

        // The keys are copied with ToList because RemoveTrayTemperatureIcon changes the dictionary
        // during this loop.
        foreach (var key in trayTemperatureIcons.Keys.ToList())
        {
            if (!selectedTrayTemperatureSensors.Contains(key) || !availableSources.ContainsKey(key))
                RemoveTrayTemperatureIcon(key);
        }

        foreach (var key in selectedTrayTemperatureSensors)
        {
            // A selected key with no reading now is skipped rather than removed from the
            // selection, so its icon returns once the sensor reads again.
            if (!availableSources.TryGetValue(key, out var source))
                continue;

            var value = source.ReadValue();

            // Readings that are missing, zero or below, or above 150 hide that source's icon
            // instead of drawing an out-of-range number.
            if (!value.HasValue || value.Value <= 0 || value.Value > 150)
            {
                RemoveTrayTemperatureIcon(key);
                continue;
            }

            var roundedValue = (int)Math.Round(value.Value);
            // Forced calls, new icons, and icons with no recorded value always redraw. Otherwise
            // only a change in the rounded value triggers a redraw.
            var shouldRedraw = force
                || !trayTemperatureIcons.ContainsKey(key)
                || !trayTemperatureLastRoundedValues.TryGetValue(key, out var lastRoundedValue)
                || lastRoundedValue != roundedValue;

            if (!trayTemperatureIcons.TryGetValue(key, out var trayIcon))
            {
                // The icon starts hidden, so nothing appears in the tray before it has an image.
                // Visible is set only after the drawing step below.
                trayIcon = new WinForms.NotifyIcon
                {
                    Visible = false
                };

                // Double-clicking any temperature icon restores and activates the main window and
                // hides the main tray icon. The work runs through the window's dispatcher.
                trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                    Activate();

                    if (this.trayIcon is not null)
                        this.trayIcon.Visible = false;
                });

                trayTemperatureIcons[key] = trayIcon;
                // A new NotifyIcon has no image yet, so it must be drawn even when the rounded
                // value matches an older entry.
                shouldRedraw = true;
            }

            trayIcon.Text = BuildTrayTemperatureTooltip(source.Label, value.Value);

            if (shouldRedraw)
            {
                // The new image is created before the old one is disposed. The drawn Icons are
                // kept in their own dictionary so each can be released when it is replaced or
                // removed.
                var icon = CreateTrayTemperatureIcon(source.TrayLabel, value.Value);

                if (trayTemperatureDrawingIcons.TryGetValue(key, out var previousIcon))
                    previousIcon.Dispose();

                trayTemperatureDrawingIcons[key] = icon;
                trayIcon.Icon = icon;
                trayTemperatureLastRoundedValues[key] = roundedValue;
            }

            trayIcon.Visible = true;
        }
    }

    /// <summary>
    /// The text is cut to its first 120 characters when it is longer. A shorter string is returned
    /// unchanged, for example "CPU: 63 °C".
    /// </summary>
    private string BuildTrayTemperatureTooltip(string label, double value)
    {
        var tooltip = $"{label}: {value:0} °C";

        if (tooltip.Length <= 120)
            return tooltip;

        return tooltip[..120];
    }

    /// <summary>
    /// Draws the rounded temperature centered on a transparent 32-pixel bitmap, as a black shadow
    /// offset by one pixel and then the text in the temperature color. Three-digit values use an 18
    /// px font and shorter ones 20 px, so that 100 to 150 still fit. The text is raised by one
    /// pixel from exact center.
    /// </summary>
    private Icon CreateTrayTemperatureIcon(string trayLabel, double temperature)
    {
        const int iconSize = 32;

        using var bitmap = new Bitmap(iconSize, iconSize, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);

        graphics.Clear(System.Drawing.Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var text = ((int)Math.Round(temperature)).ToString();

        using var font = new System.Drawing.Font(
            "Segoe UI",
            text.Length >= 3 ? 18 : 20,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Pixel);

        var size = graphics.MeasureString(text, font);
        var textX = (iconSize - size.Width) / 2;
        var textY = (iconSize - size.Height) / 2 - 1;

        using var shadowBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, 0, 0, 0));
        using var textBrush = new System.Drawing.SolidBrush(GetTrayTemperatureDrawingColor(temperature));

        graphics.DrawString(text, font, shadowBrush, textX + 1, textY + 1);
        graphics.DrawString(text, font, textBrush, textX, textY);

        // GetHicon creates an unmanaged icon handle. FromHandle does not take ownership of it, so
        // the clone is the Icon that is returned, and the handle is destroyed in finally even if
        // cloning throws.
        var iconHandle = bitmap.GetHicon();

        try
        {
            using var temporaryIcon = System.Drawing.Icon.FromHandle(iconHandle);
            return (Icon)temporaryIcon.Clone();
        }
        finally
        {
            DestroyIcon(iconHandle);
        }
    }

    /// <summary>
    /// Reuses the window's temperature brush so the tray digits match the window's colors. A
    /// non-solid brush falls back to the value brush, then to white.
    /// </summary>
    private System.Drawing.Color GetTrayTemperatureDrawingColor(double temperature)
    {
        if (GetTemperatureBrush(temperature) is SolidColorBrush temperatureBrush)
        {
            var color = temperatureBrush.Color;
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        if (HdtValueBrush is SolidColorBrush valueBrush)
        {
            var color = valueBrush.Color;
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        return System.Drawing.Color.White;
    }

    /// <summary>
    /// Each of the three dictionaries is cleaned up separately, so a key present in only some of
    /// them is still removed from all. The NotifyIcon is hidden and loses its image before
    /// disposal, and only then is the drawn Icon disposed.
    /// </summary>
    private void RemoveTrayTemperatureIcon(string key)
    {
        if (trayTemperatureIcons.TryGetValue(key, out var trayIcon))
        {
            trayIcon.Visible = false;
            trayIcon.Icon = null;
            trayIcon.Dispose();
            trayTemperatureIcons.Remove(key);
        }

        if (trayTemperatureDrawingIcons.TryGetValue(key, out var drawingIcon))
        {
            drawingIcon.Dispose();
            trayTemperatureDrawingIcons.Remove(key);
        }

        trayTemperatureLastRoundedValues.Remove(key);
    }

    /// <summary>
    /// Same teardown as RemoveTrayTemperatureIcon, applied to every key at once. The selection set
    /// itself is not changed.
    /// </summary>
    private void DisposeTrayTemperatureIcons()
    {
        foreach (var trayIcon in trayTemperatureIcons.Values)
        {
            trayIcon.Visible = false;
            trayIcon.Icon = null;
            trayIcon.Dispose();
        }

        trayTemperatureIcons.Clear();

        foreach (var icon in trayTemperatureDrawingIcons.Values)
            icon.Dispose();

        trayTemperatureDrawingIcons.Clear();
        trayTemperatureLastRoundedValues.Clear();
    }

    /// <summary>
    /// The tray offers the temperatures the board fans can follow, read the same way, so the
    /// icon shows what the window shows. Only sources with a reading now are listed.
    /// </summary>
    private List<TrayTemperatureSource> GetAvailableTrayTemperatureSources()
    {
        var sources = new List<TrayTemperatureSource>();
        // Three fixed keys are checked. Each is listed only when it has a reading at this moment.
        foreach (var (key, label) in new[] { ("CPU", "CPU"), ("GPU", "GPU"), ("MB", "Motherboard") })
        {
            if (ReadBoardFanTemperature(key).HasValue)
                sources.Add(new TrayTemperatureSource { Key = key, Label = label, ReadValue = () => ReadBoardFanTemperature(key) });
        }

        return sources;
    }

    private void LoadTrayTemperatureSelection()
    {
        // Kept beside the other tray settings. A missing or unreadable value leaves nothing
        // selected, so no temperature icon appears.
        try
        {
            using RegistryKey? settingsKey = Registry.CurrentUser.OpenSubKey(@"Software\HDTLite", false);
            // UnionWith adds the stored keys to whatever the set already holds. A value of any
            // type other than a multi-string is ignored.
            if (settingsKey?.GetValue(TrayTemperatureRegistryValue) is string[] keys)
                selectedTrayTemperatureSensors.UnionWith(keys);
        }
        catch
        {
        }
    }

    private void SaveTrayTemperatureSelection()
    {
        // A multi-string holds one key per entry, so no separator has to be kept out of the keys.
        // A failed save only loses the choice for the next start.
        try
        {
            using RegistryKey settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\HDTLite");
            settingsKey.SetValue(TrayTemperatureRegistryValue, selectedTrayTemperatureSensors.ToArray(), RegistryValueKind.MultiString);
        }
        catch
        {
        }
    }

    private void TrayTemperatureView_Click(object sender, RoutedEventArgs e)
    {
        // Built like the themed dialogs; Escape closes it without applying anything.
        Window dialog = new()
        {
            Title = "Tray temperature view",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this
        };
        ThemedChrome.MakeBorderless(dialog);

        StackPanel panel = new();
        panel.Children.Add(ThemedChrome.CreateTitle(dialog, dialog.Title));

        var checkBoxes = new List<(string Key, CheckBox Box)>();
        // The dialog offers only sources that have a reading now, so it can have no check boxes at
        // all and still show the OK button.
        foreach (var source in GetAvailableTrayTemperatureSources())
        {
            CheckBox box = new() { Content = source.Label, IsChecked = selectedTrayTemperatureSensors.Contains(source.Key), Margin = new Thickness(0, 3, 0, 3) };
            box.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            checkBoxes.Add((source.Key, box));
            panel.Children.Add(box);
        }

        Button okButton = ThemedChrome.CreateButton("OK");
        okButton.Margin = new Thickness(0, 16, 0, 0);
        // Setting DialogResult closes the dialog. Only this path returns true from ShowDialog.
        okButton.Click += (_, _) => dialog.DialogResult = true;
        panel.Children.Add(okButton);

        dialog.Content = ThemedChrome.CreateShell(panel);

        // Closing the dialog any other way leaves both the selection and the registry unchanged.
        if (dialog.ShowDialog() != true)
            return;

        // Only the listed sources change. A key chosen earlier whose sensor has no reading now
        // stays selected, so its icon returns with the reading.
        foreach (var (key, box) in checkBoxes)
        {
            if (box.IsChecked == true)
                selectedTrayTemperatureSensors.Add(key);
            else
                selectedTrayTemperatureSensors.Remove(key);
        }

        SaveTrayTemperatureSelection();
        // Forcing bypasses the one-second throttle and redraws every icon, so the new choice shows
        // at once.
        UpdateTrayTemperatureIcons(force: true);
    }

    /// <summary>
    /// Saves the menu item's current check state as a DWORD, 1 or 0. On failure the message is
    /// shown in a themed dialog, and the menu item keeps its new check state.
    /// </summary>
    private void CloseToTray_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\HDTLite");
            key.SetValue("ClosingMinimizesToTray", CloseToTrayMenuItem.IsChecked ? 1 : 0, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            new ThemedMessageDialog(
                "HDT Lite - Tray Settings Error",
                ex.Message,
                "OK",
                false)
            {
                Owner = this
            }.ShowDialog();
        }
    }

    /// <summary>
    /// Adds an info row only for fields that are present and non-empty. A null entry adds nothing.
    /// </summary>
    private void AddGpuDbInfo(GpuDbEntry? gpu)
    {
        if (gpu == null)
            return;

        if (!string.IsNullOrWhiteSpace(gpu.vendor))
            AddInfo("Vendor", gpu.vendor, null);

        if (!string.IsNullOrWhiteSpace(gpu.architecture))
            AddInfo("Architecture", gpu.architecture, null);

        if (gpu.memory != null)
        {
            if (!string.IsNullOrWhiteSpace(gpu.memory.type))
                AddInfo("Memory type", gpu.memory.type, null);

            // A bus width of 0 or less is treated as unknown. For example, 256 gives "256-bit".
            if (gpu.memory.bus_width > 0)
                AddInfo("Memory bus", $"{gpu.memory.bus_width}-bit", null);
        }

        if (gpu.compute_units != null)
        {
            // Each compute unit key becomes a label: underscores turn into spaces and the first
            // letter is capitalized. For example, "shader_units" gives "Shader units".
            foreach (var kv in gpu.compute_units)
            {
                string label = kv.Key.Replace("_", " ");
                label = char.ToUpper(label[0]) + label.Substring(1);
                AddInfo(label, kv.Value.ToString(), null);
            }
        }
    }

    /// <summary>
    /// Reads gpu.db.json from the application's base directory. A missing file leaves gpuDatabase
    /// as it was. A read or parse failure, or JSON that deserializes to null, sets it to an empty
    /// dictionary.
    /// </summary>
    private void LoadGpuDatabase()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gpu.db.json");

            if (!File.Exists(path))
                return;

            string json = File.ReadAllText(path);
            gpuDatabase = JsonSerializer.Deserialize<Dictionary<string, GpuDbEntry>>(json) ?? new();
        }
        catch
        {
            gpuDatabase = new();
        }
    }

    /// <summary>
    /// Returns the first sensor on the preferred GPU that has a value and a used-memory name, shown
    /// in GB. Returns an empty string when there is no GPU, no match, or any exception.
    /// </summary>
    private string GetUsedGpuMemory()
    {
        try
        {
            var gpu = GetPreferredMonitoringGpu();
            if (gpu is null)
                return "";

            gpu.Update();

            foreach (var sensor in EnumerateSensorsRecursive(gpu))
            {
                if (!sensor.Value.HasValue)
                    continue;

                var name = sensor.Name.ToLowerInvariant();

                if (name.Contains("memory used") ||
                    name.Contains("gpu memory used") ||
                    name.Contains("dedicated memory used") ||
                    name.Contains("frame buffer used") ||
                    name.Contains("vram used"))
                {
                    double value = sensor.Value.Value;

                    // SmallData values are converted from MB to GB. Any other value above 128 is
                    // also divided by 1024. For example, 6144 gives "6 GB", while 5.5 stays "5.5
                    // GB".
                    if (sensor.SensorType == LibreHardwareMonitor.Hardware.SensorType.SmallData)
                        value = value / 1024.0;
                    else if (value > 128)
                        value = value / 1024.0;

                    return $"{value:0.#} GB";
                }
            }
        }
        catch { }

        return "";
    }

    /// <summary>
    /// Matches by lowercase substrings. Generic first-fan and first-system-fan names count as the
    /// CPU fan here, and IsCaseFanSensor relies on that to exclude them.
    /// </summary>
    private bool IsCpuFanSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        string name = sensor.Name.ToLower();

        return
            name.Contains("cpu fan") ||
            name.Contains("cpu_fan") ||
            name.Contains("cpu-fan") ||
            name.Contains("processor fan") ||
            name.Contains("fan #1") ||
            name.Contains("fan 1") ||
            name.Contains("system fan #1") ||
            name.Contains("sys fan #1") ||
            name.Contains("cha fan #1") ||
            name.Contains("chassis fan #1") ||
            name.Contains("aio pump fan") ||
            name.Contains("cpu opt");
    }

    /// <summary>
    /// Runs only when no CPU fan speed is known yet, meaning the text is empty or "0 RPM". It
    /// searches every motherboard hardware item and its sub-hardware for fan sensors reading
    /// between 0 (exclusive) and 20000 RPM, and keeps the highest-scoring name. Returns true only
    /// when it stored a value.
    /// </summary>
    private bool TryReadMotherboardCpuFanFallback()
    {
        if (computer == null)
            return false;

        if (!string.IsNullOrWhiteSpace(cpuFanRpm) && cpuFanRpm != "0 RPM")
            return false;

        LibreHardwareMonitor.Hardware.ISensor? bestSensor = null;
        int bestScore = 0;

        foreach (var hardware in computer.Hardware)
        {
            if (hardware.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Motherboard)
                continue;

            foreach (var hardwareItem in EnumerateHardwareRecursive(hardware))
            {
                foreach (var sensor in hardwareItem.Sensors)
                {
                    if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
                        continue;

                    if (!sensor.Value.HasValue)
                        continue;

                    double value = sensor.Value.Value;

                    if (value <= 0 || value > 20000)
                        continue;

                    string name = sensor.Name.Trim().ToLowerInvariant();
                    int score = 0;

                    // Scores rank how surely a name means the CPU fan. Generic names must match
                    // exactly. A score of 0 is never chosen. Because the comparison is strictly
                    // greater, the first sensor found wins a tie. For example, "CPU Fan" at 100
                    // beats "Fan #1" at 50.
                    if (name.Contains("cpu fan") || name.Contains("cpu_fan") || name.Contains("cpu-fan"))
                        score = 100;
                    else if (name.Contains("processor fan"))
                        score = 95;
                    else if (name.Contains("cpu cooler"))
                        score = 90;
                    else if (name.Contains("cpu opt") || name.Contains("cpu optional"))
                        score = 80;
                    else if (name == "fan #1" || name == "fan 1")
                        score = 50;
                    else if (name == "system fan #1" || name == "sys fan #1" || name == "cha fan #1" || name == "chassis fan #1")
                        score = 30;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestSensor = sensor;
                    }
                }
            }
        }

        if (bestSensor == null)
            return false;

        double rpm = bestSensor.Value ?? 0;

        // Both the displayed text and the overlay value are set from the chosen sensor.
        cpuFanRpm = $"{rpm:0} RPM";
        overlayCpuFanValue = rpm;

        return true;
    }

    /// <summary>
    /// Same search as the CPU fan fallback, applied to pump names. It runs only while the pump
    /// speed is empty or "0 RPM", and it also marks a pump sensor as detected.
    /// </summary>
    private bool TryReadMotherboardPumpFallback()
    {
        if (computer == null)
            return false;

        if (!string.IsNullOrWhiteSpace(pumpRpm) && pumpRpm != "0 RPM")
            return false;

        LibreHardwareMonitor.Hardware.ISensor? bestSensor = null;
        int bestScore = 0;

        foreach (var hardware in computer.Hardware)
        {
            if (hardware.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Motherboard)
                continue;

            foreach (var hardwareItem in EnumerateHardwareRecursive(hardware))
            {
                foreach (var sensor in hardwareItem.Sensors)
                {
                    if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
                        continue;

                    if (!sensor.Value.HasValue)
                        continue;

                    double value = sensor.Value.Value;

                    if (value <= 0 || value > 20000)
                        continue;

                    string name = sensor.Name.Trim().ToLowerInvariant();
                    int score = 0;

                    // Exact "pump" or "pump fan" ranks highest, then AIO and water pump spellings,
                    // then any name with "pump", and last a bare "aio".
                    if (name == "pump fan" || name == "pump")
                        score = 100;
                    else if (name.Contains("aio pump"))
                        score = 98;
                    else if (name.Contains("water pump") || name.Contains("water_pump") || name.Contains("w_pump") || name.Contains("wpump"))
                        score = 95;
                    else if (name.Contains("pump"))
                        score = 90;
                    else if (name.Contains("aio"))
                        score = 75;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestSensor = sensor;
                    }
                }
            }
        }

        if (bestSensor == null)
            return false;

        double rpm = bestSensor.Value ?? 0;

        pumpRpm = $"{rpm:0} RPM";
        pumpSensorDetected = true;

        return true;
    }

    /// <summary>
    /// Same motherboard search for a case fan, active only while the case fan text is empty or "0
    /// RPM". On success it also marks the case fan as detected.
    /// </summary>
    private bool TryReadMotherboardCaseFanFallback()
    {
        if (computer == null)
            return false;

        if (!string.IsNullOrWhiteSpace(caseFanRpm) && caseFanRpm != "0 RPM")
            return false;

        LibreHardwareMonitor.Hardware.ISensor? bestSensor = null;
        int bestScore = 0;

        foreach (var hardware in computer.Hardware)
        {
            if (hardware.HardwareType != LibreHardwareMonitor.Hardware.HardwareType.Motherboard)
                continue;

            foreach (var hardwareItem in EnumerateHardwareRecursive(hardware))
            {
                foreach (var sensor in hardwareItem.Sensors)
                {
                    if (sensor.SensorType != LibreHardwareMonitor.Hardware.SensorType.Fan)
                        continue;

                    if (!sensor.Value.HasValue)
                        continue;

                    double value = sensor.Value.Value;

                    if (value <= 0 || value > 20000)
                        continue;

                    string name = sensor.Name.Trim().ToLowerInvariant();

                    // Names that look like CPU, pump or liquid-cooling headers are rejected before
                    // scoring, so they can never be picked as a case fan.
                    if (name.Contains("cpu") || name.Contains("processor") || name.Contains("pump") || name.Contains("aio") || name.Contains("water"))
                        continue;

                    int score = 0;

                    // Named case, chassis and system fans outrank numbered ones. Numbered names
                    // must match exactly, and a lower number ranks higher.
                    if (name.Contains("case fan"))
                        score = 100;
                    else if (name.Contains("chassis fan") || name.Contains("cha fan"))
                        score = 95;
                    else if (name.Contains("system fan") || name.Contains("sys fan"))
                        score = 90;
                    else if (name == "fan #2" || name == "fan 2")
                        score = 50;
                    else if (name == "fan #3" || name == "fan 3")
                        score = 40;
                    else if (name == "fan #4" || name == "fan 4")
                        score = 30;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestSensor = sensor;
                    }
                }
            }
        }

        if (bestSensor == null)
            return false;

        double rpm = bestSensor.Value ?? 0;

        caseFanRpm = $"{rpm:0} RPM";
        caseFanSensorDetected = true;

        return true;
    }

    /// <summary>
    /// Substring match on the lowercased name. Generic first-fan names also match here, so they are
    /// excluded from IsCaseFanSensor.
    /// </summary>
    private bool IsGpuFanSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        string name = sensor.Name.ToLower();

        return
            name.Contains("gpu fan") ||
            name.Contains("gpu_fan") ||
            name.Contains("gpu-fan") ||
            name.Contains("fan 1") ||
            name.Contains("fan #1") ||
            name.Contains("gpu fan 1") ||
            name.Contains("gpu fan #1") ||
            name.Contains("graphics fan") ||
            name.Contains("video fan");
    }

    /// <summary>
    /// Any name containing pump, aio or water counts. The last two patterns are covered by the
    /// first three.
    /// </summary>
    private bool IsPumpSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        string name = sensor.Name.ToLower();

        return
            name.Contains("pump") ||
            name.Contains("aio") ||
            name.Contains("water") ||
            name.Contains("w_pump") ||
            name.Contains("water pump");
    }

    /// <summary>
    /// A sensor matched by the CPU, GPU or pump tests is never a case fan, even when its name also
    /// contains a case fan phrase.
    /// </summary>
    private bool IsCaseFanSensor(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        string name = sensor.Name.ToLower();

        if (IsCpuFanSensor(sensor) || IsGpuFanSensor(sensor) || IsPumpSensor(sensor))
            return false;

        return
            name.Contains("case fan") ||
            name.Contains("chassis fan") ||
            name.Contains("cha fan") ||
            name.Contains("sys fan") ||
            name.Contains("system fan") ||
            name.Contains("fan #2") ||
            name.Contains("fan #3") ||
            name.Contains("fan #4") ||
            name.Contains("fan 2") ||
            name.Contains("fan 3") ||
            name.Contains("fan 4");
    }

    /// <summary>
    /// Brush for maximum values. It returns the current value brush itself, so it follows theme
    /// changes.
    /// </summary>
    private Brush MaxInfoBrush => HdtValueBrush;

    /// <summary>
    /// Maps the selected item's text to a brush. With no selection, or unknown text, the result is
    /// white. "Green" uses Lime and "Blue" uses DeepSkyBlue.
    /// </summary>
    private Brush GetBrushFromComboBox(ComboBox comboBox)
    {
        string colorName = (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "White";

        return colorName switch
        {
            "Red"   => Brushes.Red,
            "Green" => Brushes.Lime,
            "Blue"  => Brushes.DeepSkyBlue,
            "White" => Brushes.White,
            "Yellow"=> Brushes.Yellow,
            "Cyan"  => Brushes.Cyan,
            "Orange"=> Brushes.Orange,
            "Gray"  => Brushes.Gray,
            _       => Brushes.White
        };
    }

    /// <summary>
    /// Truncates to the largest whole unit under the next step. For example, 59.9 s gives "59
    /// seconds", 90 s gives "1 minute", and three days gives "72 hours". Hours are the largest
    /// unit.
    /// </summary>
    private string FormatElapsedTime(TimeSpan time)
    {
        if (time.TotalSeconds < 60)
        {
            int seconds = (int)time.TotalSeconds;
            return seconds == 1 ? "1 second" : $"{seconds} seconds";
        }

        if (time.TotalMinutes < 60)
        {
            int minutes = (int)time.TotalMinutes;
            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }

        int hours = (int)time.TotalHours;
        return hours == 1 ? "1 hour" : $"{hours} hours";
    }
    
    /// <summary>
    /// Another alias for the current value brush, used for ordinary info values.
    /// </summary>
    private Brush InfoBrush => HdtValueBrush;

    /// <summary>
    /// The three identity rows are excluded even though they start with "GPU". Every other GPU row,
    /// plus the named clock, power and temperature rows, keeps a maximum. Matching is
    /// case-sensitive.
    /// </summary>
    private bool IsMaxTracked(string name)
    {
        if (name == "GPU Name" ||
            name == "Driver" ||
            name == "Display")
        {
            return false;
        }

        return
            name.StartsWith("GPU") ||
            name.Contains("Core Clock") ||
            name.Contains("Memory Clock") ||
            name.Contains("CPU Power") ||
            name.Contains("Package Temp") ||
            name.Contains("Core Max");
    }

    /// <summary>
    /// Reports throttling when the hottest core reaches 95 °C with the clock below 80% of its
    /// maximum, or 100 °C with the clock below 90%. For example, 96 °C at 3000 of 4000 MHz (0.75)
    /// is throttling, but 96 °C at 0.85 is not, and 101 °C at 0.85 is. An unknown clock returns
    /// false.
    /// </summary>
    private bool CheckThrottle()
    {
        float maxTemp = coreTemps?.Max() ?? 0;

        if (maxCpuClock <= 0 || currentCpuClock <= 0)
            return false;

        double clockRatio = currentCpuClock / maxCpuClock;

        bool hotThrottle = maxTemp >= 95 && clockRatio < 0.80;
        bool veryHotThrottle = maxTemp >= 100 && clockRatio < 0.90;

        return hotThrottle || veryHotThrottle;
    }

    /// <summary>
    /// Clears the active mode as well as collapsing the panels, so the recorded mode matches what
    /// is on screen.
    /// </summary>
    private void CloseSidePanelButton_Click(object sender, RoutedEventArgs e)
    {
        HideAllSidePanels();
        activeSidePanel = SidePanelMode.None;
    }

    /// <summary>
    /// Setting Width to 0 collapses each panel. None of them is removed from the layout.
    /// </summary>
    private void HideAllSidePanels()
    {
        CoreUsagePanel.Width = 0;
        OverclockPanel.Width = 0;
        StressTestPanel.Width = 0;
        FanControlPanel.Width = 0;
    }
    
    /// <summary>
    /// The first value seeds the maximum for its name. Later values replace it only when they are
    /// larger. Returns the running maximum.
    /// </summary>
    private double UpdateInfoMax(string name, double value)
{
    if (!infoMaxValues.ContainsKey(name))
        infoMaxValues[name] = value;

    if (value > infoMaxValues[name])
        infoMaxValues[name] = value;

    return infoMaxValues[name];
}

    /// <summary>
    /// Same running maximum, kept in a separate dictionary for sensor rows. The first reading is
    /// returned as the maximum.
    /// </summary>
    private double UpdateMaxValue(string sensorName, double currentValue)
{
    if (!maxSensorValues.TryGetValue(sensorName, out var maxValue))
    {
        maxSensorValues[sensorName] = currentValue;
        return currentValue;
    }

    if (currentValue > maxValue)
    {
        maxValue = currentValue;
        maxSensorValues[sensorName] = maxValue;
    }

    return maxSensorValues[sensorName];
}

    /// <summary>
    /// Updates the running GPU maximum and, when an info row with this name exists, writes that
    /// maximum into its value box with a unit chosen from the name. The checks run in order Load,
    /// Temp, Power, Clock, so "GPU Core Clock" gets " MHz".
    /// </summary>
    private double UpdateGpuInfoMax(string name, double value)
    {
        if (!gpuInfoMax.ContainsKey(name))
            gpuInfoMax[name] = value;

        if (value > gpuInfoMax[name])
            gpuInfoMax[name] = value;

        if (!infoValues!.ContainsKey(name))
            return gpuInfoMax[name];

        var (_, valueBox) = infoValues[name];

        string suffix = "";
        if (name.Contains("Load")) suffix = " %";
        else if (name.Contains("Temp")) suffix = " °C";
        else if (name.Contains("Power")) suffix = " W";
        else if (name.Contains("Clock")) suffix = " MHz";

        valueBox.Text = $"{gpuInfoMax[name]:0}{suffix}";
        // The box gets the max background on every skin. The foreground changes only for the three
        // named skins and is left as is on others.
        valueBox.Background = HdtMaxBoxBrush;
        if (IsBlackNoirSkin)
            valueBox.Foreground = BlackNoirMaxBrush;
        else if (IsRainbowABCDSkin)
            valueBox.Foreground = RainbowMaxBrush;
        else if (IsYellowChameleonSkin)
            valueBox.Foreground = YellowChameleonMaxBrush;

        return gpuInfoMax[name];
    }

    /// <summary>
    /// Removes the unit strings and parses the rest using the current culture. Text that cannot be
    /// parsed gives 0, because TryParse sets its output to 0 on failure. For example, "45 °C" gives
    /// 45 and "1.250 V" gives 1.25.
    /// </summary>
    private double ParseValue(string text)
    {
        double value = 0;
        double.TryParse(text
            .Replace("°C", "")
            .Replace("%", "")
            .Replace("W", "")
            .Replace("V", "")
            .Replace("MHz", "")
            .Replace("RPM", "")
            .Trim(), out value);
        return value;
    }

    /// <summary>
    /// Normalizes a name for matching, for example "CPU_Fan-1" becomes "cpu fan 1". A null name
    /// becomes an empty string.
    /// </summary>
    private static string SensorName(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        return (sensor.Name ?? "").ToLowerInvariant().Replace("_", " ").Replace("-", " ").Trim();
    }

    /// <summary>
    /// Chooses the unit and precision from the sensor type. A sensor with no value gives an empty
    /// string. Types not listed print up to three decimals with no unit.
    /// </summary>
    private string FormatSensorValue(LibreHardwareMonitor.Hardware.ISensor sensor)
    {
        if (!sensor.Value.HasValue)
            return "";

        double val = sensor.Value.Value;

        return sensor.SensorType switch
        {
            LibreHardwareMonitor.Hardware.SensorType.Temperature => $"{val:0} °C",
            LibreHardwareMonitor.Hardware.SensorType.Voltage => $"{val:0.000} V",
            LibreHardwareMonitor.Hardware.SensorType.Fan => $"{val:0} RPM",
            LibreHardwareMonitor.Hardware.SensorType.Control => $"{val:0} %",
            LibreHardwareMonitor.Hardware.SensorType.Load => $"{val:0} %",
            LibreHardwareMonitor.Hardware.SensorType.Power => $"{val:0.0} W",
            LibreHardwareMonitor.Hardware.SensorType.Clock => $"{val:0} MHz",
            LibreHardwareMonitor.Hardware.SensorType.Current => $"{val:0.0} A",
            LibreHardwareMonitor.Hardware.SensorType.Data => $"{val:0.0} GB",
            LibreHardwareMonitor.Hardware.SensorType.SmallData => $"{val:0.0} MB",
            LibreHardwareMonitor.Hardware.SensorType.Throughput => $"{val:0.0} MB/s",
            _ => $"{val:0.###}"
        };
    }

    /// <summary>
    /// Matches against the normalized name, so words must be lowercase and use spaces instead of
    /// underscores or hyphens to have any chance of matching.
    /// </summary>
    private static bool NameHasAny(LibreHardwareMonitor.Hardware.ISensor sensor, params string[] words)
    {
        string name = SensorName(sensor);
        return words.Any(word => name.Contains(word));
    }

    private static bool IsGpuHardware(LibreHardwareMonitor.Hardware.IHardware hardware)
    {
        return hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.GpuAmd ||
               hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia ||
               hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.GpuIntel;
    }

    /// <summary>
    /// Decides from the name alone. In the first vendor branch, any graphics name counts as
    /// integrated unless it has the discrete-series marker. In the second branch, the integrated
    /// graphics phrase is required and the discrete and workstation markers are rejected. Null or
    /// blank names are not integrated.
    /// </summary>
    private static bool IsIntegratedGpuName(string? gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName))
            return false;

        string normalized = gpuName.ToLowerInvariant();

        if (normalized.Contains("intel"))
        {
            if (normalized.Contains("arc"))
                return false;

            return normalized.Contains("uhd") ||
                   normalized.Contains("iris") ||
                   normalized.Contains("hd graphics") ||
                   normalized.Contains("graphics");
        }

        if ((normalized.Contains("amd") || normalized.Contains("radeon")) &&
            normalized.Contains("radeon graphics") &&
            !normalized.Contains(" rx ") &&
            !normalized.Contains("pro w") &&
            !normalized.Contains("firepro"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hardware of the first vendor type is decided by the discrete marker alone (ignoring case).
    /// Other GPU types fall back to the name rules.
    /// </summary>
    private static bool IsIntegratedGpuHardware(LibreHardwareMonitor.Hardware.IHardware hardware)
    {
        if (hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.GpuIntel)
            return !hardware.Name.Contains("Arc", StringComparison.OrdinalIgnoreCase);

        return IsIntegratedGpuName(hardware.Name);
    }

    /// <summary>
    /// Builds a string that stays the same for the same set of named GPUs, whatever order they are
    /// enumerated in. Integrated entries come first, then entries are sorted by name ignoring case,
    /// for example "Integrated:A|Dedicated:B". Unnamed GPUs are left out, and no computer gives an
    /// empty string.
    /// </summary>
    private string GetCurrentGpuConfigurationIdentity()
    {
        if (computer is null)
            return string.Empty;

        var gpus = computer.Hardware
            .Where(IsGpuHardware)
            .Select(gpu => new
            {
                Name = (gpu.Name ?? string.Empty).Trim(),
                Integrated = IsIntegratedGpuHardware(gpu)
            })
            .Where(gpu => !string.IsNullOrWhiteSpace(gpu.Name))
            .OrderBy(gpu => gpu.Integrated ? 0 : 1)
            .ThenBy(gpu => gpu.Name, StringComparer.OrdinalIgnoreCase)
            .Select(gpu => (gpu.Integrated ? "Integrated" : "Dedicated") + ":" + gpu.Name);

        return string.Join("|", gpus);
    }
}
}
