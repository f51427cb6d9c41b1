/*
 * Part of the main window that fills in live drive temperature and read/write rates, formats
 * network rates, runs one shared elapsed-time display, animates the side panels open and closed,
 * and feeds the GPU overclock panel. InitializeOverclockEngine picks NVIDIA or AMD from the
 * monitored GPU and creates one control object for that vendor. The Load methods then copy the
 * card's current values and limits into the sliders and labels. Most of them set
 * _isUpdatingOverclockControls while they do this, so the slider ValueChanged handlers ignore
 * those changes. The reset button restores the card and runs the same load sequence again. Fan
 * mode lives in _fanControlMode and follows the Auto and Curve check boxes.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using HDTLite.Overclocking;

namespace CpuTool
{
    /// <summary>
    /// Main window of the application.
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Links a storage binding to the read and write rate counters of one physical disk. If no
        /// matching instance is found, the binding keeps whatever counters it already had. If
        /// anything throws, both counters end up null, so the update loop skips the rates for this
        /// disk.
        /// </summary>
        private void ConfigureStoragePerformanceCounters(StorageUiBinding binding, int physicalDiskIndex)
        {
            try
            {
                PerformanceCounterCategory category = new PerformanceCounterCategory("PhysicalDisk");
                // The trailing space keeps prefixes apart. For index 1 the match is "1" or "1 D:",
                // but not "10 E:", because "10 E:" does not start with "1 ".
                string prefix = physicalDiskIndex.ToString(CultureInfo.InvariantCulture) + " ";
                string instanceName = category.GetInstanceNames().FirstOrDefault(name =>
                    name.Equals(physicalDiskIndex.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(instanceName))
                {
                    return;
                }

                binding.ReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", instanceName);
                binding.WriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", instanceName);
                // Rate counters compute from two samples, so this first read only sets a baseline.
                // The first real value comes on the next update.
                binding.ReadCounter.NextValue();
                binding.WriteCounter.NextValue();
            }
            catch
            {
                // Either counter may already have been created when the failure happened, so each
                // one is disposed if present before both are cleared.
                binding.ReadCounter?.Dispose();
                binding.WriteCounter?.Dispose();
                binding.ReadCounter = null;
                binding.WriteCounter = null;
            }
        }

        /// <summary>
        /// Refreshes every storage binding's temperature, read rate and write rate through
        /// UpdateInfoValue. A binding with no hardware or no temperature key skips the temperature
        /// part but still gets its rates.
        /// </summary>
        private void UpdateStorageInfoValues()
        {
            foreach (StorageUiBinding binding in storageUiBindings)
            {
                if (binding.Hardware != null && !string.IsNullOrWhiteSpace(binding.TemperatureKey))
                {
                    double? temperature = null;

                    // Takes the first temperature sensor that has a value and whose lower-cased
                    // name is exactly one of the four main-temperature names. If none matches, the
                    // shown temperature is left as it was.
                    foreach (ISensor sensor in EnumerateSensorsRecursive(binding.Hardware))
                    {
                        if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                        {
                            continue;
                        }

                        string sensorName = sensor.Name.ToLowerInvariant();
                        bool looksLikeMainTemp = sensorName == "composite temperature" || sensorName == "composite" || sensorName == "temperature" || sensorName == "drive temperature";
                        bool looksLikeLimit = sensorName.Contains("critical") || sensorName.Contains("warning") || sensorName.Contains("limit") || sensorName.Contains("threshold") || sensorName.Contains("maximum") || sensorName.Contains("max");

                        if (looksLikeMainTemp && !looksLikeLimit)
                        {
                            temperature = sensor.Value.Value;
                            break;
                        }
                    }

                    if (temperature.HasValue)
                    {
                        // The "0" format rounds to whole degrees, so 41.6 shows as "42 °C". The
                        // brush comes from the same value.
                        UpdateInfoValue(binding.TemperatureKey, $"{temperature.Value:0} °C", GetTemperatureBrush(temperature.Value));
                    }
                }

                // Any exception from a counter is swallowed for this binding only, and the loop
                // moves on to the next drive. If the read counter throws, the write rate is not
                // updated on this pass.
                try
                {
                    if (binding.ReadCounter != null)
                    {
                        // Bytes per second become binary megabytes: 5,242,880 B/s divided by 1024
                        // twice gives "5.0 MB/s".
                        double readMbPerSecond = binding.ReadCounter.NextValue() / 1024d / 1024d;
                        UpdateInfoValue(binding.ReadSpeedKey, readMbPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s", HdtValueBrush);
                    }

                    if (binding.WriteCounter != null)
                    {
                        double writeMbPerSecond = binding.WriteCounter.NextValue() / 1024d / 1024d;
                        UpdateInfoValue(binding.WriteSpeedKey, writeMbPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s", HdtValueBrush);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Takes megabytes per second, multiplies by 8 and picks a unit from the result. 200 gives
        /// 1600, shown as "1.60 Gbps". 0.5 gives "4.00 Mbps". 0.001 gives 0.008, shown as "8.0
        /// Kbps". Anything under 0.000125, including zero or a negative value, gives "0 bps".
        /// </summary>
        private string FormatNetworkSpeed(double mbPerSecond)
        {
            double bitsPerSecond = mbPerSecond * 8;

            if (bitsPerSecond >= 1000)
                return $"{bitsPerSecond / 1000:0.00} Gbps";

            if (bitsPerSecond >= 1)
                return $"{bitsPerSecond:0.00} Mbps";

            if (bitsPerSecond >= 0.001)
                return $"{bitsPerSecond * 1000:0.0} Kbps";

            return "0 bps";
        }


        // ===================================================================
        // GLOBAL UI WATCH
        // ===================================================================

        private void StartGlobalClock(TextBlock target)
        {
            // Every call points the display at a new text block and restarts the shared stopwatch
            // from zero. Only one target is updated at a time.
            activeTimerText = target;

            globalWatch.Restart();

            // The timer is created and started only once. Later calls reuse it, and each tick
            // reads whichever target is current.
            if (uiTimer == null)
            {
                uiTimer = new DispatcherTimer();
                uiTimer.Interval = TimeSpan.FromMilliseconds(200);
                uiTimer.Tick += (s, e) =>
                {
                    if (activeTimerText != null)
                    {
                        TimeSpan t = globalWatch.Elapsed;

                        // The "hh" part is the hours component of the TimeSpan, so days are
                        // dropped and the display wraps after 24 hours.
                        activeTimerText.Text =
                            t.ToString(@"hh\:mm\:ss");
                    }
                };
                uiTimer.Start();
            }
        }

        /// <summary>
        /// Swaps the button's background between the light and dark red brushes as the mouse enters
        /// and leaves. Each call adds new handlers, so calling it twice on one button attaches both
        /// pairs.
        /// </summary>
        private void SetupRedHover(Button btn)
        {
            btn.MouseEnter += (s, e) =>
            {
                btn.Background = LightRedBrush;
                btn.InvalidateVisual();
            };

            btn.MouseLeave += (s, e) =>
            {
                btn.Background = DarkRedBrush;
                btn.InvalidateVisual();
            };
        }

        // ===================================================================
        // SIDE PANELS CONTROL
        // ===================================================================

        private void ToggleCorePanelButton_Click(object sender, RoutedEventArgs e)
        {
            SetSidePanel(SidePanelMode.CorePanel);
        }



        private void ToggleOverclockPanelButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            SetSidePanel(SidePanelMode.OverclockPanel);
        }


        private bool EnsureOverclockControlsUnlocked()
        {
            return false;
        }

        // ===================================================================
        // OVERCLOCKING
        // ===================================================================

        private void InitializeOverclockEngine()
        {
            // The panel drives the GPU the dashboard monitors; any other kind leaves no engine.
            switch (GetPreferredMonitoringGpu()?.HardwareType)
            {
                case HardwareType.GpuNvidia:
                    _nvidiaGpuControl = new();
                    _activeOverclockGpuVendor = OverclockGpuVendor.Nvidia;
                    break;

                case HardwareType.GpuAmd:
                    _amdGpuControl = new();
                    _activeOverclockGpuVendor = OverclockGpuVendor.Amd;
                    break;
            }

            // Loaded as after a restore: the input boxes follow the sliders, rounded.
            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            LoadPowerLimitValues();
            LoadFanValues();

            CoreClockInputTextBox.Text =
                ((int)Math.Round(CoreClockSlider.Value)).ToString();

            MemoryClockInputTextBox.Text =
                ((int)Math.Round(MemoryClockSlider.Value)).ToString();

            VoltageInputTextBox.Text =
                ((int)Math.Round(VoltageSlider.Value)).ToString();

            PowerLimitInputTextBox.Text =
                ((int)Math.Round(PowerLimitSlider.Value)).ToString();
        }



        private void LoadVoltageValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaVoltage();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdVoltage();
                        break;

                    default:
                        VoltageSlider.IsEnabled = false;
                        VoltageValueText.Text = "N/A";
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }
        /// <summary>
        /// Sets the slider range from what the card supports: boost levels above zero, V/F curve
        /// offsets below zero, or both. For example, with minimum -100 and maximum 3, both
        /// supported gives -100 to 3, boost only gives 0 to 3, and V/F curve only gives -100 to 0.
        /// </summary>
        private void LoadNvidiaVoltage()
        {
            if (_nvidiaGpuControl == null)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            if (!_nvidiaGpuControl.TryGetVoltage(
                out int currentVoltage,
                out int minimumVoltage,
                out int maximumVoltage,
                out bool isVoltageBoostControl,
                out string message))
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            bool supportsVoltageBoost = _nvidiaGpuControl.SupportsVoltageBoost;
            bool supportsVfCurveVoltage = _nvidiaGpuControl.SupportsVfCurveVoltageOffset;

            if (!supportsVoltageBoost && !supportsVfCurveVoltage)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            if (supportsVoltageBoost && supportsVfCurveVoltage)
            {
                VoltageSlider.Minimum = minimumVoltage;   // negative V/F values
                VoltageSlider.Maximum = maximumVoltage;   //positive Boost value
            }
            else if (supportsVoltageBoost)
            {
                VoltageSlider.Minimum = 0;
                VoltageSlider.Maximum = maximumVoltage;
            }
            else
            {
                VoltageSlider.Minimum = minimumVoltage;
                VoltageSlider.Maximum = 0;
            }

            // The current value is clamped into the chosen range. A current of 5 against a 0 to 3
            // range puts the slider at 3, while the label still shows the unclamped reading.
            VoltageSlider.Value =
                Math.Clamp(currentVoltage, (int)VoltageSlider.Minimum, (int)VoltageSlider.Maximum);

            VoltageSlider.IsEnabled = true;

            // The "+#;-#;0" format writes +25, -25 or 0, so a zero offset shows with no sign.
            VoltageValueText.Text =
                isVoltageBoostControl
                    ? $"Level {currentVoltage}"
                    : $"{currentVoltage:+#;-#;0} mV";
        }
        private void LoadAmdVoltage()
        {
            if (_amdGpuControl == null || !_amdGpuControl.SupportsVoltageTuning)
            {
                VoltageSlider.IsEnabled = false;
                VoltageValueText.Text = "N/A";
                return;
            }

            // The slider is disabled before detection so that it stays off if detection fails. It
            // is re-enabled only after the range and value have been set.
            VoltageSlider.IsEnabled = false;

            if (!_amdGpuControl.TryDetectVoltageControlType(
                    out int currentOffset,
                    out string message))
            {
                VoltageValueText.Text = "N/A";
                return;
            }

            VoltageSlider.Minimum = _amdGpuControl.MinimumVoltageOffsetMillivolts;
            VoltageSlider.Maximum = _amdGpuControl.MaximumVoltageOffsetMillivolts;
            VoltageSlider.Value = currentOffset;
            VoltageSlider.IsEnabled = true;
            // The "+0;-0;0" format gives the same signed output as on the NVIDIA path: +10 mV, -10
            // mV or 0 mV.
            VoltageValueText.Text = $"{currentOffset:+0;-0;0} mV";
        }



        /// <summary>
        /// Runs in three steps: read the vendor's fan capability, load the saved check-box state,
        /// then push that mode to the card. With no vendor it returns before touching the saved
        /// state or the card.
        /// </summary>
        private void LoadFanValues()
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    LoadNvidiaFanValues();
                    break;

                case OverclockGpuVendor.Amd:
                    LoadAmdFanValues();
                    break;

                default:
                    return;
            }

            LoadSavedFanControlStateToUi();
            RestoreSavedFanControlMode();
        }

        /// <summary>
        /// Sends the current fan mode to the GPU, so the card follows the check boxes after a
        /// load, a restore or the Default button.
        /// </summary>
        private void RestoreSavedFanControlMode()
        {
            switch (_fanControlMode)
            {
                case FanControlMode.Manual:
                    ApplyManualFanSpeed();
                    break;

                case FanControlMode.Curve:
                    // -1 never matches a target, so the curve speed is sent even if it equals
                    // the last one.
                    _lastAppliedFanCurveSpeed = -1;
                    UpdateFanCurveControl();
                    break;

                case FanControlMode.Auto:
                    RestoreGpuFanAuto();
                    break;
            }
        }

        /// <summary>
        /// Hands the GPU fans back to the driver. False when there is no engine for them, or the
        /// driver refused and the error has been shown.
        /// </summary>
        private bool RestoreGpuFanAuto()
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    if (_nvidiaGpuControl == null)
                    {
                        return false;
                    }

                    // A fan count of zero may just mean it has not been read yet, so it is queried
                    // once. If the count is still zero, the method reports success without calling
                    // the driver.
                    if (_nvidiaGpuControl.FanCount == 0)
                    {
                        _nvidiaGpuControl.TryGetFanCount(
                            out _,
                            out _);
                    }

                    if (_nvidiaGpuControl.FanCount > 0 &&
                        !_nvidiaGpuControl.TryRestoreAllFansAuto(
                            out string nvidiaAutoMessage))
                    {
                        ShowOverclockError(
                            "Failed to restore automatic fan control.",
                            nvidiaAutoMessage);
                        return false;
                    }

                    return true;

                case OverclockGpuVendor.Amd:
                    if (_amdGpuControl == null || !_amdGpuControl.SupportsFanTuning)
                    {
                        return false;
                    }

                    if (!_amdGpuControl.TryRestoreDefaultFanControl(
                        out string amdAutoMessage))
                    {
                        ShowOverclockError(
                            "Failed to restore automatic fan control.",
                            amdAutoMessage);
                        return false;
                    }

                    return true;
            }

            // With no vendor there is nothing to hand back, so this counts as success.
            return true;
        }

        private void WakeGpuButton_Click(object sender, RoutedEventArgs e)
        {
            // The lambda reads gpuLoadValue each time it is called, so the modal window sees the
            // live load rather than a copy taken when the button was pressed.
            Func<double> gpuLoadSource = () => this.gpuLoadValue;

            var window = new GpuWakeWindow(_activeSkinName);
            window.Owner = this;
            window.GetGpuLoad = gpuLoadSource;
            window.ShowDialog();
        }

        /// <summary>
        /// If the engine is null, the three fan controls are disabled and the method returns before
        /// the update flag is set and before the label is changed.
        /// </summary>
        private void LoadNvidiaFanValues()
        {
            if (_nvidiaGpuControl == null)
            {
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;
                return;
            }

            _isUpdatingOverclockControls = true;

            try
            {
                // All three fan controls start disabled. They are turned back on only after a
                // nonzero fan count is read, so a failed query or a zero count leaves them off and
                // shows "N/A".
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;

                if (!_nvidiaGpuControl.TryGetFanCount(
                    out uint fanCount,
                    out string message) || fanCount == 0)
                {
                    FanSpeedValueText.Text = "N/A";
                    return;
                }

                // NVIDIA fan speed is always set as a 0 to 100 percent range on this path. The AMD
                // path takes its limits from the engine instead.
                FanSpeedSlider.Minimum = 0;
                FanSpeedSlider.Maximum = 100;

                FanAutoCheckBox.IsEnabled = true;
                FanSpeedSlider.IsEnabled = true;
                FanCurveCheckBox.IsEnabled = true;

            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        private void LoadAmdFanValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                FanAutoCheckBox.IsEnabled = false;
                FanSpeedSlider.IsEnabled = false;
                FanCurveCheckBox.IsEnabled = false;


                if (_amdGpuControl == null || !_amdGpuControl.SupportsFanTuning)
                {
                    FanSpeedValueText.Text = "N/A";
                    return;
                }

                if (!_amdGpuControl.TryGetFanTuningInfo(out string message))
                {
                    FanSpeedValueText.Text = "N/A";
                    return;
                }

                // The AMD slider limits come from the engine after the tuning info has been read
                // successfully.
                FanSpeedSlider.Minimum = _amdGpuControl.MinimumFanSpeedPercent;
                FanSpeedSlider.Maximum = _amdGpuControl.MaximumFanSpeedPercent;

                FanAutoCheckBox.IsEnabled = true;
                FanSpeedSlider.IsEnabled = true;
                FanCurveCheckBox.IsEnabled = true;

            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }



        /// <summary>
        /// With no vendor the switch matches nothing, so the slider and label keep whatever they
        /// held before.
        /// </summary>
        private void LoadCoreClockValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaCoreClock();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdCoreClock();
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        private void LoadNvidiaCoreClock()
        {
            if (_nvidiaGpuControl == null)
            {
                CoreClockSlider.IsEnabled = false;
                CoreClockValueText.Text = "N/A";
                return;
            }

            CoreClockSlider.IsEnabled = false;

            // On success the slider shows a signed MHz offset within the card's range, and the
            // input box is filled here as well. On failure the slider stays disabled and the label
            // reads "N/A".
            if (_nvidiaGpuControl.TryGetCoreOffsetRange(
                out int currentOffset,
                out int minimumOffset,
                out int maximumOffset,
                out string message))
            {
                CoreClockSlider.Minimum = minimumOffset;
                CoreClockSlider.Maximum = maximumOffset;
                CoreClockSlider.Value = currentOffset;
                CoreClockInputTextBox.Text = currentOffset.ToString();
                CoreClockSlider.IsEnabled = true;
                CoreClockValueText.Text = $"{currentOffset:+#;-#;0} MHz";
                return;
            }

            CoreClockValueText.Text = "N/A";
        }

        /// <summary>
        /// AMD reports an absolute maximum frequency. When the default can be read, every number is
        /// turned into a delta from it. For example, default 2500, current 2600, range 500 to 3000
        /// becomes a slider of -2000 to 500 at 100, labelled "+100 MHz".
        /// </summary>
        private void LoadAmdCoreClock()
        {
            CoreClockSlider.IsEnabled = false;

            if (_amdGpuControl == null || !_amdGpuControl.SupportsCoreTuning)
            {
                CoreClockValueText.Text = "N/A";
                return;
            }

            if (!_amdGpuControl.TryGetCoreMaxFrequencyRange(
                out int currentFrequency,
                out int minimumFrequency,
                out int maximumFrequency,
                out string message))
            {
                CoreClockValueText.Text = "N/A";
                return;
            }

            // Displayed value is a delta against the GPU's default max frequency.
            if (_amdGpuControl.TryGetDefaultCoreFrequency(out int defaultFrequency))
            {
                int deltaValue = currentFrequency - defaultFrequency;
                int deltaMin = minimumFrequency - defaultFrequency;
                int deltaMax = maximumFrequency - defaultFrequency;

                CoreClockSlider.Minimum = deltaMin;
                CoreClockSlider.Maximum = deltaMax;
                CoreClockSlider.Value = deltaValue;
                CoreClockSlider.IsEnabled = true;
                CoreClockValueText.Text = $"{deltaValue:+#;-#;0} MHz";
                return;
            }

            // Fallback to absolute MHz display if the default could not be read.
            CoreClockSlider.Minimum = minimumFrequency;
            CoreClockSlider.Maximum = maximumFrequency;
            CoreClockSlider.Value = currentFrequency;
            CoreClockSlider.IsEnabled = true;
            CoreClockValueText.Text = $"{currentFrequency} MHz";
        }



        private void LoadMemoryClockValues()
        {
            _isUpdatingOverclockControls = true;

            try
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        LoadNvidiaMemoryClock();
                        break;

                    case OverclockGpuVendor.Amd:
                        LoadAmdMemoryClock();
                        break;
                }
            }
            finally
            {
                _isUpdatingOverclockControls = false;
            }
        }

        /// <summary>
        /// A null engine leaves the slider and label untouched. A failed range read leaves the
        /// slider disabled and the label as it was.
        /// </summary>
        private void LoadNvidiaMemoryClock()
        {
            if (_nvidiaGpuControl == null)
            {
                return;
            }

            MemoryClockSlider.IsEnabled = false;

            if (_nvidiaGpuControl.TryGetMemoryOffsetRange(
                out int currentOffset,
                out int minimumOffset,
                out int maximumOffset,
                out string message))
            {
                MemoryClockSlider.Minimum = minimumOffset;
                MemoryClockSlider.Maximum = maximumOffset;
                MemoryClockSlider.Value = currentOffset;
                MemoryClockInputTextBox.Text = currentOffset.ToString();
                MemoryClockSlider.IsEnabled = true;
                MemoryClockValueText.Text = $"{currentOffset:+#;-#;0} MHz";
            }
        }

        private void LoadAmdMemoryClock()
        {
            MemoryClockSlider.IsEnabled = false;

            if (_amdGpuControl == null || !_amdGpuControl.SupportsMemoryTuning)
            {
                MemoryClockValueText.Text = "N/A";
                return;
            }

            if (!_amdGpuControl.TryGetMemoryMaxFrequencyRange(
                out int currentFrequency,
                out int minimumFrequency,
                out int maximumFrequency,
                out string message))
            {
                MemoryClockValueText.Text = "N/A";
                return;
            }

            // Same delta semantics as core clock: displayed value is an offset
            // against the GPU's default memory max frequency.
            if (_amdGpuControl.TryGetDefaultMemoryFrequency(out int defaultFrequency))
            {
                // Follows the core clock delta: default 1000, current 1050 and range 500 to 1250
                // give a slider of -500 to 250 at 50.
                int deltaValue = currentFrequency - defaultFrequency;
                int deltaMin = minimumFrequency - defaultFrequency;
                int deltaMax = maximumFrequency - defaultFrequency;

                MemoryClockSlider.Minimum = deltaMin;
                MemoryClockSlider.Maximum = deltaMax;
                MemoryClockSlider.Value = deltaValue;
                MemoryClockSlider.IsEnabled = true;
                MemoryClockValueText.Text = $"{deltaValue:+#;-#;0} MHz";
                return;
            }

            MemoryClockSlider.Minimum = minimumFrequency;
            MemoryClockSlider.Maximum = maximumFrequency;
            MemoryClockSlider.Value = currentFrequency;
            MemoryClockSlider.IsEnabled = true;
            MemoryClockValueText.Text = $"{currentFrequency} MHz";
        }


        /// <summary>
        /// Unlike the other Load methods, this one does not set _isUpdatingOverclockControls around
        /// the vendor calls.
        /// </summary>
        private void LoadPowerLimitValues()
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    LoadNvidiaPowerLimit();
                    break;

                case OverclockGpuVendor.Amd:
                    LoadAmdPowerLimit();
                    break;
            }
        }

        private void LoadNvidiaPowerLimit()
        {
            if (_nvidiaGpuControl == null)
            {
                return;
            }

            PowerLimitSlider.IsEnabled = false;

            if (_nvidiaGpuControl.TryGetPowerLimit(
                out uint currentLimit,
                out uint minimumLimit,
                out uint maximumLimit,
                out string message))
            {
                // NVIDIA limits are in watts and the label shows a plain count, e.g. "250 W".
                PowerLimitSlider.Minimum = minimumLimit;
                PowerLimitSlider.Maximum = maximumLimit;
                PowerLimitSlider.Value = currentLimit;
                PowerLimitSlider.IsEnabled = true;
                PowerLimitValueText.Text = $"{currentLimit} W";
            }
        }

        private void LoadAmdPowerLimit()
        {
            // On AMD, whether the slider is enabled depends only on power tuning support. It is
            // set before the range is read, so a failed read still leaves an enabled slider with
            // its earlier range.
            PowerLimitSlider.IsEnabled =
                _amdGpuControl?.SupportsPowerTuning ?? false;

            if (_amdGpuControl == null)
            {
                return;
            }

            if (_amdGpuControl.TryGetPowerLimitRange(
                    out int currentPower,
                    out int minimumPower,
                    out int maximumPower,
                    out string message))
            {
                PowerLimitSlider.Minimum = minimumPower;
                PowerLimitSlider.Maximum = maximumPower;
                PowerLimitSlider.Value = currentPower;
                // AMD's value is a percentage offset, shown signed, e.g. "+10%", "-5%" or "0%".
                PowerLimitValueText.Text = $"{currentPower:+#;-#;0}%";
            }
        }

        /// <summary>
        /// Choosing the panel that is already open closes it, so each toggle button opens and
        /// closes its own panel. Every panel is animated on each call: the chosen one to its width
        /// (330, 320, 300 or 320) and the rest to zero.
        /// </summary>
        private void SetSidePanel(SidePanelMode mode)
        {
            if (activeSidePanel == mode)
            {
                mode = SidePanelMode.None;
            }

            activeSidePanel = mode;

            AnimatePanelWidth(
                CoreUsagePanel,
                activeSidePanel == SidePanelMode.CorePanel ? 330 : 0);

            AnimatePanelWidth(
                OverclockPanel,
                activeSidePanel == SidePanelMode.OverclockPanel ? 320 : 0);

            AnimatePanelWidth(
                StressTestPanel,
                activeSidePanel == SidePanelMode.StressTestPanel ? 300 : 0);

            AnimatePanelWidth(
                FanControlPanel,
                activeSidePanel == SidePanelMode.FanControlPanel ? 320 : 0);
        }

        private void AnimatePanelWidth(
            FrameworkElement panel,
            double targetWidth)
        {
            // Passing null removes any running or held width and opacity animations. Without this,
            // the local values set below would stay hidden behind an earlier fade.
            panel.BeginAnimation(
                FrameworkElement.WidthProperty,
                null);

            panel.BeginAnimation(
                UIElement.OpacityProperty,
                null);

            // Opening sets the full width at once and fades opacity from 0 to 1 over 220 ms.
            // Closing fades from the current opacity to 0 over 160 ms and only then collapses the
            // width, so the content stays laid out while it fades.
            if (targetWidth > 0)
            {
                panel.Width = targetWidth;
                panel.Opacity = 0;

                DoubleAnimation fade =
                    new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(220),
                        EasingFunction = new CubicEase
                        {
                            EasingMode = EasingMode.EaseOut
                        }
                    };

                panel.BeginAnimation(
                    UIElement.OpacityProperty,
                    fade);
            }
            else
            {
                DoubleAnimation fade =
                    new DoubleAnimation
                    {
                        From = panel.Opacity,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(160),
                        EasingFunction = new CubicEase
                        {
                            EasingMode = EasingMode.EaseIn
                        }
                    };

                // Once the fade-out ends, the width drops to zero and the local opacity goes back
                // to 1, ready for the next opening to start from a known state.
                fade.Completed += (s, e) =>
                {
                    panel.Width = 0;
                    panel.Opacity = 1;
                };

                panel.BeginAnimation(
                    UIElement.OpacityProperty,
                    fade);
            }
        }

        /// <summary>
        /// Restores the card for the active vendor, reloads every control from the card and shows a
        /// confirmation. Each failure shows an error and returns before the reload, so the panel
        /// keeps its earlier values.
        /// </summary>
        private void ResetOverclockButton_Click(object sender, RoutedEventArgs e)
        {
            switch (_activeOverclockGpuVendor)
            {
                case OverclockGpuVendor.Nvidia:
                    if (_nvidiaGpuControl == null)
                    {
                        return;
                    }

                    if (!_nvidiaGpuControl.TryRestoreInitialState(out string nvidiaRestoreMessage))
                    {
                        ShowOverclockError(
                            "Failed to restore the default NVIDIA settings.",
                            nvidiaRestoreMessage);
                        return;
                    }
                    break;

                case OverclockGpuVendor.Amd:
                    if (_amdGpuControl == null)
                    {
                        return;
                    }

                    // If the starting state was captured, all of it is restored. Otherwise only
                    // the fans are handed back to the driver, and only if manual fan control is
                    // on. Voltage is reset separately afterwards in both cases.
                    if (_amdGpuControl.IsInitialStateCaptured)
                    {
                        if (!_amdGpuControl.TryRestoreInitialState(out string message))
                        {
                            ShowOverclockError(
                                "Failed to restore the initial AMD settings.",
                                message);
                            return;
                        }
                    }
                    else
                    {
                        if (_amdGpuControl.IsManualFanControlEnabled &&
                            !_amdGpuControl.TryRestoreDefaultFanControl(out string fanMessage))
                        {
                            ShowOverclockError(
                                "Failed to restore automatic fan control.",
                                fanMessage);
                            return;
                        }
                    }

                    if (_amdGpuControl.SupportsVoltageTuning &&
                        !_amdGpuControl.TryRestoreDefaultVoltage(out string voltageMessage))
                    {
                        ShowOverclockError(
                            "Failed to restore the default GPU voltage.",
                            voltageMessage);
                        return;
                    }

                    // The voltage slider and label are put at zero before the reload. The reload
                    // then replaces them with whatever the card reports.
                    VoltageSlider.Value = 0;
                    VoltageValueText.Text = "0 mV";
                    break;

                default:
                    ShowOverclockError(
                        "Failed to restore the settings.",
                        "No supported GPU overclocking engine was detected.");
                    return;
            }

            LoadCoreClockValues();
            LoadMemoryClockValues();
            LoadVoltageValues();
            LoadPowerLimitValues();
            LoadFanValues();

            // The input boxes are rewritten from the reloaded sliders, rounded to whole numbers,
            // matching the values shown after the engine first starts.
            CoreClockInputTextBox.Text =
                ((int)Math.Round(CoreClockSlider.Value)).ToString();

            MemoryClockInputTextBox.Text =
                ((int)Math.Round(MemoryClockSlider.Value)).ToString();

            VoltageInputTextBox.Text =
                ((int)Math.Round(VoltageSlider.Value)).ToString();

            PowerLimitInputTextBox.Text =
                ((int)Math.Round(PowerLimitSlider.Value)).ToString();

            // The panel ends in Auto fan mode, with the speed slider disabled and the label
            // reading "Auto".
            FanAutoCheckBox.IsChecked = true;
            FanSpeedSlider.IsEnabled = false;
            FanSpeedValueText.Text = "Auto";

            var okDialog = new ThemedMessageDialog(
                "HDT Lite - Overclock",
                "Initial settings have been restored.",
                "OK",
                false)
            {
                Owner = this
            };

            okDialog.ShowDialog();
        }

        /// <summary>
        /// The three controls are checked for null because the handler can run before they are
        /// assigned. _updatingFanControlMode makes the handler ignore events raised while it
        /// changes the curve check box itself.
        /// </summary>
        private void FanAutoCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (FanSpeedSlider == null ||
                FanSpeedValueText == null ||
                FanCurveCheckBox == null)
            {
                return;
            }

            if (_updatingFanControlMode)
            {
                return;
            }

            bool autoEnabled = FanAutoCheckBox.IsChecked == true;

            if (autoEnabled)
            {
                // Turning Auto on clears Curve, so at most one of the two boxes is checked. The
                // flag makes the event raised by that change return at once.
                _updatingFanControlMode = true;
                FanCurveCheckBox.IsChecked = false;
                _updatingFanControlMode = false;

                _fanControlMode = FanControlMode.Auto;
            }
            else
            {
                // With Auto off, Curve decides the mode. Manual mode sends the slider's current
                // target to the card immediately.
                _fanControlMode =
                    FanCurveCheckBox.IsChecked == true
                        ? FanControlMode.Curve
                        : FanControlMode.Manual;

                // When unchecking Auto with manual mode, apply the displayed target immediately.
                if (_fanControlMode == FanControlMode.Manual)
                {
                    ApplyManualFanSpeed();
                }
            }

            FanSpeedSlider.IsEnabled = true;

            if (!autoEnabled)
            {
                // Manual and Curve show the slider's rounded percent, e.g. 42.6 shows as "43%".
                // The mode is saved right away, with no driver call.
                FanSpeedValueText.Text = $"{(int)Math.Round(FanSpeedSlider.Value)}%";
                UpdateFanControlModeVisuals();
                SaveCurrentFanControlState();
                return;
            }

            FanSpeedValueText.Text = "Auto";
            UpdateFanControlModeVisuals();

            // If handing the fans back to the driver fails, the error has already been shown. The
            // method stops here, so the fan values are not reloaded and the state is not saved.
            if (!RestoreGpuFanAuto())
            {
                return;
            }

            // Reloading the vendor's fan values turns the fan controls back on after the driver
            // has taken over. The visuals are then refreshed again and the state is saved.
            if (_activeOverclockGpuVendor == OverclockGpuVendor.Nvidia)
            {
                LoadNvidiaFanValues();
            }
            else if (_activeOverclockGpuVendor == OverclockGpuVendor.Amd)
            {
                LoadAmdFanValues();
            }

            UpdateFanControlModeVisuals();
            SaveCurrentFanControlState();
        }

        private void ApplyOverclockButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled (panel replaced with classic minimal window)
        }

        // Disabled (panel replaced with classic minimal window)
        private void ApplyOverclockSettings()
        {
        }


        /// <summary>
        /// While a Load method is filling the sliders, the flag makes this handler return at once,
        /// so changes made by code are not treated as user input.
        /// </summary>
        private void MemoryClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
            {
                return;
            }

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadMemoryClockValues();
                return;
            }

            // The slider's double is rounded to a whole MHz, so 12.6 becomes 13 and 12.4 becomes
            // 12.
            int value = (int)Math.Round(e.NewValue);

            if (MemoryClockValueText != null)
            {
                MemoryClockValueText.Text = $"{value:+#;-#;0} MHz";
            }

            if (MemoryClockInputTextBox != null)
            {
                MemoryClockInputTextBox.Text = value.ToString();
            }
        }


        /// <summary>
        /// Follows the memory clock handler exactly, for the core clock slider and its label and
        /// input box.
        /// </summary>
        private void CoreClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
            {
                return;
            }

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadCoreClockValues();
                return;
            }

            int value = (int)Math.Round(e.NewValue);

            if (CoreClockValueText != null)
            {
                CoreClockValueText.Text = $"{value:+#;-#;0} MHz";
            }

            if (CoreClockInputTextBox != null)
            {
                CoreClockInputTextBox.Text = value.ToString();
            }
        }


        /// <summary>
        /// The label format depends on the vendor: AMD always shows millivolts, and NVIDIA shows
        /// millivolts below zero and a boost level otherwise.
        /// </summary>
        private void VoltageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
            {
                return;
            }

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadVoltageValues();
                return;
            }

            int value = (int)Math.Round(e.NewValue);

            if (VoltageValueText != null)
            {
                switch (_activeOverclockGpuVendor)
                {
                    case OverclockGpuVendor.Nvidia:
                        VoltageValueText.Text = value < 0 ? $"{value} mV" : $"Level {value}";
                        break;

                    case OverclockGpuVendor.Amd:
                        VoltageValueText.Text = $"{value} mV";
                        break;

                    default:
                        VoltageValueText.Text = value.ToString();
                        break;
                }
            }

            if (VoltageInputTextBox != null)
            {
                VoltageInputTextBox.Text = value.ToString();
            }
        }


        /// <summary>
        /// The same guard as the other slider handlers. After it, the label format follows the
        /// vendor's unit.
        /// </summary>
        private void PowerLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingOverclockControls)
            {
                return;
            }

            if (!EnsureOverclockControlsUnlocked())
            {
                LoadPowerLimitValues();
                return;
            }

            int value = (int)Math.Round(e.NewValue);

            if (PowerLimitValueText != null)
            {
                switch (_activeOverclockGpuVendor)
                {
                    // NVIDIA reports the limit in watts, AMD as a percentage offset.
                    case OverclockGpuVendor.Nvidia:
                        PowerLimitValueText.Text = $"{value} W";
                        break;

                    case OverclockGpuVendor.Amd:
                        PowerLimitValueText.Text = $"{value:+#;-#;0}%";
                        break;

                    default:
                        PowerLimitValueText.Text = value.ToString();
                        break;
                }
            }

            if (PowerLimitInputTextBox != null)
            {
                PowerLimitInputTextBox.Text = value.ToString();
            }
        }
    }
}
