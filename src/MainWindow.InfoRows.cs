/*
 * Builds and refreshes the labelled rows of the main window's info panels, adjusts the side
 * buttons to the window height, and removes the tray icon. AddInfo makes each row as a
 * three-column grid inside a bordered shell and adds it to the current section panel. It then
 * stores the row's value and max text blocks in infoValues under the row's key. UpdateInfoValue
 * uses that same key later to change the text, the colour and the max column.
 * AddOtherSensorIfUseful skips GPU and CPU sensors that pass the listed load, temperature, power,
 * clock and voltage checks, and sends the rest to otherSensorsSection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using System.Windows.Documents;
using System;
using System.Windows.Interop;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// key lets a row be stored under something other than its label. Because infoValues is
        /// written through the indexer, a second row with the same key replaces the first entry.
        /// </summary>
        private void AddInfo(string name, string value, string key = null)
        {
            // Rows go into currentInfoSectionPanel when it is set, and into SystemInfoPanel
            // otherwise.
            StackPanel targetPanel = currentInfoSectionPanel ?? SystemInfoPanel;

            Grid row = new Grid();

            bool showMax = IsMaxTracked(name);

            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            ColumnDefinition valueDefinition =
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };

            row.ColumnDefinitions.Add(valueDefinition);

            // When the row is not max-tracked this column has width 0, so the star-sized value
            // column takes all the space after the fixed 120-pixel label column.
            ColumnDefinition maxDefinition =
                new ColumnDefinition
                {
                    Width = showMax
                        ? new GridLength(90)
                        : new GridLength(0)
                };

            row.ColumnDefinitions.Add(maxDefinition);

            Border rowShell = new Border
            {
                Background = HdtRowBrush,
                BorderBrush = HdtSoftBorderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 0, 2),
                MinHeight = 20
            };

            TextBlock labelText = new TextBlock
            {
                Text = name,
                Foreground = HdtTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5
            };

            Brush valueBrush = HdtValueBrush;
            FontWeight valueWeight = FontWeights.Normal;

            // Bold text with no colour change, for the Manufacturer row and every row whose name
            // begins with "Disk ".
            if (name == "Manufacturer" || name.StartsWith("Disk "))
            {
                valueWeight = FontWeights.Bold;
            }

            if (name == "Processor")
            {
                valueWeight = FontWeights.Bold;

                // Vendor colours apply only outside the three special skins, which keep
                // HdtValueBrush. Intel is tested first, so a string containing both "intel" and
                // "amd" gets the blue.
                if (!IsBlackNoirSkin && !IsRainbowABCDSkin && !IsYellowChameleonSkin)
                {
                    string processorLower = value.ToLower();

                    if (processorLower.Contains("intel"))
                    {
                        valueBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#27A3F5")
                        );
                    }
                    else if (processorLower.Contains("amd"))
                    {
                        valueBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#F74040")
                        );
                    }
                }
            }

            if (name == "GPU Name")
            {
                valueWeight = FontWeights.Bold;

                if (!IsBlackNoirSkin && !IsRainbowABCDSkin && !IsYellowChameleonSkin)
                {
                    string gpuLower = value.ToLower();

                    if (gpuLower.Contains("nvidia"))
                    {
                        valueBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#35AD26")
                        );
                    }
                    else if (gpuLower.Contains("amd") || gpuLower.Contains("radeon"))
                    {
                        valueBrush = new SolidColorBrush(
                            (Color)ColorConverter.ConvertFromString("#F74040")
                        );
                    }
                }
            }


            TextBlock valueText = new TextBlock
            {
                Text = value,
                Foreground = valueBrush,
                FontWeight = valueWeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 12.5
            };

            // EnableCopy is called only for the value text, not for the label.
            EnableCopy(valueText);

            TextBlock maxText = new TextBlock
            {
                Text = "",
                Foreground =
                    IsBlackNoirSkin
                        ? BlackNoirMaxBrush
                        : IsRainbowABCDSkin
                            ? RainbowMaxBrush
                            : IsYellowChameleonSkin
                                ? YellowChameleonMaxBrush
                                : MaxInfoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                FontSize = 12.5
            };

            Border maxBox = new Border
            {
                Background = HdtMaxBoxBrush,
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 0),
                Child = maxText
            };

            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);

            // maxBox is placed and added only for tracked rows. maxText is still created and
            // stored, so UpdateInfoValue always has a max control to write to.
            if (showMax)
            {
                Grid.SetColumn(maxBox, 2);
            }

            row.Children.Add(labelText);
            row.Children.Add(valueText);

            if (showMax)
            {
                row.Children.Add(maxBox);
            }

            rowShell.Child = row;

            targetPanel.Children.Add(rowShell);

            // Any later UpdateInfoValue call must pass this same key (key, or name when key is
            // null), or the update is ignored.
            infoValues[key ?? name] = (valueText, maxText);
        }

        private void AddOtherSensorIfUseful(IHardware hardware, ISensor sensor)
        {
            // Sensors without a reading, or whose formatted value is blank, get no row.
            if (sensor.Value == null)
                return;

            string value = FormatSensorValue(sensor);

            if (string.IsNullOrWhiteSpace(value))
                return;

            // This combined string is both the row label and the key passed to UpdateMaxValue, so
            // each hardware and sensor pair keeps its own maximum.
            string name = $"{hardware.Name} / {sensor.SensorType} / {sensor.Name}";

            if (IsGpuHardware(hardware))
            {
                if (IsGpuLoadSensor(sensor) ||
                    IsGpuCoreTempSensor(sensor) ||
                    IsGpuPowerSensor(sensor) ||
                    IsGpuCoreClockSensor(sensor) ||
                    IsGpuMemoryClockSensor(sensor))
                {
                    return;
                }
            }

            if (hardware.HardwareType == HardwareType.Cpu)
            {
                if (IsCpuTotalLoadSensor(sensor) ||
                    IsCpuPackageTempSensor(sensor) ||
                    IsCpuCoreMaxTempSensor(sensor) ||
                    IsCpuCoreTempSensor(sensor) ||
                    IsCpuPowerSensor(sensor) ||
                    IsCpuClockSensor(sensor) ||
                    IsCpuVoltageSensor(sensor))
                {
                    return;
                }
            }

            // The max is formatted with up to three decimals, so 3.14159 becomes "3.142" and 41.5
            // stays "41.5".
            AddSensor(
                otherSensorsSection,
                name,
                value,
                $"{UpdateMaxValue(name, sensor.Value.Value):0.###}",
                InfoBrush
            );
        }

        private void AdjustSideButtonsToWindowHeight()
        {
            // scale is ActualHeight / 950, limited to the range 0.68 to 1. At 760 pixels the scale
            // is 0.8, which gives buttons of 112 by 17.6 and a close arrow of 88 by 24. At 500
            // pixels the scale is held at 0.68, so the buttons are 95.2 tall.
            double baseHeight = 950.0;

            double scale =
                Math.Min(1.0, ActualHeight / baseHeight);

            scale = Math.Max(0.68, scale);

            double buttonHeight = 140 * scale;
            double arrowButtonHeight = 110 * scale;

            double buttonWidth = 22 * scale;
            double arrowButtonWidth = 30 * scale;

            ToggleCorePanelButton.Height = buttonHeight;
            ToggleCorePanelButton.Width = buttonWidth;

            ToggleOverclockPanelButton.Height = buttonHeight;
            ToggleOverclockPanelButton.Width = buttonWidth;

            ToggleFanControlPanelButton.Height = buttonHeight;
            ToggleFanControlPanelButton.Width = buttonWidth;

            ToggleStressTestPanelButton.Height = buttonHeight;
            ToggleStressTestPanelButton.Width = buttonWidth;

            CloseSidePanelButton.Height = arrowButtonHeight;
            CloseSidePanelButton.Width = arrowButtonWidth;
        }


        private void UpdateInfoValue(string name, string value, Brush color = null)
        {
            // Names that AddInfo never registered are ignored without error.
            if (!infoValues.ContainsKey(name))
                return;

            var info = infoValues[name];

            info.valueControl.Text = value;

            // Colour priority is the explicit color first, then light grey for the four live-speed
            // rows, then white. This replaces any vendor colour set in AddInfo unless the caller
            // passes one.
            bool isLiveSpeed =
                name == "Read Speed" ||
                name == "Write Speed" ||
                name == "Download" ||
                name == "Upload";

            if (color != null)
                info.valueControl.Foreground = color;
            else if (isLiveSpeed)
                info.valueControl.Foreground = new SolidColorBrush(
                    Color.FromRgb(170, 170, 170));
            else
                info.valueControl.Foreground = Brushes.White;

            if (IsMaxTracked(name))
            {
                // The new text goes through ParseValue and UpdateGpuInfoMax, and the returned
                // maximum is shown as a whole number, so 1837.6 is shown as "1838".
                double maxValue = UpdateGpuInfoMax(name, ParseValue(value));
                info.maxControl.Text = $"{maxValue:0}";
                // Special skins keep the max colour chosen when the row was created.
                if (!IsBlackNoirSkin && !IsRainbowABCDSkin && !IsYellowChameleonSkin)
                    info.maxControl.Foreground = Brushes.Gray;
            }
            else
            {
                // Rows that are not tracked have their max text cleared on every update.
                info.maxControl.Text = "";
            }
        }

        private void DisposeTrayIcon()
        {
            try
            {
                // Setting trayIcon to null after disposal makes later calls return here, so
                // repeated calls do nothing.
                if (trayIcon == null)
                    return;

                // The icon is hidden and its menu and image are detached before Dispose. Any
                // exception during these steps is swallowed, so the caller continues.
                trayIcon.Visible = false;
                trayIcon.ContextMenuStrip = null;
                trayIcon.Icon = null;
                trayIcon.Dispose();
                trayIcon = null;
            }
            catch
            {
            }
        }
    }
}
