/*
 * Every graphTimer tick refreshes the dashboard. CPU and GPU load and temperature are smoothed and
 * kept in rolling 60-sample histories, which are drawn as line graphs. Six radial gauge canvases
 * are also redrawn, and each gauge slot falls back to another sensor when its fan channel is
 * missing. Brush pickers colour readings by skin and value bands, and the window-chrome handlers
 * sit alongside. The graphs only update after InitializeGraphs has wired and started the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using Forms = System.Windows.Forms;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each read looks the "HdtRedGlow" entry up again in the window's Resources. The result is
        /// applied to gauge value arcs and graph lines.
        /// </summary>
        private Effect HdtRedGlowEffect => (Effect)Resources["HdtRedGlow"];

        /// <summary>
        /// The skin checks come first, so those skins show their value brush for any voltage, even
        /// zero. A zero or negative reading is muted. Otherwise the colour bands widen outward from
        /// the 11.90–12.20 V green band: 12.40 falls in (12.35, 12.50] and is yellow. Anything past
        /// 11.40–12.60, including NaN (every comparison is false), ends up red. A new brush is
        /// created on each call.
        /// </summary>
        private Brush GetPlus12VoltageBrush(double v)
        {
            if (IsBlackNoirSkin) return HdtValueBrush;
            if (IsRainbowABCDSkin) return RainbowValueBrush;
            if (IsYellowChameleonSkin) return YellowChameleonValueBrush;
            if (v <= 0) return HdtMutedTextBrush;
            if (v >= 11.90 && v <= 12.20) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 184, 0));
            if ((v >= 11.70 && v < 11.90) || (v > 12.20 && v <= 12.35)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(201, 247, 52));
            if ((v >= 11.50 && v < 11.70) || (v > 12.35 && v <= 12.50)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 244, 52));
            if ((v >= 11.40 && v < 11.50) || (v > 12.50 && v <= 12.60)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 172, 52));
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Same scheme as the +12 V picker, with bands centred on 4.95–5.10 V. For example, 5.20 V
        /// falls in (5.18, 5.22] and is yellow, and 4.70 V is red.
        /// </summary>
        private Brush GetPlus5VoltageBrush(double v)
        {
            if (IsBlackNoirSkin) return HdtValueBrush;
            if (IsRainbowABCDSkin) return RainbowValueBrush;
            if (IsYellowChameleonSkin) return YellowChameleonValueBrush;
            if (v <= 0) return HdtMutedTextBrush;
            if (v >= 4.95 && v <= 5.10) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 184, 0));
            if ((v >= 4.85 && v < 4.95) || (v > 5.10 && v <= 5.18)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(201, 247, 52));
            if ((v >= 4.80 && v < 4.85) || (v > 5.18 && v <= 5.22)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 244, 52));
            if ((v >= 4.75 && v < 4.80) || (v > 5.22 && v <= 5.25)) return new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 172, 52));
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Skins override first, then plain ascending thresholds where each bound is exclusive. For
        /// example, 250 W is not below 250 but is below 320, so it gets the orange (247,172,52).
        /// Negative values land in green, and 500 W or more gets the dark red.
        /// </summary>
        private Brush GetGpuPowerBrush(double watts)
        {
            if (IsBlackNoirSkin) return HdtValueBrush;
            if (IsRainbowABCDSkin) return RainbowValueBrush;
            if (IsYellowChameleonSkin) return YellowChameleonValueBrush;
            if (watts < 100) return new SolidColorBrush(Color.FromRgb(0, 184, 0));
            if (watts < 180) return new SolidColorBrush(Color.FromRgb(201, 247, 52));
            if (watts < 250) return new SolidColorBrush(Color.FromRgb(247, 244, 52));
            if (watts < 320) return new SolidColorBrush(Color.FromRgb(247, 172, 52));
            if (watts < 400) return new SolidColorBrush(Color.FromRgb(247, 107, 52));
            if (watts < 500) return new SolidColorBrush(Color.FromRgb(255, 0, 0));
            return new SolidColorBrush(Color.FromRgb(173, 0, 0));
        }


        /// <summary>
        /// The one-second interval matters because 60 samples then cover the 60 s span that
        /// DrawGraph labels on its time axis. Calling this twice would subscribe the tick handler
        /// twice.
        /// </summary>
        private void InitializeGraphs()
        {
            graphTimer.Interval = TimeSpan.FromSeconds(1);
            graphTimer.Tick += GraphTimer_Tick;
            graphTimer.Start();
        }

        private void GraphTimer_Tick(object sender, EventArgs e)
        {
            // A reading of zero or less counts as missing. The smoothed temperature then keeps its
            // previous value, and that value is still appended to the history.
            double cpuTemp = GetBestCpuTemperatureForGraph();

            // Exponential smoothing: 55% weight on the new sample, 45% on the previous value.
            // Example: previous 20, new 80 gives 20*0.45 + 80*0.55 = 53. The usage fields are
            // floats, so the blended value is rounded to float precision.
            smoothedCpuUsage = smoothedCpuUsage * 0.45f + cpuSensorLoad * 0.55f;

            if (cpuTemp > 0)
            {
                // The first valid reading seeds the average directly, so the graph does not ramp
                // up from 0. After that, 60% old and 40% new is used: previous 60 and new 70 gives
                // 64.
                if (smoothedCpuTemp <= 0)
                    smoothedCpuTemp = cpuTemp;
                else
                    smoothedCpuTemp = (smoothedCpuTemp * 0.6) + (cpuTemp * 0.4);
            }

            // One sample is added per tick, so removing a single oldest entry keeps each history
            // at 60 points at most.
            cpuUsageHistory.Add(smoothedCpuUsage);
            cpuTempHistory.Add(smoothedCpuTemp);

            if (cpuUsageHistory.Count > 60)
                cpuUsageHistory.RemoveAt(0);

            if (cpuTempHistory.Count > 60)
                cpuTempHistory.RemoveAt(0);

            // Under the DreamingOfZion skin both graphs use one fixed green brush instead of the
            // value-based brushes.
            Brush cpuUsageBrush = IsDreamingOfZionSkin ? HdtSolid("#39FF14") : GetCoreUsageBrush(smoothedCpuUsage);
            Brush cpuTempBrush = IsDreamingOfZionSkin ? HdtSolid("#39FF14") : GetTemperatureBrush(smoothedCpuTemp);

            DrawGraph(CpuUsageCanvas, cpuUsageHistory, cpuUsageBrush);
            DrawGraph(CpuTempCanvas, cpuTempHistory, cpuTempBrush);


            double gpuUsage = gpuLoadValue;
            double gpuTemp = gpuCoreTempValue;

            // Negative load is clamped to 0 before smoothing, but GPU temperature is only filtered
            // by the > 0 check below.
            if (gpuUsage < 0) gpuUsage = 0;

            // Same 0.45/0.55 blend as the CPU load, computed in double.
            smoothedGpuUsage = smoothedGpuUsage * 0.45 + gpuUsage * 0.55;

            if (gpuTemp > 0)
            {
                if (smoothedGpuTemp <= 0)
                    smoothedGpuTemp = gpuTemp;
                else
                    smoothedGpuTemp = (smoothedGpuTemp * 0.6) + (gpuTemp * 0.4);
            }

            gpuUsageHistory.Add(smoothedGpuUsage);
            gpuTempHistory.Add(smoothedGpuTemp);

            if (gpuUsageHistory.Count > 60)
                gpuUsageHistory.RemoveAt(0);

            if (gpuTempHistory.Count > 60)
                gpuTempHistory.RemoveAt(0);

            Brush gpuUsageBrush = IsDreamingOfZionSkin ? HdtSolid("#39FF14") : GetCoreUsageBrush(smoothedGpuUsage);
            Brush gpuTempBrush = IsDreamingOfZionSkin ? HdtSolid("#39FF14") : GetTemperatureBrush(smoothedGpuTemp);

            DrawGraph(GpuUsageCanvas, gpuUsageHistory, gpuUsageBrush);
            DrawGraph(GpuTempCanvas, gpuTempHistory, gpuTempBrush);

            // The fan fields are strings. ParseValue converts them, and the result is clamped to
            // 0–100 before it is stored.
            double cpuFanValue = Math.Clamp(ParseValue(cpuFanPercent), 0, 100);
            double gpuFanValue = Math.Clamp(ParseValue(gpuFanPercent), 0, 100);

            cpuFanHistory.Add(cpuFanValue);
            gpuFanHistory.Add(gpuFanValue);

            if (cpuFanHistory.Count > 60)
                cpuFanHistory.RemoveAt(0);

            if (gpuFanHistory.Count > 60)
                gpuFanHistory.RemoveAt(0);

            // FAN gauge follows the physical board fan channels. Temp values are never used as fan percent.
            double mainFanValue = Math.Clamp(ParseValue(cpuFanPercent), 0, 100);
            double pumpFanValue = Math.Clamp(ParseValue(pumpPercent), 0, 100);
            double gpuFanGaugeValue = Math.Clamp(ParseValue(gpuFanPercent), 0, 100);

            // The CPU FAN slot shows the fan only while it reads above 0%, including a stopped
            // fan's 0. Otherwise it shows CPU temperature, using the degrees directly as the arc
            // percent, so 85 °C fills 85% of the arc.
            if (mainFanValue > 0)
            {
                // The mode is null when no board fan channel maps to "CPU FAN". In that case
                // DrawRadialGauge draws no status line.
                var mode = GetBoardFanDashboardMode("CPU FAN");
                DrawRadialGauge(CpuFanGaugeCanvas, mainFanValue, $"{mainFanValue:0}%", "CPU FAN",
                    _fanGraphBrush, mode, GetFanDashboardModeBrush(mode));
            }
            else
            {
                // This is the unsmoothed temperature, fetched again rather than taken from
                // smoothedCpuTemp.
                double bestCpuTemp = GetBestCpuTemperatureForGraph();
                DrawRadialGauge(CpuFanGaugeCanvas, Math.Clamp(bestCpuTemp, 0, 100),
                    bestCpuTemp > 0 ? $"{bestCpuTemp:0}°C" : "N/A", "CPU TEMP",
                    GetTemperatureBrush(bestCpuTemp));
            }

            // Slot priority is pump, then CPU clock against 6000 MHz, then GPU core clock against
            // 4000 MHz. For example, 4500 MHz CPU fills 75%.
            if (pumpSensorDetected)
            {
                var mode = GetBoardFanDashboardMode("PUMP");
                DrawRadialGauge(CpuSecondaryGaugeCanvas, pumpFanValue, $"{pumpFanValue:0}%", "PUMP",
                    _fanGraphBrush, mode, GetFanDashboardModeBrush(mode));
            }
            else if (currentCpuClock > 0)
            {
                double cpuClockPercent = Math.Clamp(currentCpuClock / 6000.0 * 100.0, 0, 100);
                DrawRadialGauge(CpuSecondaryGaugeCanvas, cpuClockPercent, $"{currentCpuClock:0} MHz", "CPU CLOCK",
                    _fanGraphBrush);
            }
            else
            {
                double gpuClock = ParseValue(gpuCoreClock);
                double gpuClockPercent = Math.Clamp(gpuClock / 4000.0 * 100.0, 0, 100);
                DrawRadialGauge(CpuSecondaryGaugeCanvas, gpuClockPercent, gpuClock > 0 ? $"{gpuClock:0} MHz" : "N/A", "GPU CORE",
                    _fanGraphBrush);
            }

            double caseFanValue = Math.Clamp(ParseValue(caseFanPercent), 0, 100);

            // Slot priority is case fan, then CPU core voltage against 1.60 V (1.200 V fills 75%),
            // then GPU memory clock against 20000 MHz.
            if (caseFanSensorDetected)
            {
                var mode = GetBoardFanDashboardMode("CASE FAN");
                DrawRadialGauge(CpuThirdGaugeCanvas, caseFanValue, $"{caseFanValue:0}%", "CASE FAN",
                    _fanGraphBrush, mode, GetFanDashboardModeBrush(mode));
            }
            else
            {
                double cpuVoltage = currentCpuVoltageValue;
                if (cpuVoltage > 0)
                {
                    double cpuVoltagePercent = Math.Clamp(cpuVoltage / 1.60 * 100.0, 0, 100);
                    DrawRadialGauge(CpuThirdGaugeCanvas, cpuVoltagePercent, $"{cpuVoltage:0.000} V", "CPU vCORE",
                        _fanGraphBrush);
                }
                else
                {
                    double gpuMemClockValue = ParseValue(gpuMemClock);
                    double gpuMemClockPercent = Math.Clamp(gpuMemClockValue / 20000.0 * 100.0, 0, 100);
                    DrawRadialGauge(CpuThirdGaugeCanvas, gpuMemClockPercent, gpuMemClockValue > 0 ? $"{gpuMemClockValue:0} MHz" : "N/A", "GPU MEM",
                        _fanGraphBrush);
                }
            }

            // GPU dashboard: fan + core voltage + optional memory/VRAM capacity slot.
            DrawRadialGauge(GpuFanGaugeCanvas, gpuFanGaugeValue, $"{gpuFanGaugeValue:0}%", "GPU FAN",
                _fanGraphBrush);

            // The parsed value is multiplied by 1000 and labelled mV, with 1700 mV as full scale.
            // For example, 1.05 parses to 1050 mV and fills about 62%.
            double gpuVoltageValue = ParseValue(gpuVoltage) * 1000.0;
            double gpuVoltagePercent = Math.Clamp(gpuVoltageValue / 1700.0 * 100.0, 0, 100);
            DrawRadialGauge(GpuThirdGaugeCanvas, gpuVoltagePercent, gpuVoltageValue > 0 ? $"{gpuVoltageValue:0} mV" : "N/A", "GPU vCORE",
                _fanGraphBrush);

// The info row is only rewritten when both strings are present and the total is not "Unknown".
// Otherwise it keeps whatever it last showed.
string usedMem = GetUsedGpuMemory();
if (!string.IsNullOrWhiteSpace(usedMem) && !string.IsNullOrWhiteSpace(gpuTotalVram) && gpuTotalVram != "Unknown")
{
    UpdateInfoValue("Memory capacity", gpuTotalVram + " (" + usedMem + " used)", HdtValueBrush);
}

double usedMemGb = ParseMemoryGb(usedMem);
double totalMemGb = ParseMemoryGb(gpuTotalVram);
// An unparseable or zero total gives 0% with "N/A" and "VRAM" labels. This also avoids dividing by
// zero. Used "6.5 GB" of "8 GB" shows "81%" and "6.5/8 GB".
double usedMemPercent = totalMemGb > 0 ? Math.Clamp((usedMemGb / totalMemGb) * 100.0, 0, 100) : 0;

DrawRadialGauge(
    GpuSecondaryGaugeCanvas,
    usedMemPercent,
    totalMemGb > 0 ? $"{usedMemPercent:0}%" : "N/A",
    totalMemGb > 0 ? $"{usedMemGb:0.#}/{totalMemGb:0.#} GB" : "VRAM",
    _fanGraphBrush
);


        }




/// <summary>
/// The GB suffix is removed case-insensitively and commas become dots, then the string is parsed
/// with the invariant culture. For example, "12,5 GB" gives 12.5. Null, blank, or any text that
/// still fails to parse (such as an "MB" value) returns 0.
/// </summary>
private double ParseMemoryGb(string text)
{
    if (string.IsNullOrWhiteSpace(text))
        return 0;

    string clean = text.Replace("GB", "", StringComparison.OrdinalIgnoreCase)
                       .Replace(",", ".")
                       .Trim();

    if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        return value;

    return 0;
}

// ===== Board fan auto/manual status for dashboard cards =====
private string GetBoardFanDashboardMode(string kind)
{
    // The first channel whose control name BoardFanKind maps to the requested kind wins. IsChecked
    // is nullable, so both unchecked and indeterminate report MANUAL.
    var channel = _boardFanChannels.FirstOrDefault(c => BoardFanKind(c.Control.Name) == kind);
    if (channel == null) return null;          // no card for this fan kind
    return channel.Auto.IsChecked == true ? "AUTO" : "MANUAL";
}

/// <summary>
/// A blank mode gives null, which the gauge replaces with the muted brush. MANUAL reuses the fan
/// graph brush. AUTO uses the skin's brush or a fixed soft green.
/// </summary>
private Brush GetFanDashboardModeBrush(string mode)
{
    if (string.IsNullOrWhiteSpace(mode))
        return null;

    if (mode == "MANUAL")
        return _fanGraphBrush;

    if (IsBlackNoirSkin)
        return HdtMutedTextBrush;

    if (IsRainbowABCDSkin)
        return RainbowValueBrush;

    if (IsYellowChameleonSkin)
        return YellowChameleonValueBrush;

    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 190, 110));
}

        /// <summary>
        /// The gauge is rebuilt from scratch on every call. A canvas with no size yet is left
        /// cleared and empty. The radius fits the smaller dimension after margins, with the centre
        /// pushed down 5 px: a 120×110 canvas gives radius min(53, 47) = 47 and centre (60, 60).
        /// </summary>
        private void DrawRadialGauge(Canvas canvas, double percent, string mainText, string subText,
                             Brush accentBrush, string statusText = null, Brush statusBrush = null)
        {
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            percent = Math.Clamp(percent, 0, 100);

            double strokeThickness = 7;
            double radius = Math.Min((width - 14) / 2.0, (height - 16) / 2.0);
            double centerX = width / 2.0;
            double centerY = height / 2.0 + 5;

            // WPF's y axis points down, so angles grow clockwise. 0° is right, 90° is straight
            // down, 135° is bottom-left, and 405° is the same point as 45°, bottom-right.
            Point GetPoint(double angle)
            {
                double rad = angle * Math.PI / 180.0;
                return new Point(
                    centerX + radius * Math.Cos(rad),
                    centerY + radius * Math.Sin(rad)
                );
            }

            // An ArcSegment between two points is ambiguous, so IsLargeArc picks the long way when
            // the sweep exceeds 180°. The 270° background needs this. Sweeps stay at 270° or less
            // here, so start and end never coincide.
            Path CreateArc(double fromAngle, double toAngle, Brush brush, double opacity)
            {
                Point start = GetPoint(fromAngle);
                Point end = GetPoint(toAngle);

                double sweepAngle = toAngle - fromAngle;

                var seg = new ArcSegment
                {
                    Point = end,
                    Size = new Size(radius, radius),
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = sweepAngle > 180
                };

                var fig = new PathFigure
                {
                    StartPoint = start,
                    IsClosed = false
                };

                fig.Segments.Add(seg);

                var geom = new PathGeometry();
                geom.Figures.Add(fig);

                return new Path
                {
                    Data = geom,
                    Stroke = brush,
                    StrokeThickness = strokeThickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Opacity = opacity
                };
            }

            // Stock-tool like: 270 degree gauge. Left bottom = 0, 25/50/75, right bottom = 100.
            const double gaugeStartAngle = 135;
            const double gaugeEndAngle = 405; // 135 + 270

            var bgArc = CreateArc(
                gaugeStartAngle,
                gaugeEndAngle,
                HdtBrush("HdtGraphGridBrush", Brushes.DimGray),
                0.55
            );

            canvas.Children.Add(bgArc);

            // Seven ticks 45° apart split the 270° arc into six equal steps. Each tick runs from 5
            // px inside the radius to 2 px outside it.
            for (int i = 0; i <= 6; i++)
            {
                double tickAngle = (gaugeStartAngle + (45 * i)) * Math.PI / 180.0;

                double outer = radius + 2;
                double inner = radius - 5;

                Point p1 = new Point(
                    centerX + outer * Math.Cos(tickAngle),
                    centerY + outer * Math.Sin(tickAngle)
                );

                Point p2 = new Point(
                    centerX + inner * Math.Cos(tickAngle),
                    centerY + inner * Math.Sin(tickAngle)
                );

                Line tick = new Line
                {
                    X1 = p1.X,
                    Y1 = p1.Y,
                    X2 = p2.X,
                    Y2 = p2.Y,
                    Stroke = HdtMutedTextBrush,
                    StrokeThickness = 1,
                    Opacity = 0.35
                };

                canvas.Children.Add(tick);
            }

            if (percent > 0)
            {
                // The sweep is proportional to percent. At 50% it is 135°, so the arc ends at
                // 270°, top centre.
                double sweep = 270 * (percent / 100.0);

                Brush gaugeBrush = accentBrush;

                // Only solid brushes get the gradient: each channel moves 40% of the way toward
                // 255, so R 200 becomes 222, and that lighter colour sits mid-height between two
                // copies of the original. Any other brush type is used unchanged.
                if (accentBrush is SolidColorBrush solid)
                {
                    var c = solid.Color;
                    var lighter = System.Windows.Media.Color.FromRgb(
                        (byte)(c.R + (255 - c.R) * 0.40),
                        (byte)(c.G + (255 - c.G) * 0.40),
                        (byte)(c.B + (255 - c.B) * 0.40)
                    );

                    var stops = new GradientStopCollection();
                    stops.Add(new GradientStop(c, 0.0));
                    stops.Add(new GradientStop(lighter, 0.5));
                    stops.Add(new GradientStop(c, 1.0));

                    gaugeBrush = new LinearGradientBrush(
                        stops,
                        new Point(0.5, 0),
                        new Point(0.5, 1)
                    );
                }

                var valArc = CreateArc(
                    gaugeStartAngle,
                    gaugeStartAngle + sweep,
                    gaugeBrush,
                    1.0
                );

                // The value arc is added after the background and ticks, so it draws over them.
                valArc.Effect = HdtRedGlowEffect;

                canvas.Children.Add(valArc);
            }

            var txt = new TextBlock
            {
                Text = mainText,
                Foreground = HdtValueBrush,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 19,
                FontWeight = FontWeights.Bold
            };

            // Measuring with unbounded size fills DesiredSize before the text is placed, which
            // lets the text be centred horizontally. Without the Measure call the width would read
            // 0.
            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(txt, centerX - txt.DesiredSize.Width / 2.0);
// The three texts stack around the centre: the main value 19 px above it, the sub label 4 px
// below, and the optional status 23 px below.
Canvas.SetTop(txt, centerY - 19);
            canvas.Children.Add(txt);


            var sub = new TextBlock
            {
                Text = subText,
                Foreground = HdtMutedTextBrush,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };


            sub.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // The status line is added before the sub label, so if they overlap the sub label is
            // drawn on top.
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                var status = new TextBlock
                {
                    Text = statusText,
                    Foreground = statusBrush ?? HdtMutedTextBrush,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center
                };

                status.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(status, centerX - status.DesiredSize.Width / 2.0);
                Canvas.SetTop(status, centerY + 23);
                canvas.Children.Add(status);
            }

            Canvas.SetLeft(sub, centerX - sub.DesiredSize.Width / 2.0);
            Canvas.SetTop(sub, centerY + 4);
            canvas.Children.Add(sub);
        }


        private void DrawGraph(Canvas canvas, List<double> values, Brush lineColor)
        {
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            for (int i = 0; i <= 4; i++)
            {
                double y = height - ((i / 4.0) * height);

                Line grid = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(Color.FromRgb(37,37,37))),
                    StrokeThickness = 1,
                    Opacity = 0.85
                };

                canvas.Children.Add(grid);

                TextBlock label = new TextBlock
                {
                    Text = $"{i * 25}",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 10
                };

                Canvas.SetLeft(label, 4);
                Canvas.SetTop(label, y - 10);
                canvas.Children.Add(label);
            }

            for (int i = 0; i <= 6; i++)
            {
                double x = (i / 6.0) * width;

                Line grid = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(Color.FromRgb(37,37,37))),
                    StrokeThickness = 1,
                    Opacity = 0.75
                };

                canvas.Children.Add(grid);

                // The i = 0 line gives 60 and the last line gives 0. Both are skipped, so only 50
                // s to 10 s are labelled.
                int seconds = 60 - (i * 10);
                if (seconds == 60 || seconds == 0)
                    continue;

                TextBlock label = new TextBlock
                {
                    Text = $"{seconds}s",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 9
                };

                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, height - 16);
                canvas.Children.Add(label);
            }

            if (values.Count < 2)
                return;

            // The fill is added before the line so the stroke stays on top. The polygon starts and
            // ends on the bottom edge to close the area under the curve.
            Polygon fill = new Polygon
            {
                Fill = lineColor,
                Opacity = 0.18
            };

            Polyline line = new Polyline
            {
                Stroke = lineColor,
                StrokeThickness = 2.2,
                Effect = HdtRedGlowEffect
            };

            fill.Points.Add(new Point(0, height));

            for (int i = 0; i < values.Count; i++)
            {
                // Points are spread by Count − 1, so a partly filled history still spans the full
                // width. With 60 samples the last one lands at x = width, and with 2 samples they
                // sit at 0 and width.
                double x = (i / (double)(values.Count - 1)) * width;
                double clampedValue = Math.Clamp(values[i], 0, 100);
                double y = height - ((clampedValue / 100.0) * height);
line.Points.Add(new Point(x, y));
                fill.Points.Add(new Point(x, y));
            }

            fill.Points.Add(new Point(width, height));

            canvas.Children.Add(fill);
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Same drawing as DrawGraph, except the horizontal labels carry a % sign and the colour is
        /// always _fanGraphBrush.
        /// </summary>
        private void DrawFanGraph(Canvas canvas, List<double> values)
        {
            canvas.Children.Clear();

            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            for (int i = 0; i <= 4; i++)
            {
                double y = height - ((i / 4.0) * height);

                Line grid = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(Color.FromRgb(37,37,37))),
                    StrokeThickness = 1,
                    Opacity = 0.85
                };

                canvas.Children.Add(grid);

                TextBlock label = new TextBlock
                {
                    Text = $"{i * 25}%",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 10
                };

                Canvas.SetLeft(label, 4);
                Canvas.SetTop(label, y - 10);
                canvas.Children.Add(label);
            }

            for (int i = 0; i <= 6; i++)
            {
                double x = (i / 6.0) * width;

                Line grid = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = HdtBrush("HdtGraphGridBrush", new SolidColorBrush(Color.FromRgb(37,37,37))),
                    StrokeThickness = 1,
                    Opacity = 0.75
                };

                canvas.Children.Add(grid);

                int seconds = 60 - (i * 10);
                // Unlike DrawGraph, only 60 is skipped here, so a "0s" label is drawn at the right
                // edge.
                if (seconds == 60)
                    continue;

                TextBlock label = new TextBlock
                {
                    Text = $"{seconds}s",
                    Foreground = HdtMutedTextBrush,
                    FontSize = 9
                };

                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, height - 16);
                canvas.Children.Add(label);
            }

            if (values.Count < 2)
                return;

            Polygon fill = new Polygon
            {
                Fill = _fanGraphBrush,
                Opacity = 0.18
            };

            Polyline line = new Polyline
            {
                Stroke = _fanGraphBrush,
                StrokeThickness = 2.2,
                Effect = HdtRedGlowEffect
            };

            fill.Points.Add(new Point(0, height));

            for (int i = 0; i < values.Count; i++)
            {
                double x = (i / (double)(values.Count - 1)) * width;
                double clampedValue = Math.Clamp(values[i], 0, 100);
                double y = height - ((clampedValue / 100.0) * height);
line.Points.Add(new Point(x, y));
                fill.Points.Add(new Point(x, y));
            }

            fill.Points.Add(new Point(width, height));

            canvas.Children.Add(fill);
            canvas.Children.Add(line);
        }

        // ===== Friendly overclock error dialog =====
        private void ShowOverclockError(string operation, string errorMessage)
        {
            // The operation and the error text are separated by a blank line in a modal error box
            // with a single OK button.
            MessageBox.Show(operation + "\n\n" + errorMessage,
                "HDT Lite - Overclock",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down. The check stops it from being
            // called when the event reports the button in any other state.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // With close-to-tray on, the window is hidden and removed from the taskbar, and the
            // tray icon is shown if one exists. Otherwise this is an ordinary minimize.
            if (CloseToTrayMenuItem.IsChecked)
            {
                Hide();
                ShowInTaskbar = false;
                if (trayIcon != null) trayIcon.Visible = true;
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close and Exit both go through Window.Close, so any Closing handling applies to both
            // the same way.
            Close();
        }

        private void Reopen_Click(object sender, RoutedEventArgs e)
        {
            // This undoes the tray-hide in Minimize_Click: show the window, restore its state and
            // taskbar entry, then Activate to bring it to the front.
            Show();
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ResetMax_Click(object sender, RoutedEventArgs e)
        {
            // Clears all three stored maximum collections together. Nothing is redrawn here.
            maxSensorValues.Clear();
            infoMaxValues.Clear();
            gpuInfoMax.Clear();
        }
    }

}
