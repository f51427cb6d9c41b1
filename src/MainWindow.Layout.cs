/*
 * Builds the main window's visual tree in code and supplies helpers that pick readings from the
 * LibreHardwareMonitor hardware tree. InitializeComponent creates every named element field, wires
 * its handler and nests everything in one two-row grid, so the rest of MainWindow can rely on
 * those fields once it has run. CollectSensorsWithValue flattens a hardware subtree into a list,
 * and FindBestSensorValue and FindBestValidSensorValue then rank that list by a caller-supplied
 * name score. The nested classes hold detection results, storage and fan-channel state, saved fan
 * settings and GPU database entries.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LibreHardwareMonitor.Hardware;
namespace CpuTool;
public partial class MainWindow : Window
{
    /// <summary>
    /// A null text throws at ToLower. Pieces are removed wherever they occur, not only as whole
    /// words: "Radeon RX 7900" becomes " rx 7900" and then "rx7900".
    /// </summary>
    internal static string NormalizeHardwareName(string text)
    {
        // Lowercases first so the vendor strips match any casing; "(r)" covers "(R)". Example:
        // "NVIDIA GeForce RTX 4070" becomes "rtx4070". Spaces go last, so the result holds no
        // whitespace and Trim only clears other edge characters.
        return text
            .ToLower()
            .Replace("nvidia", "")
            .Replace("geforce", "")
            .Replace("amd", "")
            .Replace("radeon", "")
            .Replace("intel", "")
            .Replace("(r)", "")
            .Replace("™", "")
            .Replace(" ", "")
            .Trim();
    }

    /// <summary>
    /// Depth-first over the hardware tree. Sensors without a current value are skipped, and the
    /// destination is appended to, never cleared, so calling twice with one list duplicates
    /// entries.
    /// </summary>
    internal static void CollectSensorsWithValue(IHardware hardware, List<ISensor> destination)
    {
        destination.AddRange(hardware.Sensors.Where(sensor => sensor.Value.HasValue));

        // Recursion has no depth limit. Each node's sensors are appended before those of its
        // sub-hardware, so the list comes out in depth-first pre-order.
        foreach (IHardware subHardware in hardware.SubHardware)
            CollectSensorsWithValue(subHardware, destination);
    }

    /// <summary>
    /// A sensor counts only if scoreSelector gives its name a score above zero. The highest score
    /// wins, and the larger reading breaks ties. Returns null when nothing qualifies, never zero.
    /// </summary>
    internal static double? FindBestSensorValue(IEnumerable<ISensor> source, SensorType sensorType, Func<string, int> scoreSelector)
    {
        // scoreSelector runs once for each sensor of the requested type that has a value, and a
        // score of zero or below drops that sensor. Example: "A" scores 3 and reads 70, "B" scores
        // 3 and reads 65, "C" scores 1 and reads 80. The score-3 group wins, and its larger
        // reading gives 70. C's 80 never competes. The float reading is widened to double.
        return source
            .Where(sensor => sensor.SensorType == sensorType && sensor.Value.HasValue)
            .Select(sensor => new { Value = sensor.Value!.Value, Score = scoreSelector(SensorName(sensor)) })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Value)
            .Select(candidate => (double?)candidate.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same ranking as FindBestSensorValue, but drops readings the validator rejects before
    /// ranking, so a high-scored sensor with an implausible value yields to the next candidate. A
    /// null validator accepts every value.
    /// </summary>
    internal static double? FindBestValidSensorValue(IEnumerable<ISensor> source, SensorType sensorType, Func<string, int> scoreSelector, Func<double, bool>? valueValidator = null)
    {
        // The validator sees only sensors that already scored above zero. With v => v < 150, a
        // score-5 reading of 255 is dropped and a score-2 reading of 60 is returned, where
        // FindBestSensorValue would have returned 255.
        return source
            .Where(sensor => sensor.SensorType == sensorType && sensor.Value.HasValue)
            .Select(sensor => new { Value = sensor.Value!.Value, Score = scoreSelector(SensorName(sensor)) })
            .Where(candidate => candidate.Score > 0)
            .Where(candidate => valueValidator == null || valueValidator(candidate.Value))
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Value)
            .Select(candidate => (double?)candidate.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Key identifies the source; TrayLabel stays settable so the tray text can change after
    /// construction. ReadValue returns null by default, meaning no reading.
    /// </summary>
    private sealed class TrayTemperatureSource
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string TrayLabel { get; set; } = "";
        public Func<double?> ReadValue { get; init; } = () => null;
    }
}
public partial class MainWindow
{
    /// <summary>
    /// Property names are lower case and snake case so they match the JSON keys they are read from.
    /// </summary>
    private class GpuDbEntry
    {
        public string? name { get; set; }
        public string? vendor { get; set; }
        public string? architecture { get; set; }
        public GpuMemory? memory { get; set; }
        public System.Collections.Generic.Dictionary<string, int>? compute_units { get; set; }
    }
    private class GpuMemory
    {
        public string? type { get; set; }
        /// <summary>
        /// bus_width is a plain int, unlike the other members, so an entry without a width cannot
        /// be told apart from one with a width of 0.
        /// </summary>
        public int bus_width { get; set; }
    }
}
partial class MainWindow
{
    /// <summary>
    /// Every reading is nullable and init-only, so a result is fixed once built and any reading not
    /// set stays null.
    /// </summary>
    private sealed class AmdCpuDetectionResult
    {
        public double? PackageTemperature { get; init; }
        public double? CoreMaxTemperature { get; init; }
        public double? PackagePower { get; init; }
        public double? TotalLoad { get; init; }
        public double? CoreVoltage { get; init; }
        public double? HighestCoreClock { get; init; }
        public double? BusClock { get; init; }
        public double? CacheClock { get; init; }
        public double? CpuCurrent { get; init; }
    }

    /// <summary>
    /// Follows the same pattern as AmdCpuDetectionResult: each reading is fixed at construction and
    /// stays null when not set.
    /// </summary>
    private sealed class AmdGpuDetectionResult
    {
        public double? CoreTemperature { get; init; }
        public double? MemoryTemperature { get; init; }
        public double? HotSpotTemperature { get; init; }
        public double? TotalLoad { get; init; }
        public double? BoardPower { get; init; }
        public double? CoreClock { get; init; }
        public double? MemoryClock { get; init; }
        public double? CoreVoltage { get; init; }
        public double? FanRpm { get; init; }
        public double? FanPercent { get; init; }
    }

    /// <summary>
    /// Visits only hardware nodes. Sensors and parameters get no work, so one Accept call refreshes
    /// every device and its sub-hardware without touching sensor state.
    /// </summary>
    private sealed class FullHardwareUpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            // Traverse forwards the visitor to each top-level hardware item. Without it,
            // VisitComputer would update nothing.
            computer.Traverse(this);
        }

        /// <summary>
        /// Each device is updated before its sub-hardware, depth first, with no limit on nesting.
        /// </summary>
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
                VisitHardware(subHardware);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }

    /// <summary>
    /// DiskNumber, Hardware and the three keys are fixed at construction. The read and write
    /// counters are settable and may stay null, so code using a binding has to check them.
    /// </summary>
    private sealed class StorageUiBinding
    {
        public int DiskNumber { get; init; }
        public IHardware? Hardware { get; init; }
        public PerformanceCounter? ReadCounter { get; set; }
        public PerformanceCounter? WriteCounter { get; set; }
        public string TemperatureKey { get; init; } = "";
        public string ReadSpeedKey { get; init; } = "";
        public string WriteSpeedKey { get; init; } = "";
    }
}
partial class MainWindow
{
    /// <summary>
    /// The defaults match BoardFanChannel's: the same seven curve speeds and the same "CPU"
    /// temperature source key.
    /// </summary>
    private sealed class BoardFanSavedState
    {
        public string Mode { get; set; } = "Auto";
        /// <summary>
        /// A channel with no saved value starts at 100 percent.
        /// </summary>
        public int ManualSpeedPercent { get; set; } = 100;
        /// <summary>
        /// Seven speed points, one for each entry of BoardFanChannel.Temps. A saved array of
        /// another length will not line up with the temperature axis.
        /// </summary>
        public int[] CurveSpeeds { get; set; } = { 20, 30, 40, 55, 70, 85, 100 };
        public string TemperatureSourceKey { get; set; } = "CPU";
    }
}
partial class MainWindow
{
    /// <summary>
    /// Holds one fan channel's sensors, curve and UI elements as public mutable fields. Nothing
    /// here checks that Temps and Speeds keep equal lengths when they are replaced or edited.
    /// </summary>
    private sealed class BoardFanChannel
    {
        /// <summary>
        /// Hardware, Fan and Control may all be null, and each must be checked before use.
        /// </summary>
        public IHardware? Hardware;
        public ISensor? Fan;
        public ISensor? Control;
        public string TemperatureSourceKey = "CPU";
        /// <summary>
        /// Temps and Speeds are paired by index, 30 °C to 20 % up to 90 °C to 100 %, and must keep
        /// equal lengths.
        /// </summary>
        public int[] Temps = new[] { 30, 40, 50, 60, 70, 80, 90 };
        public int[] Speeds = new[] { 20, 30, 40, 55, 70, 85, 100 };
        /// <summary>
        /// The three lists are readonly references. They can be cleared and refilled but never
        /// swapped for new lists.
        /// </summary>
        public readonly List<UIElement> GridElements = new();
        public readonly List<Ellipse> Points = new();
        public readonly List<TextBlock> Labels = new();
        /// <summary>
        /// -1 means no curve point is being dragged.
        /// </summary>
        public int DragIndex = -1;
        /// <summary>
        /// Set while code changes the card's controls, so their handlers don't write to the fan.
        /// </summary>
        public bool Suppress;
        /// <summary>
        /// The card's controls start null here, so any code that reaches them must allow for null.
        /// </summary>
        public ComboBox? TemperatureSourceCombo;
        public CheckBox? Auto;
        public CheckBox? Curve;
        public Slider? Slider;
        public TextBlock? SpeedText;
        public TextBlock? RpmText;
        public TextBlock? HeaderRpmText;
        public TextBlock? HeaderModeText;
        public TextBox? ManualInput;
        public Canvas? Canvas;
        public Polyline? Line;
    }
}
partial class MainWindow
{
    private sealed partial class BoardFanTemperatureSource
    {
        /// <summary>
        /// Unlike TrayTemperatureSource.ReadValue, this delegate has no default and may be null, so
        /// it must be checked before it is invoked.
        /// </summary>
        public Func<double?>? ReadValue { get; init; }
    }
}
partial class MainWindow
{
    // The elements InitializeComponent creates; they exist from the constructor on.
    private Grid MainBackgroundGrid = null!;
    private MenuItem StartWithWindowsMenuItem = null!;
    private MenuItem StartMinimizedMenuItem = null!;
    private MenuItem CloseToTrayMenuItem = null!;
    /// <summary>
    /// The skin items are checkable but belong to no group, so WPF itself never unchecks the others
    /// when one of them is checked.
    /// </summary>
    private MenuItem CyberRedSkinMenuItem = null!;
    private MenuItem MaxGreenSkinMenuItem = null!;
    private MenuItem BlueSteelSkinMenuItem = null!;
    private MenuItem LightPurpleSkinMenuItem = null!;
    private MenuItem DarkYellowSkinMenuItem = null!;
    private MenuItem SunsetNavySkinMenuItem = null!;
    private MenuItem ArcticCyanSkinMenuItem = null!;
    private MenuItem ZeroGravitySkinMenuItem = null!;
    private MenuItem BlackNoirSkinMenuItem = null!;
    private MenuItem RainbowABCDSkinMenuItem = null!;
    private MenuItem YellowChameleonSkinMenuItem = null!;
    private MenuItem DreamingOfZionSkinMenuItem = null!;
    private StackPanel ThrottleWarningPanel = null!;
    private TextBlock ThrottleIcon = null!;
    private TextBlock ThrottleWarningText = null!;
    private Canvas CpuTempCanvas = null!;
    private Canvas CpuUsageCanvas = null!;
    private Canvas CpuFanGaugeCanvas = null!;
    private Canvas CpuSecondaryGaugeCanvas = null!;
    private Canvas CpuThirdGaugeCanvas = null!;
    private Canvas GpuTempCanvas = null!;
    private Canvas GpuUsageCanvas = null!;
    private Canvas GpuFanGaugeCanvas = null!;
    private Canvas GpuSecondaryGaugeCanvas = null!;
    private Canvas GpuThirdGaugeCanvas = null!;
    private Slider CoreSlider = null!;
    private StackPanel SensorsPanel = null!;
    private StackPanel SystemInfoPanel = null!;
    private Button ToggleCorePanelButton = null!;
    private Button ToggleOverclockPanelButton = null!;
    private Button ToggleFanControlPanelButton = null!;
    private Button ToggleStressTestPanelButton = null!;
    private Button CloseSidePanelButton = null!;
    private Grid CoresPanel = null!;
    private Border CoreUsagePanel = null!;
    private Button WakeGpuButton = null!;
    private TextBlock CoreClockValueText = null!;
    private Slider CoreClockSlider = null!;
    private TextBox CoreClockInputTextBox = null!;
    private TextBlock MemoryClockValueText = null!;
    private Slider MemoryClockSlider = null!;
    private TextBox MemoryClockInputTextBox = null!;
    private TextBlock VoltageValueText = null!;
    private Slider VoltageSlider = null!;
    private TextBox VoltageInputTextBox = null!;
    private TextBlock PowerLimitValueText = null!;
    private Slider PowerLimitSlider = null!;
    private TextBox PowerLimitInputTextBox = null!;
    private Button ResetOverclockButton = null!;
    private Button ApplyOverclockButton = null!;
    /// <summary>
    /// The same DropShadowEffect instance becomes ApplyOverclockButton.Effect, so changing this
    /// field's properties changes that button's glow.
    /// </summary>
    private DropShadowEffect OverclockWarningGlow = null!;
    private Border OverclockPanel = null!;
    private Button FanControlDefaultButton = null!;
    private TextBlock GpuFanCollapsedRpmText = null!;
    private TextBlock GpuFanCollapsedModeText = null!;
    private CheckBox FanAutoCheckBox = null!;
    private TextBlock FanSpeedValueText = null!;
    private Slider FanSpeedSlider = null!;
    private TextBox FanSpeedInputTextBox = null!;
    private CheckBox FanCurveCheckBox = null!;
    private TextBlock FanCurveModeText = null!;
    private Canvas FanCurveVerticalGridCanvas = null!;
    private Canvas FanCurveCanvas = null!;
    private Polyline FanCurvePolyline = null!;
    private Border FanCurveGraphBorder = null!;
    private Canvas FanCurveTemperatureAxisCanvas = null!;
    private Expander GpuFanExpander = null!;
    private StackPanel BoardFanChannelsPanel = null!;
    private Border FanControlPanel = null!;
    private ComboBox StressDurationBox = null!;
    private Slider CpuStressCoreSlider = null!;
    private Button CpuStressButton = null!;
    private Button CpuExtremeStressButton = null!;
    private ComboBox GpuStressLevelBox = null!;
    private CheckBox GpuStressFullscreenCheckBox = null!;
    private Button GpuStressButton = null!;
    private TextBlock StressTimerText = null!;
    private Button StopStressButton = null!;
    private Border StressTestPanel = null!;
    private Grid UiBlockOverlay = null!;

    /// <summary>
    /// Elements are built inside out and assigned to Content only at the end. The four side panels
    /// start at Width 0 and share one grid cell, so they overlap and show nothing until they are
    /// widened. ThrottleWarningPanel and UiBlockOverlay start Collapsed. The overlay spans both
    /// rows and is added last, so it sits on top, and its Transparent background makes it catch
    /// clicks when shown. Both combo boxes start at index 1, which is "5 minutes" and "Medium".
    /// </summary>
    private void InitializeComponent()
    {
        MenuItem CreateMenuItem(string header, RoutedEventHandler click, bool checkable = false)
        {
            MenuItem item = new() { Header = header, IsCheckable = checkable };
            item.Click += click;
            return item;
        }

        Button CreateButton(object content, RoutedEventHandler click)
        {
            Button button = new() { Content = content, Margin = new Thickness(2) };
            button.Click += click;
            return button;
        }

        // The side buttons are tall and narrow (AdjustSideButtonsToWindowHeight), so their
        // labels run upwards.
        Button CreateSideButton(string label, RoutedEventHandler click) =>
            CreateButton(new TextBlock { Text = label, LayoutTransform = new RotateTransform(-90) }, click);

        // The window draws its own title bar, and Opacity (the Transparency menu) needs a layered
        // window; the skin's HdtWindowBrush is painted by MainBackgroundGrid instead.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        MainBackgroundGrid = new Grid();
        DynamicResource(MainBackgroundGrid, Panel.BackgroundProperty, "HdtWindowBrush");
        MainBackgroundGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MainBackgroundGrid.RowDefinitions.Add(new RowDefinition());

        Grid titleBar = new() { Background = Brushes.Transparent };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition());
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

        MenuItem appMenu = new() { Header = "Menu" };
        appMenu.Items.Add(CreateMenuItem("Restart", RestartApp_Click));
        appMenu.Items.Add(CreateMenuItem("Exit", Exit_Click));
        appMenu.Items.Add(new Separator());
        appMenu.Items.Add(CreateMenuItem("Reset max values", ResetMax_Click));
        appMenu.Items.Add(CreateMenuItem("Reset all", ResetAll_Click));
        appMenu.Items.Add(new Separator());

        StartWithWindowsMenuItem = CreateMenuItem("Start with Windows", StartWithWindows_Click, true);
        StartMinimizedMenuItem = CreateMenuItem("Start minimized", StartMinimized_Click, true);
        CloseToTrayMenuItem = CreateMenuItem("Close to tray", CloseToTray_Click, true);
        appMenu.Items.Add(StartWithWindowsMenuItem);
        appMenu.Items.Add(StartMinimizedMenuItem);
        appMenu.Items.Add(CloseToTrayMenuItem);
        appMenu.Items.Add(CreateMenuItem("Tray temperature view", TrayTemperatureView_Click));

        MenuItem transparencyMenu = new() { Header = "Transparency" };
        transparencyMenu.Items.Add(CreateMenuItem("0%", Transparency0_Click));
        transparencyMenu.Items.Add(CreateMenuItem("10%", Transparency10_Click));
        transparencyMenu.Items.Add(CreateMenuItem("20%", Transparency20_Click));
        transparencyMenu.Items.Add(CreateMenuItem("30%", Transparency30_Click));
        transparencyMenu.Items.Add(CreateMenuItem("40%", Transparency40_Click));
        transparencyMenu.Items.Add(CreateMenuItem("50%", Transparency50_Click));
        transparencyMenu.Items.Add(CreateMenuItem("60%", Transparency60_Click));
        transparencyMenu.Items.Add(CreateMenuItem("70%", Transparency70_Click));
        transparencyMenu.Items.Add(CreateMenuItem("80%", Transparency80_Click));
        transparencyMenu.Items.Add(CreateMenuItem("90%", Transparency90_Click));
        transparencyMenu.Items.Add(CreateMenuItem("100%", Transparency100_Click));
        appMenu.Items.Add(transparencyMenu);

        MenuItem skinsMenu = new() { Header = "Skins" };
        CyberRedSkinMenuItem = CreateMenuItem("Cyber Red", CyberRedSkin_Click, true);
        MaxGreenSkinMenuItem = CreateMenuItem("Max Green", MaxGreenSkin_Click, true);
        BlueSteelSkinMenuItem = CreateMenuItem("Blue Steel", BlueSteelSkin_Click, true);
        LightPurpleSkinMenuItem = CreateMenuItem("Light Purple", LightPurpleSkin_Click, true);
        DarkYellowSkinMenuItem = CreateMenuItem("Dark Yellow", DarkYellowSkin_Click, true);
        SunsetNavySkinMenuItem = CreateMenuItem("Sunset Navy", SunsetNavySkin_Click, true);
        ArcticCyanSkinMenuItem = CreateMenuItem("Arctic Cyan", ArcticCyanSkin_Click, true);
        ZeroGravitySkinMenuItem = CreateMenuItem("Zero Gravity", ZeroGravitySkin_Click, true);
        BlackNoirSkinMenuItem = CreateMenuItem("Black Noir", BlackNoirSkin_Click, true);
        RainbowABCDSkinMenuItem = CreateMenuItem("Rainbow ABCD", RainbowABCDSkin_Click, true);
        YellowChameleonSkinMenuItem = CreateMenuItem("Yellow Chameleon", YellowChameleonSkin_Click, true);
        DreamingOfZionSkinMenuItem = CreateMenuItem("Dreaming of Zion", DreamingOfZionSkin_Click, true);
        skinsMenu.Items.Add(CyberRedSkinMenuItem);
        skinsMenu.Items.Add(MaxGreenSkinMenuItem);
        skinsMenu.Items.Add(BlueSteelSkinMenuItem);
        skinsMenu.Items.Add(LightPurpleSkinMenuItem);
        skinsMenu.Items.Add(DarkYellowSkinMenuItem);
        skinsMenu.Items.Add(SunsetNavySkinMenuItem);
        skinsMenu.Items.Add(ArcticCyanSkinMenuItem);
        skinsMenu.Items.Add(ZeroGravitySkinMenuItem);
        skinsMenu.Items.Add(BlackNoirSkinMenuItem);
        skinsMenu.Items.Add(RainbowABCDSkinMenuItem);
        skinsMenu.Items.Add(YellowChameleonSkinMenuItem);
        skinsMenu.Items.Add(DreamingOfZionSkinMenuItem);
        appMenu.Items.Add(skinsMenu);

        MenuItem helpMenu = new() { Header = "Help" };
        helpMenu.Items.Add(CreateMenuItem("Sensors logs", SensorsLogs_Click));
        helpMenu.Items.Add(CreateMenuItem("Compatibility info", CompatibilityInfo_Click));
        helpMenu.Items.Add(CreateMenuItem("About", AboutHdt_Click));
        helpMenu.Items.Add(CreateMenuItem("Trademarks & Credits", TrademarksCredits_Click));
        helpMenu.Items.Add(CreateMenuItem("License", License_Click));
        helpMenu.Items.Add(CreateMenuItem("Support the project", SupportProject_Click));
        appMenu.Items.Add(helpMenu);

        Menu mainMenu = new();
        mainMenu.Items.Add(appMenu);
        titleBar.Children.Add(mainMenu);

        StackPanel windowButtons = new() { Orientation = Orientation.Horizontal };
        windowButtons.Children.Add(CreateButton("—", Minimize_Click));
        windowButtons.Children.Add(CreateButton("✕", Close_Click));
        Grid.SetColumn(windowButtons, 1);
        titleBar.Children.Add(windowButtons);
        MainBackgroundGrid.Children.Add(titleBar);

        Grid contentGrid = new();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(contentGrid, 1);

        StackPanel mainColumn = new();

        ThrottleWarningPanel = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        ThrottleIcon = new TextBlock();
        ThrottleWarningText = new TextBlock();
        ThrottleWarningPanel.Children.Add(ThrottleIcon);
        ThrottleWarningPanel.Children.Add(ThrottleWarningText);
        mainColumn.Children.Add(ThrottleWarningPanel);

        WrapPanel cpuGauges = new();
        CpuTempCanvas = new Canvas { Width = 120, Height = 120 };
        CpuUsageCanvas = new Canvas { Width = 120, Height = 120 };
        CpuFanGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        CpuSecondaryGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        CpuThirdGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        cpuGauges.Children.Add(CpuTempCanvas);
        cpuGauges.Children.Add(CpuUsageCanvas);
        cpuGauges.Children.Add(CpuFanGaugeCanvas);
        cpuGauges.Children.Add(CpuSecondaryGaugeCanvas);
        cpuGauges.Children.Add(CpuThirdGaugeCanvas);
        mainColumn.Children.Add(cpuGauges);

        WrapPanel gpuGauges = new();
        GpuTempCanvas = new Canvas { Width = 120, Height = 120 };
        GpuUsageCanvas = new Canvas { Width = 120, Height = 120 };
        GpuFanGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        GpuSecondaryGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        GpuThirdGaugeCanvas = new Canvas { Width = 120, Height = 120 };
        gpuGauges.Children.Add(GpuTempCanvas);
        gpuGauges.Children.Add(GpuUsageCanvas);
        gpuGauges.Children.Add(GpuFanGaugeCanvas);
        gpuGauges.Children.Add(GpuSecondaryGaugeCanvas);
        gpuGauges.Children.Add(GpuThirdGaugeCanvas);
        mainColumn.Children.Add(gpuGauges);

        CoreSlider = new Slider();
        mainColumn.Children.Add(CoreSlider);

        SensorsPanel = new StackPanel();
        SystemInfoPanel = new StackPanel();
        mainColumn.Children.Add(SensorsPanel);
        mainColumn.Children.Add(SystemInfoPanel);

        contentGrid.Children.Add(new ScrollViewer { Content = mainColumn });

        StackPanel sidePanelButtons = new();
        ToggleCorePanelButton = CreateSideButton("Cores", ToggleCorePanelButton_Click);
        ToggleOverclockPanelButton = CreateSideButton("Overclock", ToggleOverclockPanelButton_Click);
        ToggleFanControlPanelButton = CreateSideButton("Fans", ToggleFanControlPanelButton_Click);
        ToggleStressTestPanelButton = CreateSideButton("Stress test", ToggleStressTestPanelButton_Click);
        CloseSidePanelButton = CreateButton("✕", CloseSidePanelButton_Click);
        sidePanelButtons.Children.Add(ToggleCorePanelButton);
        sidePanelButtons.Children.Add(ToggleOverclockPanelButton);
        sidePanelButtons.Children.Add(ToggleFanControlPanelButton);
        sidePanelButtons.Children.Add(ToggleStressTestPanelButton);
        sidePanelButtons.Children.Add(CloseSidePanelButton);
        Grid.SetColumn(sidePanelButtons, 1);
        contentGrid.Children.Add(sidePanelButtons);

        Grid sidePanels = new();
        Grid.SetColumn(sidePanels, 2);

        CoresPanel = new Grid();
        CoreUsagePanel = new Border { Width = 0, Child = CoresPanel };
        sidePanels.Children.Add(CoreUsagePanel);

        StackPanel overclockContent = new();
        WakeGpuButton = CreateButton("Wake GPU", WakeGpuButton_Click);
        overclockContent.Children.Add(WakeGpuButton);

        CoreClockValueText = new TextBlock();
        CoreClockSlider = new Slider();
        CoreClockSlider.ValueChanged += CoreClockSlider_ValueChanged;
        CoreClockInputTextBox = new TextBox();
        CoreClockInputTextBox.KeyDown += CoreClockInputTextBox_KeyDown;
        overclockContent.Children.Add(CoreClockValueText);
        overclockContent.Children.Add(CoreClockSlider);
        overclockContent.Children.Add(CoreClockInputTextBox);

        MemoryClockValueText = new TextBlock();
        MemoryClockSlider = new Slider();
        MemoryClockSlider.ValueChanged += MemoryClockSlider_ValueChanged;
        MemoryClockInputTextBox = new TextBox();
        MemoryClockInputTextBox.KeyDown += MemoryClockInputTextBox_KeyDown;
        overclockContent.Children.Add(MemoryClockValueText);
        overclockContent.Children.Add(MemoryClockSlider);
        overclockContent.Children.Add(MemoryClockInputTextBox);

        VoltageValueText = new TextBlock();
        VoltageSlider = new Slider();
        VoltageSlider.ValueChanged += VoltageSlider_ValueChanged;
        VoltageInputTextBox = new TextBox();
        VoltageInputTextBox.KeyDown += VoltageInputTextBox_KeyDown;
        overclockContent.Children.Add(VoltageValueText);
        overclockContent.Children.Add(VoltageSlider);
        overclockContent.Children.Add(VoltageInputTextBox);

        PowerLimitValueText = new TextBlock();
        PowerLimitSlider = new Slider();
        PowerLimitSlider.ValueChanged += PowerLimitSlider_ValueChanged;
        PowerLimitInputTextBox = new TextBox();
        PowerLimitInputTextBox.KeyDown += PowerLimitInputTextBox_KeyDown;
        overclockContent.Children.Add(PowerLimitValueText);
        overclockContent.Children.Add(PowerLimitSlider);
        overclockContent.Children.Add(PowerLimitInputTextBox);

        StackPanel overclockButtons = new() { Orientation = Orientation.Horizontal };
        ResetOverclockButton = CreateButton("Reset", ResetOverclockButton_Click);
        ApplyOverclockButton = CreateButton("Apply", ApplyOverclockButton_Click);
        OverclockWarningGlow = new DropShadowEffect();
        ApplyOverclockButton.Effect = OverclockWarningGlow;
        overclockButtons.Children.Add(ResetOverclockButton);
        overclockButtons.Children.Add(ApplyOverclockButton);
        overclockContent.Children.Add(overclockButtons);

        OverclockPanel = new Border { Width = 0, Child = overclockContent };
        sidePanels.Children.Add(OverclockPanel);

        StackPanel fanContent = new();
        FanControlDefaultButton = CreateButton("Default", FanControlDefaultButton_Click);
        fanContent.Children.Add(FanControlDefaultButton);

        StackPanel gpuFanHeader = new() { Orientation = Orientation.Horizontal };
        GpuFanCollapsedRpmText = new TextBlock();
        GpuFanCollapsedModeText = new TextBlock();
        gpuFanHeader.Children.Add(new TextBlock { Text = "GPU Fan" });
        gpuFanHeader.Children.Add(GpuFanCollapsedRpmText);
        gpuFanHeader.Children.Add(GpuFanCollapsedModeText);

        StackPanel gpuFanContent = new();
        FanAutoCheckBox = new CheckBox { Content = "Auto" };
        FanAutoCheckBox.Checked += FanAutoCheckBox_Changed;
        FanAutoCheckBox.Unchecked += FanAutoCheckBox_Changed;
        gpuFanContent.Children.Add(FanAutoCheckBox);

        FanSpeedValueText = new TextBlock();
        FanSpeedSlider = new Slider { Minimum = 0, Maximum = 100 };
        FanSpeedSlider.ValueChanged += FanSpeedSlider_ValueChanged;
        FanSpeedSlider.PreviewMouseLeftButtonDown += FanSpeedSlider_PreviewMouseLeftButtonDown;
        FanSpeedInputTextBox = new TextBox();
        FanSpeedInputTextBox.KeyDown += FanSpeedInputTextBox_KeyDown;
        gpuFanContent.Children.Add(FanSpeedValueText);
        gpuFanContent.Children.Add(FanSpeedSlider);
        gpuFanContent.Children.Add(FanSpeedInputTextBox);

        FanCurveCheckBox = new CheckBox { Content = "Curve" };
        FanCurveCheckBox.Checked += FanCurveCheckBox_Changed;
        FanCurveCheckBox.Unchecked += FanCurveCheckBox_Changed;
        FanCurveModeText = new TextBlock();
        gpuFanContent.Children.Add(FanCurveCheckBox);
        gpuFanContent.Children.Add(FanCurveModeText);

        Grid fanCurveGraph = new() { Height = 200 };
        FanCurveVerticalGridCanvas = new Canvas();
        FanCurveCanvas = new Canvas { Background = Brushes.Transparent };
        FanCurveCanvas.Loaded += FanCurveCanvas_Loaded;
        FanCurveCanvas.SizeChanged += FanCurveCanvas_SizeChanged;
        FanCurveCanvas.MouseMove += FanCurveCanvas_MouseMove;
        FanCurveCanvas.MouseLeftButtonUp += FanCurveCanvas_MouseLeftButtonUp;
        FanCurveCanvas.MouseLeave += FanCurveCanvas_MouseLeave;
        FanCurvePolyline = new Polyline { Stroke = Brushes.LightGreen, StrokeThickness = 2 };
        FanCurveCanvas.Children.Add(FanCurvePolyline);
        fanCurveGraph.Children.Add(FanCurveVerticalGridCanvas);
        fanCurveGraph.Children.Add(FanCurveCanvas);
        FanCurveGraphBorder = new Border { Child = fanCurveGraph };
        gpuFanContent.Children.Add(FanCurveGraphBorder);

        FanCurveTemperatureAxisCanvas = new Canvas { Height = 30 };
        gpuFanContent.Children.Add(FanCurveTemperatureAxisCanvas);

        GpuFanExpander = new Expander { Header = gpuFanHeader, Content = gpuFanContent };
        fanContent.Children.Add(GpuFanExpander);

        BoardFanChannelsPanel = new StackPanel();
        fanContent.Children.Add(BoardFanChannelsPanel);

        FanControlPanel = new Border { Width = 0, Child = new ScrollViewer { Content = fanContent } };
        sidePanels.Children.Add(FanControlPanel);

        StackPanel stressContent = new();
        StressDurationBox = new ComboBox();
        foreach (string duration in new[] { "1 minute", "5 minutes", "10 minutes", "30 minutes", "60 minutes" })
            StressDurationBox.Items.Add(new ComboBoxItem { Content = duration });
        StressDurationBox.SelectedIndex = 1;
        CpuStressCoreSlider = new Slider { Minimum = 1 };
        CpuStressButton = CreateButton("CPU stress", CpuStressButton_Click);
        CpuExtremeStressButton = CreateButton("CPU extreme stress", CpuExtremeStressButton_Click);
        GpuStressLevelBox = new ComboBox();
        foreach (string level in new[] { "Light", "Medium", "Extreme" })
            GpuStressLevelBox.Items.Add(new ComboBoxItem { Content = level });
        GpuStressLevelBox.SelectedIndex = 1;
        GpuStressFullscreenCheckBox = new CheckBox { Content = "Fullscreen" };
        GpuStressButton = CreateButton("GPU stress", GpuStressButton_Click);
        StressTimerText = new TextBlock();
        StopStressButton = CreateButton("Stop", StopStressButton_Click);
        stressContent.Children.Add(StressDurationBox);
        stressContent.Children.Add(CpuStressCoreSlider);
        stressContent.Children.Add(CpuStressButton);
        stressContent.Children.Add(CpuExtremeStressButton);
        stressContent.Children.Add(GpuStressLevelBox);
        stressContent.Children.Add(GpuStressFullscreenCheckBox);
        stressContent.Children.Add(GpuStressButton);
        stressContent.Children.Add(StressTimerText);
        stressContent.Children.Add(CreateButton("Reset timer", ResetStressTimerButton_Click));
        stressContent.Children.Add(StopStressButton);

        StressTestPanel = new Border { Width = 0, Child = stressContent };
        sidePanels.Children.Add(StressTestPanel);

        contentGrid.Children.Add(sidePanels);
        MainBackgroundGrid.Children.Add(contentGrid);

        UiBlockOverlay = new Grid { Visibility = Visibility.Collapsed, Background = Brushes.Transparent };
        Grid.SetRowSpan(UiBlockOverlay, 2);
        MainBackgroundGrid.Children.Add(UiBlockOverlay);

        Content = MainBackgroundGrid;
    }
}
