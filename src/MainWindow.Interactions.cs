/*
 * Handles the window's fan, stress-test, transparency and section-icon interactions.
 * BoardFanTimer_Tick refreshes fan hardware, then updates each board channel's RPM, mode and curve
 * availability, and calls ApplyBoardFanCurve for channels in curve mode.
 * FanControlDefaultButton_Click puts the GPU fan controls back to Auto and resets every board
 * channel to a default curve and firmware control. It sets _loadingBoardFanState during that reset
 * and then saves the board fan states. GpuStressButton_Click opens the GPU stress window with the
 * panel's duration and level, plus two callbacks that build current GPU and CPU sensor readings.
 * The transparency buttons all go through SetTransparencyPercent.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CpuTool.Tools.GpuStress;
using LibreHardwareMonitor.Hardware;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drives one board fan from its curve. It reads the channel's chosen temperature source,
        /// maps it through BoardCurveSpeed and writes the result as a software duty percentage. It
        /// does nothing when curve mode is off or the source has no reading.
        /// </summary>
        private void ApplyBoardFanCurve(BoardFanChannel ch)
        {
            // GetValueOrDefault treats an indeterminate (null) check state as unchecked.
            if (!ch.Curve.IsChecked.GetValueOrDefault())
                return;

            var temp = ReadBoardFanTemperature(ch.TemperatureSourceKey);
            if (!temp.HasValue)
                return;

            var speed = BoardCurveSpeed(ch, (float)temp.Value);
            // If the hardware write throws, the exception is discarded and the label update is
            // skipped, so the old text stays. A null control skips the write but still updates the
            // label.
            try
            {
                ch.Control.Control?.SetSoftware(speed);
                ch.SpeedText.Text = $"{speed:0}%";
            }
            catch { }
        }

        /// <summary>
        /// Periodic refresh for all board fan channels. It does nothing until _boardFansInitialized
        /// is set.
        /// </summary>
        private void BoardFanTimer_Tick(object? sender, EventArgs e)
        {
            if (!_boardFansInitialized) return;

            // Hardware is updated first so the sensor values read below reflect this tick.
            foreach (var hw in AllFanHardware()) hw.Update();
            foreach (var ch in _boardFanChannels)
            {
                // A channel with no fan sensor or no reading shows "-- RPM".
                var rpmText = ch.Fan?.Value is float v ? $"{v:0} RPM" : "-- RPM";
                ch.HeaderRpmText.Text = rpmText;
                // The suffix is stripped and the unit moved to the front. For example, "1200 RPM"
                // with 45% control becomes "RPM: 1200 | Control: 45%", and no reading gives "RPM:
                // -- | Control: ...".
                ch.RpmText.Text = $"RPM: {rpmText.Replace(" RPM", "")} | Control: {ch.Control.Value:0}%";

                // Curve wins over Auto when both are checked; otherwise the channel is shown as
                // Manual.
                ch.HeaderModeText.Text =
                    ch.Curve.IsChecked.GetValueOrDefault() ? "Curve" :
                    ch.Auto.IsChecked.GetValueOrDefault() ? "Auto" :
                    "Manual";

                // Only channels classified as case fans rescan their temperature sources on every
                // tick.
                if (BoardFanKind(ch.Control.Name) == "CASE FAN")
                    RefreshBoardFanTemperatureSources(ch);

                // The curve option is disabled while the chosen source has no reading. It is not
                // unchecked, so a checked curve stays checked and ApplyBoardFanCurve simply
                // returns until a reading returns.
                ch.Curve.IsEnabled = ReadBoardFanTemperature(ch.TemperatureSourceKey).HasValue;

                // keep curve fans responsive
                if (ch.Curve.IsChecked.GetValueOrDefault())
                    ApplyBoardFanCurve(ch);

            }

            // An empty or whitespace GPU fan string is shown as "0 RPM".
            if (GpuFanCollapsedRpmText != null)
                GpuFanCollapsedRpmText.Text = string.IsNullOrWhiteSpace(gpuFanRpm) ? "0 RPM" : gpuFanRpm;

            if (GpuFanCollapsedModeText != null)
                GpuFanCollapsedModeText.Text = "";
        }

        /// <summary>
        /// Returns every board channel to default control. Each channel's exception is caught on
        /// its own, so one failing channel does not stop the rest.
        /// </summary>
        private void RestoreBoardFansAuto()
        {
            foreach (var ch in _boardFanChannels)
            {
                try { ch.Control.Control?.SetDefault(); } catch { }
            }
        }

        /// <summary>
        /// Restores Auto mode for the GPU fan controls and resets every board fan channel to a
        /// default curve, CPU source and firmware control.
        /// </summary>
        private void FanControlDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // _updatingFanControlMode is true only while the two checkboxes are set in code.
            _updatingFanControlMode = true;
            FanAutoCheckBox.IsChecked = true;
            FanCurveCheckBox.IsChecked = false;
            _updatingFanControlMode = false;

            _fanControlMode = FanControlMode.Auto;
            // -1 clears the record of the last curve speed applied.
            _lastAppliedFanCurveSpeed = -1;

            FanSpeedSlider.IsEnabled = false;
            FanSpeedValueText.Text = "Auto";

            if (GpuFanCollapsedModeText != null)
                GpuFanCollapsedModeText.Text = "Auto";

            UpdateFanControlModeVisuals();

            RestoreSavedFanControlMode();
            SaveCurrentFanControlState();

            // Reset board fan tabs
            _loadingBoardFanState = true;
            try
            {
                foreach (var ch in _boardFanChannels)
                {
                    // Default curve of seven points, rising from 20% to 100%.
                    ch.Speeds = new[] { 20, 30, 40, 55, 70, 85, 100 };
                    ch.TemperatureSourceKey = "CPU";
                    RefreshBoardFanTemperatureSources(ch);
                    // The manual value is reset to 100%, but the slider and input are disabled
                    // because the channel is in Auto.
                    ch.Slider.Value = 100;
                    ch.ManualInput.Text = "100";
                    ch.Curve.IsChecked = false;
                    ch.Auto.IsChecked = true;

                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = false;
                    ch.SpeedText.Text = "Auto";
                    ch.HeaderModeText.Text = "Auto";

                    // Also hands the hardware back to default control, catching each channel's
                    // failure separately.
                    try { ch.Control.Control?.SetDefault(); } catch { }
                    RenderBoardFanCurve(ch);
                }
            }
            finally
            {
                _loadingBoardFanState = false;
            }

            // Saved after the loading flag is cleared, so the reset values are the ones persisted.
            SaveBoardFanStates();
        }

        private void ToggleFanControlPanelButton_Click(object sender, RoutedEventArgs e)
        {
            SetSidePanel(SidePanelMode.FanControlPanel);
        }

        private void ToggleStressTestPanelButton_Click(object sender, RoutedEventArgs e)
        {
            SetSidePanel(SidePanelMode.StressTestPanel);
        }

        /// <summary>
        /// Stops a running CPU stress test and shows the result dialog as stopped. When no test is
        /// running it returns without showing a dialog.
        /// </summary>
        private void StopStressButton_Click(object sender, RoutedEventArgs e)
        {
            if (!cpuStressEngine.IsRunning)
                return;

            // The duration token is cancelled, disposed and cleared, so a later run must create a
            // new one.
            cpuStressDurationCts?.Cancel();
            cpuStressDurationCts?.Dispose();
            cpuStressDurationCts = null;

            cpuStressEngine.Stop();

            stressTimer.Stop();
            stressStopwatch.Stop();

            // Elapsed is read after the stopwatch has stopped, so the dialog shows the final
            // duration.
            CpuStressResultDialog resultDialog = new CpuStressResultDialog(
                stopped: true,
                extremeMode: cpuStressIsExtreme,
                duration: stressStopwatch.Elapsed);

            resultDialog.Owner = this;
            resultDialog.ShowDialog();
        }

        /// <summary>
        /// Zeroes the stress timer without changing whether it is running: a running stopwatch
        /// restarts from zero and a stopped one stays stopped.
        /// </summary>
        private void ResetStressTimerButton_Click(object sender, RoutedEventArgs e)
        {
            bool wasRunning = stressStopwatch.IsRunning;

            stressStopwatch.Reset();
            StressTimerText.Text = "00:00:00";

            if (wasRunning)
                stressStopwatch.Start();
        }

        /// <summary>
        /// Opens the GPU stress window modally, using the panel's duration, level and fullscreen
        /// choice.
        /// </summary>
        private void GpuStressButton_Click(object sender, RoutedEventArgs e)
        {
            int durationSeconds = GetStressDurationSecondsFromPanel();

            // "Light" maps to Low and "Extreme" to Extreme. Any other label, or no selection,
            // gives Medium.
            CpuTool.Tools.GpuStress.GpuStressLevel level =
                (GpuStressLevelBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() switch
                {
                    "Light" => CpuTool.Tools.GpuStress.GpuStressLevel.Low,
                    "Extreme" => CpuTool.Tools.GpuStress.GpuStressLevel.Extreme,
                    _ => CpuTool.Tools.GpuStress.GpuStressLevel.Medium
                };

            bool isFullscreen = GpuStressFullscreenCheckBox.IsChecked == true;

            // The render size is fixed at 1920×1080. The sensor methods are passed as delegates
            // rather than values, so the window gets readings whenever it invokes them.
            CpuTool.Tools.GpuStress.GpuStressWindow window =
                new CpuTool.Tools.GpuStress.GpuStressWindow(1920, 1080, level, isFullscreen, durationSeconds, GetGpuStressSensorsForTest, GetCpuStressSensorsForTest);

            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// Converts the duration label to seconds. An unknown label or no selection falls back to
        /// 300 (five minutes).
        /// </summary>
        private int GetStressDurationSecondsFromPanel()
        {
            string selected = (StressDurationBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "5 minutes";

            return selected switch
            {
                "1 minute" => 60,
                "5 minutes" => 300,
                "10 minutes" => 600,
                "30 minutes" => 1800,
                "60 minutes" => 3600,
                _ => 300
            };
        }

        /// <summary>
        /// Builds a map of current GPU readings for the stress window. Values of zero or below are
        /// left out, so absent sensors do not appear as zero; GPU Fan is the exception and is
        /// always included.
        /// </summary>
        private Dictionary<string, double> GetGpuStressSensorsForTest()
        {
            var values = new Dictionary<string, double>();

            if (gpuLoadValue > 0)
                values["GPU Load"] = gpuLoadValue;

            double coreTemp = ParseValue(gpuCoreTemp);
            if (coreTemp > 0)
                values["GPU Core Temp"] = coreTemp;

            double memTemp = ParseValue(gpuMemTemp);
            if (memTemp > 0)
                values["GPU Memory Temp"] = memTemp;

            double hotSpot = ParseValue(gpuHotSpotTemp);
            if (hotSpot > 0)
                values["GPU Hot Spot"] = hotSpot;

            if (gpuPowerValue > 0)
                values["GPU Power"] = gpuPowerValue;

            double coreClock = ParseValue(gpuCoreClock);
            if (coreClock > 0)
                values["GPU Core Clock"] = coreClock;

            double memClock = ParseValue(gpuMemClock);
            if (memClock > 0)
                values["GPU Memory Clock"] = memClock;

            // Always added, so a stopped fan or an empty RPM string still gives a "GPU Fan" entry,
            // presumably 0 after parsing.
            values["GPU Fan"] = ParseValue(gpuFanRpm);

            return values;
        }

        /// <summary>
        /// Builds a map of current CPU readings from the overlay values. Unlike the GPU map, every
        /// entry is left out when it is zero or below, including CPU Fan.
        /// </summary>
        private Dictionary<string, double> GetCpuStressSensorsForTest()
        {
            Dictionary<string, double> values = new Dictionary<string, double>();

            double load = overlayCpuLoadValue;
            if (load > 0)
                values["CPU Load"] = load;

            double temp = overlayCpuTempValue;
            if (temp > 0)
                values["CPU Temp"] = temp;

            double power = overlayCpuPowerValue;
            if (power > 0)
                values["CPU Power"] = power;

            double clock = overlayCpuClockValue;
            if (clock > 0)
                values["CPU Clock"] = clock;

            double fan = overlayCpuFanValue;
            if (fan > 0)
                values["CPU Fan"] = fan;

            return values;
        }

        /// <summary>
        /// Clamps the percentage to 0–100 and maps it linearly to window opacity. 0% gives 1.0, 50%
        /// gives 1 - 0.5 × 0.55 = 0.725, and 100% gives 0.45, so the window never becomes fully
        /// invisible.
        /// </summary>
        private void SetTransparencyPercent(double percent)
        {
            if (percent < 0)
                percent = 0;

            if (percent > 100)
                percent = 100;

            // Stores the clamped value as text; for example, 150 is stored as "100".
            currentTransparencyLevel = percent.ToString();

            Opacity = 1 - (percent / 100.0 * 0.55);
        }

        /// <summary>
        /// Treats a CPU as AMD when its name contains "AMD" or "Ryzen", ignoring case. Non-CPU
        /// hardware always returns false, and a null name is treated as empty.
        /// </summary>
        private static bool IsAmdCpuHardware(IHardware hardware)
        {
            if (hardware.HardwareType != HardwareType.Cpu) return false;

            var name = hardware.Name ?? "";
            return name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks an outline path for a section title and wraps it in a 16×16 box. isInfoSection
        /// only changes the CPU icon: an "i" mark when true, a zigzag line when false.
        /// </summary>
        private FrameworkElement CreateSectionVectorIcon(string title, bool isInfoSection)
        {
            Geometry geometry;

            switch (title)
            {
                case "CPU":
                case "Processor":
                    geometry = isInfoSection
                        ? Geometry.Parse(
                            "M4,4 H12 V12 H4 Z " +
                            "M6,2 V4 M10,2 V4 M6,12 V14 M10,12 V14 " +
                            "M2,6 H4 M2,10 H4 M12,6 H14 M12,10 H14 " +
                            "M7.7,6.2 H8.3 M8,7.5 V10")
                        : Geometry.Parse(
                            "M4,4 H12 V12 H4 Z " +
                            "M6,2 V4 M10,2 V4 M6,12 V14 M10,12 V14 " +
                            "M2,6 H4 M2,10 H4 M12,6 H14 M12,10 H14 " +
                            "M5.8,8.8 L7,7.2 L8.2,9.8 L10.2,6.3");
                    break;

                case "GPU":
                case "Graphic Card":
                // Matches titles that begin with "Graphic Card" plus any suffix. The comparison is
                // ordinal, so it is case-sensitive.
                case string gpuTitle when gpuTitle.StartsWith("Graphic Card", StringComparison.Ordinal):
                    geometry = Geometry.Parse(
                        "M2,5 H12.5 V11 H2 Z " +
                        "M12.5,6 H14 V10 H12.5 " +
                        "M4.8,8 m-1.7,0 a1.7,1.7 0 1,0 3.4,0 a1.7,1.7 0 1,0 -3.4,0 " +
                        "M9.5,8 m-1.7,0 a1.7,1.7 0 1,0 3.4,0 a1.7,1.7 0 1,0 -3.4,0 " +
                        "M4,11 V13 M6,11 V13 M8,11 V13");
                    break;

                case "Cooling":
                    geometry = Geometry.Parse(
                        "M8,2.5 A5.5,5.5 0 1,1 7.99,2.5 " +
                        "M8,8 M8,4.5 C9.4,4.5 10.2,5.4 9.6,6.5 L8.4,7.6 " +
                        "M11.5,8 C11.5,9.4 10.6,10.2 9.5,9.6 L8.4,8.4 " +
                        "M8,11.5 C6.6,11.5 5.8,10.6 6.4,9.5 L7.6,8.4 " +
                        "M4.5,8 C4.5,6.6 5.4,5.8 6.5,6.4 L7.6,7.6 " +
                        "M8,6.9 A1.1,1.1 0 1,1 7.99,6.9");
                    break;

                case "Motherboard":
                    geometry = Geometry.Parse(
                        "M3,3 H13 V13 H3 Z M5,5 H9 V9 H5 Z " +
                        "M10.5,5 H12 M10.5,7 H12 M10.5,9 H12 " +
                        "M5,11 H7 M8.5,11 H11 " +
                        "M4,4 V2.5 M7,4 V2.5 M10,4 V2.5");
                    break;

                case "Voltages":
                    geometry = Geometry.Parse(
                        "M9,2 L5.8,8 H8 L6.8,14 L11,7.2 H8.7 Z");
                    break;

                case "RAM":
                    geometry = Geometry.Parse(
                        "M2.5,5 H13.5 V11 H2.5 Z " +
                        "M4,6.5 H5.5 V9.5 H4 Z " +
                        "M6.5,6.5 H8 V9.5 H6.5 Z " +
                        "M9,6.5 H10.5 V9.5 H9 Z " +
                        "M11.5,6.5 H12 V9.5 H11.5 Z " +
                        "M4,11 V13 M6,11 V13 M8,11 V13 M10,11 V13 M12,11 V13");
                    break;

                case "Storage":
                    geometry = Geometry.Parse(
                        "M3,3.5 H13 V12.5 H3 Z " +
                        "M5,6 H11 M5,8 H11 M5,10 H8.5 " +
                        "M11.2,10.2 A0.8,0.8 0 1,1 9.6,10.2 A0.8,0.8 0 1,1 11.2,10.2");
                    break;

                case "Network":
                    geometry = Geometry.Parse(
                        "M3,5 C6,2.5 10,2.5 13,5 " +
                        "M5,7 C7,5.5 9,5.5 11,7 " +
                        "M6.7,9 C7.5,8.4 8.5,8.4 9.3,9 " +
                        "M8,11.2 A0.8,0.8 0 1,1 7.99,11.2");
                    break;

                case "Unknown":
                case "Other / Unknown Sensors":
                case "Other":
                    geometry = Geometry.Parse(
                        "M8,2.5 A5.5,5.5 0 1,1 7.99,2.5 " +
                        "M6.5,6.3 C6.7,5.1 7.5,4.6 8.5,4.6 C9.8,4.6 10.7,5.4 10.7,6.5 " +
                        "C10.7,7.5 10.1,8 9.2,8.5 C8.4,8.9 8,9.4 8,10.2 " +
                        "M8,12.2 H8.05");
                    break;

                // Titles not listed above get a plain nested-square icon.
                default:
                    geometry = Geometry.Parse(
                        "M3,3 H13 V13 H3 Z M5,5 H11 V11 H5 Z");
                    break;
            }

            // Drawn as an outline only: transparent fill with rounded caps and joins.
            Path icon = new Path
            {
                Data = geometry,
                StrokeThickness = 1.45,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };

            // The stroke uses a resource reference, so a later change to the HdtMutedTextBrush
            // resource restyles existing icons.
            icon.SetResourceReference(Shape.StrokeProperty, "HdtMutedTextBrush");

            // The Viewbox scales each geometry evenly to 16×16, whatever its own extent.
            return new Viewbox
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                Child = icon
            };
        }

        /// <summary>
        /// Each transparency menu handler passes a fixed step from 0 to 100 in tens.
        /// </summary>
        private void Transparency0_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(0);
        private void Transparency10_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(10);
        private void Transparency20_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(20);
        private void Transparency30_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(30);
        private void Transparency40_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(40);
        private void Transparency50_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(50);
        private void Transparency60_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(60);
        private void Transparency70_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(70);
        private void Transparency80_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(80);
        private void Transparency90_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(90);
        private void Transparency100_Click(object sender, RoutedEventArgs e) => SetTransparencyPercent(100);
    }
}
