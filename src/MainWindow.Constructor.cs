/*
 * Part of the main window: it sets up the window's state and startup order, and supplies the
 * sensor-matching and color helpers that the monitoring code calls. The classifiers first filter
 * LibreHardwareMonitor sensors by sensor type and then by name fragments. Two fallback readers
 * walk only motherboard hardware, score candidate sensors by name within a plausible value range,
 * and publish the winner. The constructor wires timers, loads saved state and the skin, builds the
 * tray icon, and opens the hardware Computer. Only after that does it set up the sensor sections,
 * CPU, overclock and board fan control, and it starts monitoring last. The brush helpers map
 * temperature, load and power to color bands unless a themed skin overrides them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CpuTool.Overclock.FanControl;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CpuTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the motherboard temperature sensor whose name best fits a board or system reading.
        /// It scans only Motherboard hardware and whatever EnumerateHardwareRecursive yields for
        /// it. It returns null when there is no computer or when no sensor scores above zero.
        /// </summary>
        private ISensor? FindBestMotherboardTemperatureSensor()
        {
            if (computer == null)
                return null;

            // bestScore starts at 0 and the comparison below is strict. A sensor with an
            // unrecognized name scores 0 and can never be chosen, and on a tie the first sensor
            // met keeps the slot.
            ISensor? bestSensor = null;
            int bestScore = 0;

            foreach (var hardware in computer.Hardware)
            {
                if (hardware.HardwareType != HardwareType.Motherboard)
                    continue;

                foreach (var sub in EnumerateHardwareRecursive(hardware))
                {
                    foreach (var sensor in sub.Sensors)
                    {
                        if (sensor.SensorType != SensorType.Temperature)
                            continue;

                        if (!sensor.Value.HasValue)
                            continue;

                        double value = sensor.Value.Value;

                        // Readings that are missing, non-finite, zero or below, or above 110 °C
                        // are skipped before scoring, so such a channel never wins however good
                        // its name is.
                        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > 110)
                            continue;

                        // Names are trimmed and lowercased, so " Motherboard " and "MOTHERBOARD"
                        // both hit the exact 100-point match.
                        string name = sensor.Name.Trim().ToLowerInvariant();
                        int score = 0;

                        // Exact board names outrank system names, which outrank substring matches.
                        // Generic channel names such as "temp #1" or "tmpin0" are last resorts.
                        // Example: "Temp #1" at 38 °C scores 40 and is taken, then "System" at 35
                        // °C scores 95 and replaces it.
                        if (name == "motherboard" ||
                            name == "mainboard" ||
                            name == "motherboard temperature" ||
                            name == "mainboard temperature")
                            score = 100;
                        else if (name == "system" || name == "system temperature")
                            score = 95;
                        else if (name.Contains("motherboard") || name.Contains("mainboard"))
                            score = 90;
                        else if (name.Contains("system temp"))
                            score = 85;
                        else if (name == "board" || name == "board temperature")
                            score = 80;
                        else if (name == "temp #1" || name == "temperature #1")
                            score = 40;
                        else if (name == "tmpin0")
                            score = 30;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestSensor = sensor;
                        }
                    }
                }
            }

            return bestSensor;
        }
/// <summary>
/// Shows the chosen motherboard sensor as a "Motherboard Temp" row and reports whether one was
/// found. On false nothing is added, so the caller decides what to show instead.
/// </summary>
private bool TryReadMotherboardTemperatureFallback()
{
    ISensor? sensor = FindBestMotherboardTemperatureSensor();

    if (sensor == null)
        return false;

    // The value is read again here rather than reused from the scan, and that scan only returned a
    // sensor that had a value.
    double temp = sensor.Value.GetValueOrDefault();

    // motherboardSection is dereferenced with !, so the section must already exist when this runs.
    // The reading is rounded to whole degrees, so 41.6 shows as "42 °C". The max column shows what
    // UpdateMaxValue returns for the same key.
    AddSensor(
        motherboardSection!,
        "Motherboard Temp",
        $"{temp:0} °C",
        $"{UpdateMaxValue("Motherboard Temp", temp):0} °C",
        GetTemperatureBrush(temp)
    );

    return true;
}
private static bool IsStorageTemperatureSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Temperature)
        return false;

    return NameHasAny(sensor,
        "composite temperature",
        "temperature",
        "airflow",
        "assembly",
        "controller",
        "drive temperature");
}
/// <summary>
/// Exclusions run before the positive checks. For example, "d3d video decode" holds "3d" but is
/// rejected by "decode" first. Only then can the broad "3d" fragment accept Direct3D counters such
/// as "d3d 3d".
/// </summary>
private static bool IsGpuLoadSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Load)
        return false;

    string name = SensorName(sensor);

    if (name.Contains("memory") ||
        name.Contains("video engine") ||
        name.Contains("bus") ||
        name.Contains("copy") ||
        name.Contains("encode") ||
        name.Contains("decode"))
    {
        return false;
    }

    return name == "gpu core" ||
           name == "gpu usage" ||
           name == "gpu load" ||
           name == "d3d 3d" ||
           name.Contains("gpu core") ||
           name.Contains("gpu usage") ||
           name.Contains("gpu load") ||
           name.Contains("3d");
}

/// <summary>
/// Memory, junction and VRAM names are rejected first, so the broad "core" and "edge" fragments
/// cannot pick up a memory junction sensor. "gpu hot spot" matches neither list and returns false.
/// </summary>
private static bool IsGpuCoreTempSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Temperature)
        return false;

    string name = SensorName(sensor);

    if (name.Contains("memory") ||
        name.Contains("junction") ||
        name.Contains("vram"))
    {
        return false;
    }

    return name == "gpu core" ||
           name.Contains("gpu core") ||
           name.Contains("gpu temperature") ||
           name.Contains("edge") ||
           name.Contains("core");
}

/// <summary>
/// Its fragments include "junction" and "vram", which are exactly the names IsGpuCoreTempSensor
/// rejects.
/// </summary>
private static bool IsGpuMemoryTempSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Temperature)
        return false;

    return NameHasAny(
        sensor,
        "memory junction",
        "junction",
        "memory temperature",
        "memory temp",
        "vram",
        "gpu memory",
        "hot spot memory"
    );
}

/// <summary>
/// A clock counts as the core clock when its name holds "gpu core" or "graphics", or is exactly
/// "core". It never counts when the name holds "memory", which leaves the "gpu memory" clock to
/// IsGpuMemoryClockSensor.
/// </summary>
private static bool IsGpuCoreClockSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Clock)
        return false;

    string name = SensorName(sensor);

    return (name.Contains("gpu core") ||
            name == "core" ||
            name.Contains("graphics")) &&
           !name.Contains("memory");
}

/// <summary>
/// Type and name are tested in one expression, so NameHasAny is only reached for Clock sensors.
/// </summary>
private static bool IsGpuMemoryClockSensor(ISensor sensor)
{
    return sensor.SensorType == SensorType.Clock &&
           NameHasAny(sensor,
               "gpu memory",
               "memory clock",
               "vram clock",
               "mem clock");
}

private static bool IsGpuPowerSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Power)
        return false;

    return NameHasAny(sensor,
        "gpu",
        "board power",
        "total graphics",
        "graphics power",
        "chip power",
        "asic power",
        "package power");
}

private static bool IsGpuVoltageSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Voltage)
        return false;

    return NameHasAny(sensor,
        "gpu core",
        "vddc",
        "core voltage",
        "vcore",
        "gpu voltage",
        "graphics voltage");
}

/// <summary>
/// Uses the same name rule as IsGpuFanControlSensor and differs only in sensor type. That way the
/// Fan (RPM) reading and the Control reading of one cooler are chosen by the same names, and "fan
/// 1" or "fan #1" select the first fan when several exist.
/// </summary>
private static bool IsGpuFanRpmSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Fan)
        return false;

    string name = SensorName(sensor);
    return name.Contains("gpu fan") ||
           name.Contains("fan 1") ||
           name.Contains("fan #1") ||
           name.Contains("cooler") ||
           name == "fan";
}

private static bool IsGpuFanControlSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Control)
        return false;

    string name = SensorName(sensor);
    return name.Contains("gpu fan") ||
           name.Contains("fan 1") ||
           name.Contains("fan #1") ||
           name.Contains("cooler") ||
           name == "fan";
}
/// <summary>
/// Launches a new process from the running executable before shutting this one down, so both
/// instances run for a moment. No command-line arguments are passed on.
/// </summary>
private void RestartApp_Click(object sender, RoutedEventArgs e)
{
    Process.Start(Process.GetCurrentProcess().MainModule!.FileName!);
    Application.Current.Shutdown();
}
private static bool IsPlus12VoltageSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Voltage)
        return false;

    string name = SensorName(sensor);

    // Besides the +12V spellings, the bare "vin6" channel name is accepted as a 12 V reading.
    return name == "+12v" ||
           name.Contains("+12v") ||
           name.Contains("12v") ||
           name.Contains("vin6") ||
           name.Contains("12 v");
}

private static bool IsPlus5VoltageSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Voltage)
        return false;

    string name = SensorName(sensor);

    return name == "+5v" ||
           name.Contains("+5v") ||
           name.Contains("5v") ||
           name.Contains("5 v");
}

private static bool IsRamVoltageSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Voltage)
        return false;

    return NameHasAny(sensor,
        "dimm",
        "dram",
        "memory",
        "ddr",
        "vddq",
        "vdd",
        "mem v",
        "dram voltage");
}

private static bool IsSaVoltageSensor(ISensor sensor)
{
    if (sensor.SensorType != SensorType.Voltage)
        return false;

    return NameHasAny(sensor,
        "system agent",
        "sa voltage",
        "cpu sa",
        "vccsa",
        "uncore voltage",
        "soc voltage",
        "vddcr soc");
}
/// <summary>
/// Fills only those of the four display strings that are still null, empty or whitespace, and never
/// touches a string the caller already set. Each target keeps its own best sensor and score, so a
/// single pass over the motherboard voltage sensors serves all four.
/// </summary>
private void TryReadMotherboardVoltageFallback(
    ref string plus12V,
    ref string plus5V,
    ref string ramVoltage,
    ref string saVoltage)
{
    if (computer == null)
        return;

    ISensor? best12V = null;
    ISensor? best5V = null;
    ISensor? bestRam = null;
    ISensor? bestSa = null;

    int score12 = 0;
    int score5 = 0;
    int scoreRam = 0;
    int scoreSa = 0;

    foreach (var hardware in computer.Hardware)
    {
        if (hardware.HardwareType != HardwareType.Motherboard)
            continue;

        foreach (var sub in EnumerateHardwareRecursive(hardware))
        {
            foreach (var sensor in sub.Sensors)
            {
                if (sensor.SensorType != SensorType.Voltage)
                    continue;

                if (!sensor.Value.HasValue)
                    continue;

                double value = sensor.Value.Value;

                // Non-positive or non-finite readings are dropped here, before any of the four
                // targets sees them.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                    continue;

                string name = sensor.Name.Trim().ToLowerInvariant();

                // Each target first requires a reading inside its own range, here 9 to 15 V, so a
                // sensor named "+12V" that reads 3.3 V is not taken. Exact names score 100, names
                // with a plus sign 95, loose "12v" names 90, and the bare "vin6" channel 40.
                if (string.IsNullOrWhiteSpace(plus12V) && value >= 9 && value <= 15)
                {
                    int score = 0;

                    if (name == "+12v" || name == "12v" || name == "+12 v" || name == "12 v")
                        score = 100;
                    else if (name.Contains("+12v") || name.Contains("+12 v"))
                        score = 95;
                    else if (name.Contains("12v") || name.Contains("12 v"))
                        score = 90;
                    else if (name == "vin6")
                        score = 40;

                    if (score > score12)
                    {
                        score12 = score;
                        best12V = sensor;
                    }
                }

                // The 5 V window runs from 4.0 to 6.5 V. There is no generic channel fallback
                // here, so a sensor without a 5 V name scores 0 and is never chosen.
                if (string.IsNullOrWhiteSpace(plus5V) && value >= 4.0 && value <= 6.5)
                {
                    int score = 0;

                    if (name == "+5v" || name == "5v" || name == "+5 v" || name == "5 v")
                        score = 100;
                    else if (name.Contains("+5v") || name.Contains("+5 v"))
                        score = 95;
                    else if (name.Contains("5v") || name.Contains("5 v"))
                        score = 90;

                    if (score > score5)
                    {
                        score5 = score;
                        best5V = sensor;
                    }
                }

                // The system agent window runs from 0.5 to 2.0 V. The system agent names and
                // "vddcr soc" both score 100, the "cpu sa", "sa voltage" and "soc voltage" names
                // 95, and "uncore voltage" 80.
                if (string.IsNullOrWhiteSpace(saVoltage) && value >= 0.5 && value <= 2.0)
                {
                    int score = 0;

                    if (name.Contains("vccsa") || name.Contains("system agent"))
                        score = 100;
                    else if (name.Contains("cpu sa") || name.Contains("sa voltage"))
                        score = 95;
                    else if (name.Contains("vddcr soc"))
                        score = 100;
                    else if (name.Contains("soc voltage"))
                        score = 95;
                    else if (name.Contains("uncore voltage"))
                        score = 80;

                    if (score > scoreSa)
                    {
                        scoreSa = score;
                        bestSa = sensor;
                    }
                }

                // The RAM window of 0.7 to 2.2 V overlaps the system agent window, so names
                // holding soc, vddcr, system agent or vccsa are blocked here. Example: "vddcr soc"
                // at 1.10 V scores 100 for SA and 0 for RAM, while "dram" at 1.35 V scores 0 for
                // SA and 95 for RAM.
                if (string.IsNullOrWhiteSpace(ramVoltage) && value >= 0.7 && value <= 2.2)
                {
                    int score = 0;

                    bool blocked =
                        name.Contains("soc") ||
                        name.Contains("vddcr") ||
                        name.Contains("system agent") ||
                        name.Contains("vccsa");

                    if (!blocked)
                    {
                        if (name.Contains("dram voltage"))
                            score = 100;
                        else if (name == "dram" || name.Contains("dimm voltage"))
                            score = 95;
                        else if (name.Contains("ddr voltage"))
                            score = 90;
                        else if (name.Contains("memory voltage"))
                            score = 90;
                        else if (name == "vddq" || name.Contains("dram vddq"))
                            score = 80;
                        else if (name.Contains("dimm") || name.Contains("dram") || name.Contains("ddr"))
                            score = 70;
                    }

                    if (score > scoreRam)
                    {
                        scoreRam = score;
                        bestRam = sensor;
                    }
                }
            }
        }
    }

    // Each winner is read again and printed with three decimals, so 12.096 becomes "12.096 V". A
    // target with no scored candidate stays blank for the caller.
    if (string.IsNullOrWhiteSpace(plus12V) && best12V != null && best12V.Value.HasValue)
        plus12V = $"{best12V.Value.Value:0.000} V";

    if (string.IsNullOrWhiteSpace(plus5V) && best5V != null && best5V.Value.HasValue)
        plus5V = $"{best5V.Value.Value:0.000} V";

    if (string.IsNullOrWhiteSpace(ramVoltage) && bestRam != null && bestRam.Value.HasValue)
        ramVoltage = $"{bestRam.Value.Value:0.000} V";

    if (string.IsNullOrWhiteSpace(saVoltage) && bestSa != null && bestSa.Value.HasValue)
        saVoltage = $"{bestSa.Value.Value:0.000} V";
}




        private Dictionary<string, double> maxSensorValues = new Dictionary<string, double>();

        private Dictionary<string, double> infoMaxValues = new Dictionary<string, double>();
        private Dictionary<string, double> gpuInfoMax = new Dictionary<string, double>();
        private string gpuTotalVram = "";
        private string caseFanPercent = "N/A";


        private readonly DispatcherTimer stressTimer = new DispatcherTimer();
        private readonly Stopwatch stressStopwatch = new Stopwatch();
        private readonly CpuStressEngine cpuStressEngine = new CpuStressEngine();

        /// <summary>
        /// The default fan curve is held as two seven-entry arrays of temperatures (30 to 90) and
        /// speeds (20 to 100).
        /// </summary>
        private readonly int[] _fanCurveTemperatures = { 30, 40, 50, 60, 70, 80, 90 };
        private readonly int[] _fanCurveSpeeds = { 20, 30, 40, 55, 70, 85, 100 };
        /// <summary>
        /// Load() runs in a field initializer, so the saved fan control state is read before the
        /// constructor body starts.
        /// </summary>
        private readonly Overclock.FanControl.FanControlState _fanControlState = Overclock.FanControl.FanControlState.Load();
        /// <summary>
        /// -1 lies outside every speed in the curve (20 to 100), so it differs from any speed the
        /// curve yields.
        /// </summary>
        private int _lastAppliedFanCurveSpeed = -1;
        private readonly List<Ellipse> _fanCurvePointElements = new();
        private readonly List<TextBlock> _fanCurveValueLabels = new();
        private readonly List<Line> _fanCurveVerticalGridLines = new();
        private readonly List<TextBlock> _fanCurveTemperatureLabels = new();
        private Brush _fanGraphBrush = new SolidColorBrush(Color.FromRgb(166, 255, 0));
        /// <summary>
        /// -1 is not a valid index into the point lists and stands for no point being dragged.
        /// </summary>
        private int _draggedFanCurvePointIndex = -1;

        private string _activeSkinName = "CyberRed";
        private string currentTransparencyLevel = "Medium";
        /// <summary>
        /// Resolves to an "HDT" folder under the user's roaming application data.
        /// </summary>
        private readonly string overlaySettingsPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HDT");
        /// <summary>
        /// The tray collections compare keys ignoring case, so two spellings of one sensor name
        /// share one selection, icon and stored value.
        /// </summary>
        private readonly HashSet<string> selectedTrayTemperatureSensors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Forms.NotifyIcon> trayTemperatureIcons = new Dictionary<string, Forms.NotifyIcon>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, System.Drawing.Icon> trayTemperatureDrawingIcons = new Dictionary<string, System.Drawing.Icon>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> trayTemperatureLastRoundedValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starting at DateTime.MinValue means the time elapsed since it is enormous before the
        /// first refresh.
        /// </summary>
        private DateTime lastTrayTemperatureRefresh = DateTime.MinValue;
        private string overlayGpuName = "GPU";
        private string overlayCpuName = "CPU";

private DateTime statsStartTime = DateTime.MinValue;
private string currentProcessName = "";
private DateTime lastValid3DFrameTime = DateTime.MinValue;
private DateTime detected3DProcessSince = DateTime.MinValue;


        private Dictionary<string, GpuDbEntry> gpuDatabase =
            new Dictionary<string, GpuDbEntry>();

        /// <summary>
        /// Unit suffixes keyed by the GPU display labels.
        /// </summary>
        private readonly Dictionary<string, string> units = new Dictionary<string, string>()
{
    { "GPU Load","%" },
    { "GPU Core Temp","°C" },
    { "GPU Memory Temp","°C" },
    { "GPU Power","W" },
    { "Core Clock","MHz" },
    { "Memory Clock","MHz" }
};

        private DispatcherTimer loggingTimer = new DispatcherTimer();

        private readonly Brush throttleBrightBrush =
            new SolidColorBrush(Color.FromRgb(255, 80, 80));

        private readonly Brush throttleDarkBrush =
            new SolidColorBrush(Color.FromRgb(180, 0, 0));

        private string packageTempText = "N/A";



        private List<double> cpuUsageHistory = new List<double>();
        private List<double> cpuTempHistory = new List<double>();


        private DispatcherTimer graphTimer = new DispatcherTimer();
        private Random random = new Random();

        // System Stats

        private string gpuLoad = "0 %";
        private string gpuCoreTemp = "N/A";
        private string gpuMemTemp = "N/A";
        /// <summary>
        /// The numeric GPU fields start at -1 before any reading is stored.
        /// </summary>
        private double gpuLoadValue = -1;
        private double gpuCoreTempValue = -1;
        private double gpuMemTempValue = -1;
        private string gpuHotSpotTemp = "N/A";
        private double gpuHotSpotTempValue = -1;
        private string gpuCoreClock = "";
        private string gpuMemClock = "";
        private string gpuPower = "N/A";
        private double gpuPowerValue = -1;
        private string gpuVoltage = "N/A";
        private string ssdTemp = "N/A";
        private double ssdTempValue = -1;
        private readonly List<StorageUiBinding> storageUiBindings = new();

        private readonly List<double> gpuUsageHistory = new List<double>();
        private readonly List<double> gpuTempHistory = new List<double>();


        private string networkAdapterNames = "";
        private string networkMacs = "";
        private string networkDownload = "0 B/s";
        private string networkUpload = "0 B/s";

        private readonly List<double> cpuFanHistory = new List<double>();
        private readonly List<double> gpuFanHistory = new List<double>();

        private readonly Brush fanGraphBlueBrush =
            new SolidColorBrush(Color.FromRgb(30, 144, 255));

        private Stopwatch globalWatch = new Stopwatch();
        private readonly FullHardwareUpdateVisitor fullHardwareUpdateVisitor = new FullHardwareUpdateVisitor();
        private Dictionary<string, (TextBlock value, TextBlock max)> sensorValues = new();
        private Dictionary<string, TextBlock> sensorMaxValues = new();
        private Dictionary<string, (TextBlock valueControl, TextBlock maxControl)> infoValues = new();
        private DateTime previousDiskTime = DateTime.Now;
        private string currentReadSpeed = "0.0 MB/s";
        private string currentWriteSpeed = "0.0 MB/s";
        private readonly Dictionary<Button, DispatcherTimer> pulseTimers = new();
        private readonly Brush DarkGrayBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90));
        private readonly Brush LightGrayBrush = new SolidColorBrush(Color.FromRgb(190, 190, 190));
        private readonly Brush DarkRedBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47));
        private readonly Brush LightRedBrush = new SolidColorBrush(Color.FromRgb(255, 90, 90));

        private string cpuFanPercent = "0 %";
        private string cpuFanRpm = "0 RPM";



        private string gpuFanPercent = "0 %";
        private string gpuFanRpm = "0 RPM";

        private string pumpPercent = "0 %";
        private string pumpRpm = "0 RPM";

        private string caseFanRpm = "0 RPM";

        private readonly List<BoardFanChannel> _boardFanChannels = new();
        /// <summary>
        /// The board fan timer ticks once a second. The Closing handler below stops it before the
        /// fans are handed back.
        /// </summary>
        private readonly DispatcherTimer _boardFanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private Dictionary<string, BoardFanSavedState> _savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Order matters in this constructor. Named controls exist only after InitializeComponent,
        /// and saved state and the skin load before the window is shown. The hardware Computer is
        /// opened before anything that builds sections from it, and StartMonitoring comes last.
        /// </summary>
        public MainWindow()
        {
            // Sets the working directory to the executable's folder, so relative paths opened
            // later resolve there whatever folder the app was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            InitializeComponent();
            
            Closing += (_, _) =>
            {
                // Stopping the timer first keeps a later tick from setting a fan speed once the
                // restore has run.
                _boardFanTimer.Stop();
                // The board takes its fans back; the saved state restores them at the next start.
                RestoreBoardFansAuto();
            };
            AdjustWindowToScreen();
            // The side buttons are laid out again on first load and on every resize, so they
            // follow the window height.
            Loaded += (_, _) => AdjustSideButtonsToWindowHeight();
            SizeChanged += (_, _) => AdjustSideButtonsToWindowHeight();

            CpuStressCoreSlider.Maximum = Environment.ProcessorCount;
            // The default stress core count is four, capped by the logical processor count: 2 on a
            // two-thread machine, 4 on a sixteen-thread one.
            CpuStressCoreSlider.Value = Math.Min(4, Environment.ProcessorCount);

            stressTimer.Interval = TimeSpan.FromSeconds(1);
            stressTimer.Tick += (s, e) =>
            {
                // Backslashes escape the colons in the TimeSpan custom format, giving text such as
                // "01:05:09". The tick only displays the stopwatch and does not start or stop it.
                StressTimerText.Text = stressStopwatch.Elapsed.ToString(@"hh\:mm\:ss");
            };
            InitializeGraphs();

            loggingTimer.Interval = TimeSpan.FromSeconds(1);
            loggingTimer.Tick += LoggingTimer_Tick;
            LoadStartupState();
            LoadTrayTemperatureSelection();
            LoadThemeState();
            // The skin index is applied only after the saved startup, tray and theme state have
            // been loaded.
            ApplySkin(currentThemeSkinIndex);

            Loaded += (s, e) =>
            {
                // This runs on Loaded, after the constructor has finished, so trayIcon is already
                // set. With start-minimized checked, the window goes to the tray instead of the
                // taskbar.
                if (StartMinimizedMenuItem.IsChecked)
                {
                    Hide();
                    ShowInTaskbar = false;

                    if (trayIcon != null)
                        trayIcon.Visible = true;
                }
            };

            CoreSlider.Maximum = Environment.ProcessorCount;
            CoreSlider.Minimum = 1;


            // Enables every hardware group the monitor reads. No sensors are available until Open
            // is called further down.
            computer = new Computer
            {
                IsCpuEnabled = true,
                IsMotherboardEnabled = true,
                IsMemoryEnabled = true,
                IsGpuEnabled = true,
                IsStorageEnabled = true,
                IsControllerEnabled = true,
                IsNetworkEnabled = true,
                IsPowerMonitorEnabled = true
            };


            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Text = "HDT Lite";

            // The tray icon reuses the icon of the running executable and stays hidden until the
            // window is hidden.
            var iconPath = Process.GetCurrentProcess().MainModule!.FileName!;
            trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(iconPath);
            trayIcon.Visible = false;

            var menu = new System.Windows.Forms.ContextMenuStrip();

            var openItem = new System.Windows.Forms.ToolStripMenuItem("Open HDT Lite");
            // Open from the menu and double-click on the icon restore the window the same way:
            // show, un-minimize, return to the taskbar, focus, and hide the tray icon again.
            openItem.Click += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                Activate();
                trayIcon.Visible = false;
            };

            var exitItem = new System.Windows.Forms.ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) =>
            {
                // The tray icon is disposed before shutdown, since a NotifyIcon left undisposed
                // can linger in the notification area after exit.
                DisposeTrayIcon();
                System.Windows.Application.Current.Shutdown();
            };

            menu.Items.Add(openItem);
            menu.Items.Add(exitItem);

            trayIcon.ContextMenuStrip = menu;

            trayIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                Activate();
                trayIcon.Visible = false;
            };
            // Opening the Computer comes before every setup step below, and StartMonitoring runs
            // only once sections, network, CPU, overclock and board fan setup are in place.
            computer.Open();
            LoadGpuDatabase();
            CoreUsagePanel.Width = 0;
            InitSensorSections();
            InitNetworkMonitoring();
            LoadSystemInformation();
            // Raises this process to AboveNormal priority for the rest of its run.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
            CoreSlider.Maximum = Environment.ProcessorCount;
            LoadCpuInfo();
            InitCpuCores();
            InitializeOverclockEngine();
            InitializeBoardFanControl();
            StartMonitoring();
        }

/// <summary>
/// The three skins checked first win over the temperature and return their own value brush for
/// every input.
/// </summary>
private Brush GetTemperatureBrush(double temp)
{
    if (IsBlackNoirSkin)
        return HdtValueBrush;

    if (IsRainbowABCDSkin)
        return RainbowValueBrush;

    if (IsYellowChameleonSkin)
        return YellowChameleonValueBrush;

    // Below 40 is green, 40 up to 60 lime, 60 up to 70 yellow, 70 up to 80 orange, and 80 or above
    // red, so 72 °C gives (247, 172, 52). NaN fails every comparison and ends in red. A new brush
    // is created on every call.
    if (temp < 20)
        return new SolidColorBrush(Color.FromRgb(0, 184, 0));
    if (temp < 40)
        return new SolidColorBrush(Color.FromRgb(0, 184, 0));
    if (temp < 50)
        return new SolidColorBrush(Color.FromRgb(201, 247, 52));
    if (temp < 60)
        return new SolidColorBrush(Color.FromRgb(201, 247, 52));
    if (temp < 70)
        return new SolidColorBrush(Color.FromRgb(247, 244, 52));
    if (temp < 80)
        return new SolidColorBrush(Color.FromRgb(247, 172, 52));

    return new SolidColorBrush(Color.FromRgb(255, 0, 0));
}

/// <summary>
/// Load uses the temperature steps read as percentages, so 65 % is yellow and anything from 80 %
/// is red, and the themed skins override it in the same way.
/// </summary>
private Brush GetCoreUsageBrush(double usage) => GetTemperatureBrush(usage);

        /// <summary>
        /// Applies the same skin overrides as GetTemperatureBrush, then steps every 50 W: 180 W
        /// gives orange (247, 172, 52), 250 W red-orange, and 300 W or more red.
        /// </summary>
        private Brush GetPowerBrush(double watts)
        {
    if (IsBlackNoirSkin)
        return HdtValueBrush;

    if (IsRainbowABCDSkin)
        return RainbowValueBrush;

    if (IsYellowChameleonSkin)
        return YellowChameleonValueBrush;

    if (watts < 50)
        return new SolidColorBrush(Color.FromRgb(0, 184, 0));

    if (watts < 100)
        return new SolidColorBrush(Color.FromRgb(201, 247, 52));

    if (watts < 150)
        return new SolidColorBrush(Color.FromRgb(247, 244, 52));

    if (watts < 200)
        return new SolidColorBrush(Color.FromRgb(247, 172, 52));

    if (watts < 300)
        return new SolidColorBrush(Color.FromRgb(247, 107, 52));

    return new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }
    }
}
