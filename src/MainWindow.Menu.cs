/*
 * Handles the main window's menu commands: resetting collected statistics, keeping the per-user
 * startup, tray and theme settings in the registry, opening and closing the writers that the
 * logging routines use, mapping a CPU name to a socket label, fitting the window to the screen and
 * showing the help pages. The startup handlers and LoadStartupState share one rule:
 * start-minimized counts only while the Run entry exists, so turning one option off or on also
 * adjusts the other. Each log handler puts a fresh StreamWriter into a field before calling
 * StartLogging, and disposes and nulls it before calling StopLoggingIfNeeded. The three
 * information pages all go through ShowHdtInfoWindow, a modal themed window built in code.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Empties every collected value in one step: the min/max/average table, the hardware-info
        /// maxima, the six sample histories and the four graph canvases, so statistics shown
        /// afterwards come only from samples taken after the reset.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            // CPU + GPU MIN/MAX/AVG
            maxSensorValues.Clear();

            // Hardware Info MAX
            infoMaxValues.Clear();
            gpuInfoMax.Clear();

            // Clear runtime statistics history
            cpuTempHistory.Clear();
            cpuUsageHistory.Clear();
            gpuTempHistory.Clear();
            gpuUsageHistory.Clear();
            // The fan histories are cleared as well, although only the temperature and usage
            // graphs have canvases cleared below.
            cpuFanHistory.Clear();
            gpuFanHistory.Clear();

            // Clear statistics graphs
            CpuTempCanvas.Children.Clear();
            CpuUsageCanvas.Children.Clear();
            GpuTempCanvas.Children.Clear();
            GpuUsageCanvas.Children.Clear();

            // Restart statistics sampling timer
            statsStartTime = DateTime.Now;
        }

        /// <summary>
        /// Sets the three startup and tray menu checks from the registry. Start-with-Windows is on
        /// when the Run value exists, and the two tray flags are on only when they are stored as 1.
        /// A missing key makes OpenSubKey return null, which reads as unchecked or 0 rather than
        /// failing.
        /// </summary>
        private void LoadStartupState()
        {
            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
                // Only the presence of the value is tested, not the command stored in it.
                StartWithWindowsMenuItem.IsChecked = runKey?.GetValue("HDT Lite") != null;

                using RegistryKey? settingsKey = Registry.CurrentUser.OpenSubKey(@"Software\HDTLite", false);
                // GetValue's default of 0 covers a missing value. When the key itself is missing,
                // the null-conditional yields null and Convert.ToInt32(null) gives 0. Any stored
                // number other than 1, such as 2, reads as off.
                bool startMinimized = Convert.ToInt32(settingsKey?.GetValue("StartMinimizedToTray", 0)) == 1;
                bool closeToTray = Convert.ToInt32(settingsKey?.GetValue("ClosingMinimizesToTray", 0)) == 1;

                // Start-minimized is shown checked only while start-with-Windows is too, so a
                // stored 1 with no Run value still shows unchecked.
                StartMinimizedMenuItem.IsChecked = StartWithWindowsMenuItem.IsChecked && startMinimized;
                CloseToTrayMenuItem.IsChecked = closeToTray;
            }
            catch
            {
                // Any registry exception leaves all three options unchecked instead of
                // half-loaded.
                StartWithWindowsMenuItem.IsChecked = false;
                StartMinimizedMenuItem.IsChecked = false;
                CloseToTrayMenuItem.IsChecked = false;
            }
        }


        /// <summary>
        /// Reads the saved theme index into currentThemeSkinIndex. SaveThemeState writes it back
        /// under the same key path.
        /// </summary>
        private void LoadThemeState()
        {

            try
            {
                using RegistryKey? settingsKey =
                    Registry.CurrentUser.OpenSubKey(@"Software\Valrara\HDTLite");

                object? themeValue =
                    settingsKey?.GetValue("ThemeSkinIndex");

                // The value must come back as an int, which is how the DWORD written by
                // SaveThemeState is returned; a string or any other kind falls back to 0. Clamping
                // keeps the index within 0 to 11, so a stored 15 becomes 11 and -2 becomes 0.
                if (themeValue is int savedThemeIndex)
                    currentThemeSkinIndex = Math.Clamp(savedThemeIndex, 0, 11);
                else
                    currentThemeSkinIndex = 0;
            }
            catch
            {
                // Registry errors also fall back to the first theme, index 0.
                currentThemeSkinIndex = 0;
            }
        }

        /// <summary>
        /// Stores currentThemeSkinIndex as a DWORD so that LoadThemeState reads it back as an int.
        /// CreateSubKey opens the key, or creates it if absent. Any failure is swallowed, and the
        /// theme is then simply not persisted.
        /// </summary>
        private void SaveThemeState()
        {

            try
            {
                using RegistryKey settingsKey =
                    Registry.CurrentUser.CreateSubKey(@"Software\Valrara\HDTLite")!;

                settingsKey.SetValue(
                    "ThemeSkinIndex",
                    currentThemeSkinIndex,
                    RegistryValueKind.DWord);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Applies the item's current checked state to the per-user Run key. Checked writes the
        /// delayed launch command. Unchecked deletes it and also clears start-minimized, both in
        /// the menu and in the settings key, matching the rule LoadStartupState reads back.
        /// </summary>
        private void StartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // MainModule can be null, so the executing assembly's location is the fallback
                // path.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Assembly.GetExecutingAssembly().Location;
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                // If the Run key cannot be opened, nothing is written and the menu check stays as
                // the user set it.
                if (runKey == null) return;

                if (StartWithWindowsMenuItem.IsChecked)
                {
                    // cmd waits five seconds with timeout before launching. The empty quoted
                    // argument after start is taken as the window title, so the quoted exe path
                    // that follows is run as the program. For C:\Apps\tool.exe the command ends
                    // with start "" "C:\Apps\tool.exe".
                    string startupCommand = "cmd.exe /c timeout /t 5 /nobreak >nul && start \"\" \"" + exePath + "\"";
                    runKey.SetValue("HDT Lite", startupCommand, RegistryValueKind.String);
                }
                else
                {
                    // Because throwOnMissingValue is false, unchecking does nothing harmful when
                    // no entry exists.
                    runKey.DeleteValue("HDT Lite", throwOnMissingValue: false);
                    StartMinimizedMenuItem.IsChecked = false;

                    using RegistryKey startupSettingsKey = Registry.CurrentUser.CreateSubKey(@"Software\HDTLite")!;
                    startupSettingsKey.SetValue("StartMinimizedToTray", 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported rather than thrown: the exception text is shown in a themed
                // dialog owned by this window.
                var dialog = new ThemedMessageDialog("HDT Lite - Start with Windows Error", ex.Message, "OK", false) { Owner = this };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Creates a .lnk file at shortcutPath that points to exePath, using the WScript.Shell COM
        /// object through dynamic late binding. The shortcut's working directory is the exe's
        /// folder, and nothing reaches disk until Save runs.
        /// </summary>
        private void CreateShortcut(string shortcutPath, string exePath)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"))!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);

            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.Description = "HDT Lite";
            shortcut.Save();
        }

        /// <summary>
        /// Applies the item's current checked state for start-minimized. Turning it on also turns
        /// on start-with-Windows and writes the same delayed launch command, because
        /// LoadStartupState shows start-minimized only while the Run entry exists. Turning it off
        /// leaves the Run entry as it is and only stores 0.
        /// </summary>
        private void StartMinimized_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool enabled = StartMinimizedMenuItem.IsChecked;

                if (enabled)
                {
                    StartWithWindowsMenuItem.IsChecked = true;

                    string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Assembly.GetExecutingAssembly().Location;
                    using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    // When the Run key cannot be opened, the setting below is still saved as 1,
                    // but LoadStartupState will show it unchecked next time because the Run value
                    // is absent.
                    if (runKey != null)
                    {
                        string startupCommand = "cmd.exe /c timeout /t 5 /nobreak >nul && start \"\" \"" + exePath + "\"";
                        runKey.SetValue("HDT Lite", startupCommand, RegistryValueKind.String);
                    }
                }

                using (RegistryKey settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\HDTLite")!)
                {
                    // The value is stored as a DWORD of 1 or 0, the numbers LoadStartupState
                    // compares with 1.
                    settingsKey.SetValue("StartMinimizedToTray", enabled ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                var dialog = new ThemedMessageDialog("HDT Lite - Startup Settings Error", ex.Message, "OK", false) { Owner = this };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Delegates to the sensors report export, so both menu entries produce the same one-off
        /// report.
        /// </summary>
        private void SensorsLogs_Click(object sender, RoutedEventArgs e)
        {
            ExportDiagnosticReport_Click(sender, e);
        }

        private void ExportDiagnosticReport_Click(object sender, RoutedEventArgs e)
        {
            // One snapshot rather than a running log: the sensors writer is open only around a
            // single WriteSensorsLog, and is nulled again so the logging timer never writes to it
            // after it is closed.
            string path = CreateLogFile("Sensors", "sensors");
            // new StreamWriter(path) creates the file, or truncates it if one already exists at
            // that path.
            sensorsLogWriter = new StreamWriter(path);
            try
            {
                WriteSensorsLog();
            }
            finally
            {
                sensorsLogWriter.Dispose();
                sensorsLogWriter = null;
            }

            // This dialog is reached only when writing succeeded. If WriteSensorsLog throws, the
            // finally block closes the writer and the exception propagates.
            new ThemedMessageDialog("HDT Lite - Sensors Log", "The sensors report was saved to:\n" + path, "OK", false) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Toggles the temperature log using the item's checked state. When checked, a writer is
        /// opened on a new log file and StartLogging is called. When unchecked, the writer is
        /// closed and StopLoggingIfNeeded is called.
        /// </summary>
        private void TemperatureLogs_Click(object sender, RoutedEventArgs e)
        {
            // Only a MenuItem sender carries a checked state; any other sender is ignored.
            if (!(sender is MenuItem menuItem)) return;
            if (menuItem.IsChecked)
            {
                temperatureLogWriter = new StreamWriter(CreateLogFile("Temperatures", "temperatures"));
                StartLogging();
            }
            else
            {
                // Dispose flushes and closes the file, and the null-conditional covers a writer
                // that was never opened. Nulling the field keeps later logging passes from writing
                // to the closed stream.
                temperatureLogWriter?.Dispose();
                temperatureLogWriter = null;
                StopLoggingIfNeeded();
            }
        }

        /// <summary>
        /// Follows the same pattern as the temperature log, with a separate voltage file and
        /// writer.
        /// </summary>
        private void VoltageLogs_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem)) return;
            if (menuItem.IsChecked)
            {
                string path = CreateLogFile("Voltages", "voltages");
                voltageLogWriter = new StreamWriter(path);
                StartLogging();
            }
            else
            {
                voltageLogWriter?.Dispose();
                voltageLogWriter = null;
                StopLoggingIfNeeded();
            }
        }

        /// <summary>
        /// Derives a socket label from the CPU brand string using keywords and model-number ranges,
        /// and returns "N/A" when nothing matches. The name is uppercased first, so matching
        /// ignores case. Checks run in order and the first hit wins, which is why more specific
        /// families are tested before broader ones.
        /// </summary>
        private string GetCpuSocket(string cpuName)
        {
            // Null, empty or whitespace names return "N/A" without any matching.
            if (string.IsNullOrWhiteSpace(cpuName)) return "N/A";

            string name = cpuName.ToUpperInvariant();

            // AMD Threadripper
            if (name.Contains("THREADRIPPER"))
            {
                // Takes the first run of four or five digits anywhere in the name. "AMD RYZEN
                // THREADRIPPER 3970X" gives 3970, which maps to sTRX4, or to sWRX8 when PRO
                // appears; 2950 gives TR4 and 7980 gives sTR5. This runs before the Ryzen test
                // because these names also contain RYZEN. A model outside the ranges falls through
                // to the later checks.
                var match = Regex.Match(name, @"(\d{4,5})");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int model))
                {
                    if (model >= 7000) return "sTR5";
                    if (model >= 3000 && model < 4000) return name.Contains("PRO") ? "sWRX8" : "sTRX4";
                    if (model >= 1000 && model < 3000) return "TR4";
                }
            }

            // AMD Ryzen
            if (name.Contains("RYZEN"))
            {
                // The model must directly follow the tier digit. "AMD RYZEN 7 5800X" gives 5800
                // and AM4, and "RYZEN 9 7950X" gives AM5. A word in between, as in "RYZEN 7 PRO
                // 4750G", makes the match fail, and the name falls through.
                var match = Regex.Match(name, @"RYZEN\s+\d+\s+(\d{4})");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int model))
                {
                    if (model >= 7000) return "AM5";
                    if (model >= 1000 && model < 7000) return "AM4";
                }
            }

            // AMD FX
            if (name.Contains("AMD FX-") || name.Contains("AMD FX "))
                return "AM3+";

            // AMD Phenom
            if (name.Contains("PHENOM II")) return "AM3";
            // PHENOM II is tested before plain PHENOM, and the plain PHENOM test also excludes it
            // explicitly.
            if (name.Contains("ATHLON II")) return "AM3";
            if (name.Contains("PHENOM") && !name.Contains("PHENOM II")) return "AM2+";
            if (name.Contains("ATHLON 64")) return "AM2";

            // AMD APU
            if (name.Contains("A4-") || name.Contains("A6-") || name.Contains("A8-") || name.Contains("A10-"))
            {
                // The four digits after the A-series prefix pick the socket. A10-7850K gives 7850
                // and FM2+, A8-5600K gives FM2, and A8-3850 gives FM1; any number below 5000 lands
                // on FM1.
                var match = Regex.Match(name, @"A(?:4|6|8|10)-(\d{4})");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int model))
                {
                    if (model >= 7000) return "FM2+";
                    if (model >= 5000) return "FM2";
                    return "FM1";
                }
            }

            // Intel Core Ultra 200S
            if (name.Contains("CORE ULTRA"))
            {
                // Only three-digit models from 200 to 299 map here, so "CORE ULTRA 9 285K" gives
                // 285 and LGA1851. Other Ultra series fall through.
                var match = Regex.Match(name, @"ULTRA\s+\d+\s+(\d{3})");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int model))
                {
                    if (model >= 200 && model < 300) return "LGA1851";
                }
            }
            // Intel Core
            if (name.Contains("I7-9") || name.Contains("I9-7") || name.Contains("I9-9") || name.Contains("I9-10"))
            {
                // Workstation parts carry an X after the model ("I7-9800X", "I9-10980XE"), so
                // mainstream K and F parts such as 9700K or 10900K fall through to the ranges below.
                var match = Regex.Match(name, @"I[79]-?(\d{4,5})X");
                // With the X present, "I9-7980XE" gives 7980 and "I9-10980XE" gives 10980, and
                // both map to LGA2066.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int model))
                {
                    if (model >= 3000 && model < 5000) return "LGA2011";
                    if (model >= 5000 && model < 7000) return "LGA2011-3";
                    if (model >= 7000 && model < 11000) return "LGA2066";
                }
            }

            // Matches the general Core i-series pattern. The separator may be a dash, spaces, or
            // spaces plus CPU, and three to five digits are taken greedily. So "I7-4770K" gives
            // 4770 and LGA1150, "I9-10900K" gives 10900 and LGA1200, and "I5 CPU 750" gives 750.
            var intelMatch = Regex.Match(name, @"I[3579](?:-|\s+(?:CPU\s+)?)?(\d{3,5})");
            if (intelMatch.Success && int.TryParse(intelMatch.Groups[1].Value, out int intelModel))
            {
                // Ranges are checked from the newest generation down. Models from 6000 to 9999 map
                // to LGA1151 through two separate lines.
                if (intelModel >= 12000 && intelModel < 15000) return "LGA1700";
                if (intelModel >= 10000 && intelModel < 12000) return "LGA1200";
                if (intelModel >= 8000 && intelModel < 10000) return "LGA1151";
                if (intelModel >= 6000 && intelModel < 8000) return "LGA1151";
                if (intelModel >= 4000 && intelModel < 6000) return "LGA1150";
                if (intelModel >= 2000 && intelModel < 4000) return "LGA1155";
                // First-generation names put the three-digit model after "CPU" ("I5 CPU 750").
                // The 900s there are LGA1366 parts, and a gap like 1000–1999 returns nothing.
                if (intelModel >= 500 && intelModel < 900) return "LGA1156";
            }

            // Intel Core 2
            if (name.Contains("CORE(TM)2") || name.Contains("CORE 2")) return "LGA775";

            // Intel Pentium / Celeron
            if (name.Contains("PENTIUM") || name.Contains("CELERON"))
            {
                // Pentium and Celeron parts are told apart only by a G followed by a generation
                // digit anywhere in the name, so "PENTIUM(R) CPU G3258" gives LGA1150. Names
                // without such a pattern end at "N/A".
                if (name.Contains("G3")) return "LGA1150";
                if (name.Contains("G4") || name.Contains("G5")) return "LGA1151";
                if (name.Contains("G6")) return "LGA1200";
                if (name.Contains("G7")) return "LGA1700";
            }

            // Every name not matched above ends here, including known brands whose numbers fall
            // outside every range.
            return "N/A";
        }

        /// <summary>
        /// Shrinks the window to the work area only when the window is taller; a shorter window
        /// keeps its size and startup position. Switching to manual placement lets the Top and Left
        /// set here take effect instead of the startup location.
        /// </summary>
        private void AdjustWindowToScreen()
        {
            Rect workArea = SystemParameters.WorkArea;

            if (Height > workArea.Height)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Height = workArea.Height;
                Top = workArea.Top;
                // Centers the window horizontally inside the work area, and Math.Max pins a window
                // wider than the work area to its left edge. With a 1920-wide work area and an
                // 1100-wide window, Left becomes 410.
                Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            }
        }

        /// <summary>
        /// Toggles the full log, using the same order as the other log items: open then
        /// StartLogging, or close, null, then StopLoggingIfNeeded.
        /// </summary>
        private void FullLogs_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem)) return;
            if (menuItem.IsChecked)
            {
                string path = CreateLogFile("Full", "full");
                fullLogWriter = new StreamWriter(path);
                StartLogging();
            }
            else
            {
                fullLogWriter?.Dispose();
                fullLogWriter = null;
                StopLoggingIfNeeded();
            }
        }

        /// <summary>
        /// The page text is static. Its line breaks and bullets are laid out by the wrapping text
        /// block in ShowHdtInfoWindow.
        /// </summary>
        private void CompatibilityInfo_Click(object sender, RoutedEventArgs e)
        {
            ShowHdtInfoWindow(
                "Compatibility & Requirements",

                "COMPATIBILITY & REQUIREMENTS\n\n" +

                "OPERATING SYSTEMS\n\n" +

                "Officially supported operating systems:\n\n" +

                "• Windows 10 (64-bit)\n" +
                "• Windows 11 (64-bit)\n\n" +

                "Windows 7 and Windows 8.x are not officially supported.\n\n" +

                "Some features may not function correctly on older operating systems due to missing platform components, driver limitations or DirectX compatibility restrictions.\n\n" +

                "HARDWARE MONITORING\n\n" +

                "Hardware monitoring is based on LibreHardwareMonitor and depends on:\n\n" +

                "• motherboard vendor implementation\n" +
                "• BIOS and firmware support\n" +
                "• graphics card driver support\n" +
                "• operating system compatibility\n\n" +

                "Available sensors may vary significantly between different systems.\n\n" +

                "Some OEM platforms may provide limited monitoring functionality.\n\n" +

                "KNOWN LIMITATIONS\n\n" +

                "Certain OEM systems may not expose all CPU monitoring sensors.\n\n" +

                "On selected OEM systems the following values may be unavailable:\n\n" +

                "• CPU temperature\n" +
                "• CPU power consumption\n" +
                "• CPU clock information\n\n" +

                "GPU monitoring availability depends on driver support and exposed hardware sensors.\n\n" +

                "TESTED COMPATIBILITY\n\n" +

                "HDT Lite has been tested on a wide range of desktop and mobile platforms including:\n\n" +

                "• AMD and Intel desktop processors\n" +
                "• AMD and Intel laptop processors\n" +
                "• NVIDIA and AMD graphics cards\n" +
                "• Custom-built desktop systems\n" +
                "• OEM desktop systems\n" +
                "• OEM laptop systems\n\n" +

                "Graphics card testing ranges from legacy DirectX 9 era hardware to modern high-end GPUs, including platforms from GeForce 6600 GT up to GeForce RTX 5070 Ti and Radeon RX 9070 XT.\n\n" +

                "NOTES\n\n" +

                "Hardware monitoring accuracy depends on hardware configuration, drivers, operating system behavior and sensor availability.\n\n" +

                "Different systems may expose different monitoring capabilities even when using similar hardware.\n\n" +

                "HDT Lite is continuously tested on a wide range of desktop and laptop hardware to improve compatibility, sensor detection and monitoring accuracy.\n"

            );
        }

        /// <summary>
        /// Shows the About page in the same shared info window.
        /// </summary>
        private void AboutHdt_Click(object sender, RoutedEventArgs e)
        {
            ShowHdtInfoWindow(
                "About HDT",

                "HDT Lite is a lightweight hardware monitoring and diagnostics application.\n\n" +

                "MAIN FEATURES\n\n" +

                "• Real-time CPU and GPU monitoring\n" +
                "• Hardware sensor readings: temperatures, clocks, voltages, power and fan speeds\n" +
                "• CPU and GPU utilization\n" +
                "• Real-time charts and graphs\n" +
                "• System hardware information\n" +
                "• Tray minimization support\n\n" +

                "Sensor availability and accuracy depend on hardware, drivers and operating system support. " +
                "HDT Lite does not provide benchmarks or GPU tuning."
            );
        }

        private void TrademarksCredits_Click(object sender, RoutedEventArgs e)
        {
            // The text is built as one string and then passed to the shared window. The embedded
            // line breaks fix where lines end, and wrapping adds breaks only when a line is wider
            // than the window.
            string content =

                "TRADEMARKS & CREDITS\n\n" +

                "HDT Lite (Valrara Diagnostic Tool Lite) is an independent hardware\n" +
                "monitoring, diagnostics, benchmarking and GPU tuning application.\n\n" +

                "TRADEMARKS\n\n" +

                "Intel, Intel Core, Pentium, Celeron, Xeon and other Intel\n" +
                "product names are trademarks or registered trademarks of\n" +
                "Intel Corporation.\n\n" +

                "AMD, Ryzen, Radeon and other AMD product names are\n" +
                "trademarks or registered trademarks of Advanced Micro\n" +
                "Devices, Inc.\n\n" +

                "NVIDIA, GeForce and related product names are trademarks\n" +
                "or registered trademarks of NVIDIA Corporation.\n\n" +

                "Microsoft, Windows and DirectX are trademarks or\n" +
                "registered trademarks of Microsoft Corporation.\n\n" +

                "All other product names, trademarks and registered\n" +
                "trademarks are the property of their respective owners.\n\n" +

                "CREDITS\n\n" +

                "LibreHardwareMonitor\n" +
                "Used for hardware monitoring and sensor access.\n\n" +

                "NVIDIA NVAPI\n" +
                "Used for supported NVIDIA GPU configuration, monitoring\n" +
                "and tuning functionality.\n\n" +

                "NVIDIA Management Library (NVML)\n" +
                "Used for supported NVIDIA GPU monitoring and control\n" +
                "functionality.\n\n" +

                "AMD ADLX SDK\n" +
                "Used for supported AMD Radeon GPU monitoring, tuning\n" +
                "and fan control functionality.\n\n" +

                "Vortice.Windows\n" +
                "Used for Direct3D-based graphics functionality in\n" +
                "benchmark and stress test components.\n\n" +

                "OpenAI ChatGPT\n" +
                "Used as a development assistance tool during parts of the\n" +
                "design and development process.\n\n" +

                "DISCLAIMER\n\n" +

                "HDT Lite is an independent project and is not affiliated with,\n" +
                "endorsed by, sponsored by or associated with Intel, AMD,\n" +
                "NVIDIA, Microsoft, OpenAI or any other hardware or software\n" +
                "manufacturer.\n\n" +

                "All third-party trademarks, APIs, SDKs and libraries remain\n" +
                "the property of their respective owners.";

            ShowHdtInfoWindow("Trademarks & Credits", content);
        }

        /// <summary>
        /// The help pages share one window: the title, the content in a scroll area and a close
        /// button.
        /// </summary>
        private void ShowHdtInfoWindow(string title, string content)
        {
            // The button style comes from FindResource, which throws if GrayButtonStyle cannot be
            // found during resource lookup.
            var closeButton = new Button
            {
                Content = "CLOSE",
                Width = 120,
                Height = 34,
                Margin = new Thickness(0, 14, 0, 0),
                FontWeight = FontWeights.Bold,
                Style = (Style)FindResource("GrayButtonStyle")
            };

            // SetResourceReference ties the colors to the theme brushes dynamically, so a theme
            // change while the window is open recolors it.
            closeButton.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            closeButton.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

            var contentText = new TextBlock
            {
                Text = content,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            };
            contentText.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

            // Horizontal scrolling is disabled, so the text block is limited to the viewer's width
            // and wraps instead of running off to the side.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = contentText
            };
            // Row 1 is the star-sized row, so the scroll area takes whatever height is left after
            // the title and button, and scrolls text longer than that.
            Grid.SetRow(scrollViewer, 1);

            Grid.SetRow(closeButton, 2);
            closeButton.HorizontalAlignment = HorizontalAlignment.Center;

            // A borderless, transparent window lets the rounded Border serve as the visible frame;
            // WPF accepts AllowsTransparency only with WindowStyle None. Setting Owner together
            // with CenterOwner centers the window over the main window.
            var window = new Window
            {
                Title = title,
                Width = 620,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Owner = this,

                Content = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(20),

                    Child = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                            new RowDefinition { Height = GridLength.Auto }
                        },

                        Children =
                        {
                            titleText,
                            scrollViewer,
                            closeButton
                        }
                    }
                }
            };

            // The Border is created inline in the initializer, so its theme brushes are attached
            // afterwards through the window's Content.
            if (window.Content is Border mainBorder)
            {
                mainBorder.SetResourceReference(Border.BackgroundProperty, "HdtPanelBrush");
                mainBorder.SetResourceReference(Border.BorderBrushProperty, "HdtSoftBorderBrush");
            }

            closeButton.Click += (_, _) => window.Close();

            // Escape closes the window as well as the button does, since a borderless window has
            // no title-bar close.
            window.KeyDown += (_, ev) =>
            {
                if (ev.Key == Key.Escape)
                {
                    window.Close();
                }
            };
            // ShowDialog blocks until the window closes, which keeps the page modal over the main
            // window.
            window.ShowDialog();
        }

        /// <summary>
        /// Opens the support page, which has its own window instead of ShowHdtInfoWindow.
        /// </summary>
        private void SupportProject_Click(object sender, RoutedEventArgs e)
        {
            ShowSupportProjectWindow();
        }
    }
}
