/*
 * Holds the main window's state and its skin system, and maps temperatures onto a fan curve.
 * ApplySkin clamps a requested index to 0..11 and calls exactly one Apply*Skin method. That method
 * sets _activeSkinName, _zeroGravityLayout and _fanGraphBrush, writes fonts, solid brushes,
 * gradient brushes and drop-shadow effects into the window's Resources, and ends with
 * SyncThemeResourcesToApplication. ApplySkin then refreshes the skin menu checks and saves the
 * theme state. The Hdt* brush properties and Is*Skin checks read that state back on every access,
 * so they always reflect the skin applied last.
 */
using CpuTool.Hardware.AmdLegacy;
using CpuTool.Hardware.IntelLegacy;
using CpuTool.Overclock.OC;
using LibreHardwareMonitor.Hardware;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CpuTool
{
    public partial class MainWindow : Window

    {
        /// <summary>
        /// Win32 call that releases an icon handle, which the garbage collector does not reclaim.
        /// SetLastError = true lets Marshal.GetLastWin32Error report the cause when it returns
        /// false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Both vendor control objects are nullable, so any code that reads them has to handle
        /// null.
        /// </summary>
        private NvidiaGpuControl? _nvidiaGpuControl;
        private AmdGpuControl? _amdGpuControl;

        /// <summary>
        /// Each legacy sensor engine has a matching "attempted" flag. The flag starts false and the
        /// engine starts null, so the two can be read separately.
        /// </summary>
        private IntelLegacySensorEngine? _intelLegacySensorEngine;
        private bool _intelLegacyFallbackInitAttempted;

        private AmdLegacySensorEngine? _amdLegacySensorEngine;
        private bool _amdLegacyFallbackInitAttempted;

        /// <summary>
        /// The pre-apply values below are plain ints that default to 0. _preApplyStateCaptured is
        /// what tells a stored 0 apart from a value that was never recorded.
        /// </summary>
        private bool _isApplyingOverclock;
        private int _preApplyCoreValue;
        private int _preApplyMemoryValue;

        private int _preApplyPowerValue;
        private bool _preApplyStateCaptured;
        private bool pumpSensorDetected;

        private bool caseFanSensorDetected;

        private CancellationTokenSource? cpuStressDurationCts;

        private bool cpuStressIsExtreme = false;
        /// <summary>
        /// Three states. _activeOverclockGpuVendor starts at None.
        /// </summary>
        private enum OverclockGpuVendor
        {
            None,
            Nvidia,
            Amd
        }
        private OverclockGpuVendor _activeOverclockGpuVendor = OverclockGpuVendor.None;

        private bool _overclockControlsLocked = false;
        private bool _isUpdatingOverclockControls = false;

        private int currentThemeSkinIndex = 0;
        private bool isLoadingSettings = false;

        /// <summary>
        /// Four modes. _fanControlMode starts at Default, and _updatingFanControlMode starts false.
        /// </summary>
        private enum FanControlMode
        {
            Default,
            Auto,
            Manual,
            Curve
        }
        private FanControlMode _fanControlMode = FanControlMode.Default;
        private bool _updatingFanControlMode = false;
        private const string TrayTemperatureRegistryValue = "TrayTemperatureSensors";

        private bool _fanCurveEditorInitialized = false;
        private bool _zeroGravityLayout = false;

        private float packageTemp;
        private float cpuSensorLoad;
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so their handlers can touch controls
        /// directly. The same holds for throttleTimer, timer and uiTimer.
        /// </summary>
        private DispatcherTimer wheaTimer;

        NotifyIcon? trayIcon;

        bool isAmdGpuDetected = false;

        private double overlayCpuLoadValue;
        private double overlayCpuClockValue;
        private double overlayCpuTempValue;
        private double overlayCpuFanValue;
        private double overlayCpuPowerValue;
        private double overlayGpuFanValue;
        /// <summary>
        /// Each of these properties indexes Resources again on every access with a direct cast, so
        /// the result follows whichever skin wrote the key last. Unlike HdtBrush, they have no
        /// fallback.
        /// </summary>
        private Brush HdtPanelBrush => (Brush)Resources["HdtPanelBrush"];
        private Brush HdtCardBrush => (Brush)Resources["HdtCardBrush"];
        private Brush HdtRowBrush => (Brush)Resources["HdtRowBrush"];
        private Brush HdtTextBrush => (Brush)Resources["HdtTextBrush"];
        private Brush HdtMutedTextBrush => (Brush)Resources["HdtMutedTextBrush"];
        private Brush HdtRedBrush => (Brush)Resources["HdtRedBrush"];
        private Brush HdtRedDimBrush => (Brush)Resources["HdtRedDimBrush"];
        private Brush HdtSoftBorderBrush => (Brush)Resources["HdtSoftBorderBrush"];
        private Brush HdtMaxBoxBrush => (Brush)Resources["HdtMaxBoxBrush"];
        private Brush HdtValueBrush => (Brush)Resources["HdtValueTextBrush"];
        // Only the skins from Black Noir on assign HdtMaxValueTextBrush, and these are read only
        // while one of them is active.
        private Brush BlackNoirMaxBrush => (Brush)Resources["HdtMaxValueTextBrush"];
        /// <summary>
        /// Reads the same key as BlackNoirMaxBrush and YellowChameleonMaxBrush. These properties
        /// differ only in name.
        /// </summary>
        private Brush RainbowMaxBrush => (Brush)Resources["HdtMaxValueTextBrush"];
        private Brush YellowChameleonMaxBrush => (Brush)Resources["HdtMaxValueTextBrush"];
        /// <summary>
        /// Reads the same key as HdtValueBrush and YellowChameleonValueBrush.
        /// </summary>
        private Brush RainbowValueBrush => (Brush)Resources["HdtValueTextBrush"];
        private Brush YellowChameleonValueBrush => (Brush)Resources["HdtValueTextBrush"];
        /// <summary>
        /// Ordinal, case-sensitive comparison with the name that each Apply*Skin method stores. A
        /// spelling change in either place makes the check false.
        /// </summary>
        private bool IsBlackNoirSkin => _activeSkinName == "BlackNoir";
        private bool IsRainbowABCDSkin => _activeSkinName == "RainbowABCD";
        private bool IsYellowChameleonSkin => _activeSkinName == "YellowChameleon";
        private bool IsDreamingOfZionSkin => _activeSkinName == "DreamingOfZion";

        /// <summary>
        /// The fallback serves a read made before the first skin has filled the dictionary.
        /// </summary>
        private Brush HdtBrush(string key, Brush fallback) => Resources[key] as Brush ?? fallback;

        private double currentCpuVoltageValue;

        /// <summary>
        /// Six panel states. activeSidePanel starts at None.
        /// </summary>
        private enum SidePanelMode
        {
            None,
            CorePanel,
            OverclockPanel,
            SystemInfoPanel,
            FanControlPanel,
            StressTestPanel
        }

        private SidePanelMode activeSidePanel = SidePanelMode.None;
        private bool startMinimized;

        private bool otherUnknownSensorsExpanded = false;

        private float cpuTotalUsage;

        private bool isThrottling = false;
        private int throttleTickCounter = 0;
        private DispatcherTimer throttleTimer;

        private bool pulseState = false;

        /// <summary>
        /// StreamWriter buffers its output, so text reaches the file only after Flush or Dispose.
        /// None of the five writers is created here, and each stays null until it is assigned.
        /// </summary>
        private StreamWriter sensorsLogWriter;
        private StreamWriter temperatureLogWriter;
        private StreamWriter voltageLogWriter;
        private StreamWriter fpsLogWriter;
        private StreamWriter fullLogWriter;
        /// <summary>
        /// Smoothed readings start at 0. maxCpuClock starts at 3500 rather than 0.
        /// </summary>
        private double smoothedGpuUsage = 0;
        private double smoothedGpuTemp = 0;
        private float smoothedCpuUsage = 0;
        private double smoothedCpuTemp = 0;
        private double currentCpuClock = 0;
        private double maxCpuClock = 3500;
        /// <summary>
        /// The counter, bar, label, run and temperature arrays stay null until they are assigned.
        /// PerformanceCounter is IDisposable, as are netDownloadCounter and netUploadCounter.
        /// </summary>
        private PerformanceCounter[] cpuCounters;
        private System.Windows.Controls.ProgressBar[] coreBars;
        private TextBlock[] coreLabels;

        private Run[] coreTempRuns;
        private Run[] coreLoadRuns;
        private float[] coreTemps;

        private DispatcherTimer timer;

        private PerformanceCounter netDownloadCounter;
        private PerformanceCounter netUploadCounter;
        /// <summary>
        /// A CancellationTokenSource is IDisposable and can be cancelled only once. A fresh one is
        /// needed for each new run it guards. The same applies to cpuStressDurationCts.
        /// </summary>
        private CancellationTokenSource token;

        private DispatcherTimer uiTimer;
        private Computer computer;

        private StackPanel currentInfoSectionPanel;

        private bool sensorsInitialized = false;

        private double previousDiskRead = 0;
        private double previousDiskWrite = 0;

        private bool gpuFanRpmSensorDetected;

        private bool _boardFansInitialized = false;
        private bool _loadingBoardFanState = false;

        private StackPanel cpuSection;
        private StackPanel gpuSection;
        private StackPanel coolingSection;

        private StackPanel motherboardSection;
        private StackPanel voltageSection;
        private StackPanel otherSensorsSection;

        private TextBlock readSpeedText;
        private TextBlock writeSpeedText;

        private TextBlock activeTimerText;

        private bool corePanelVisible = false;
        private bool _isOpen = false;
        #region SkinSystem

        private ImageBrush HdtImageBrush(string themeName, string fileName, double opacity = 1.0)
        {
            return new ImageBrush(new BitmapImage(new Uri($"pack://siteoforigin:,,,/Assets/Themes/{themeName}/{fileName}", UriKind.Absolute)))
            {
                // Fill stretches the image to the target's bounds and ignores its aspect ratio.
                Stretch = Stretch.Fill,
                Opacity = opacity
            };
        }

        /// <summary>
        /// ColorConverter accepts "#RRGGBB", "#AARRGGBB" and named colors. A six-digit value such
        /// as "#EAF4FF" is fully opaque, and a malformed string throws. Every call returns a new
        /// brush, so no two skins share one instance.
        /// </summary>
        private SolidColorBrush HdtSolid(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Stores the normalized index, applies the matching skin, then updates the menu and saves.
        /// Because the index is stored first, the later steps see the normalized value, not the
        /// argument.
        /// </summary>
        private void ApplySkin(int skinIndex)
        {
            // Values 1..11 map to themselves and everything else maps to 0. For example, -1 or 15
            // become 0, and the else branch below then applies CyberRed.
            currentThemeSkinIndex = skinIndex switch
            {
                1 => 1,
                2 => 2,
                3 => 3,
                4 => 4,
                5 => 5,
                6 => 6,
                7 => 7,
                8 => 8,
                9 => 9,
                10 => 10,
                11 => 11,
                _ => 0
            };

            // Index 0 falls through to the final else, so CyberRed is both the default skin and
            // the fallback skin.
            if (currentThemeSkinIndex == 1)
                ApplyMaxGreenSkin();
            else if (currentThemeSkinIndex == 2)
                ApplyBlueSteelSkin();
            else if (currentThemeSkinIndex == 3)
                ApplyLightPurpleSkin();
            else if (currentThemeSkinIndex == 4)
                ApplyDarkYellowSkin();
            else if (currentThemeSkinIndex == 5)
                ApplySunsetNavySkin();
            else if (currentThemeSkinIndex == 6)
                ApplyArcticCyanSkin();
            else if (currentThemeSkinIndex == 7)
                ApplyZeroGravitySkin();
            else if (currentThemeSkinIndex == 8)
                ApplyBlackNoirSkin();
            else if (currentThemeSkinIndex == 9)
                ApplyRainbowABCDSkin();
            else if (currentThemeSkinIndex == 10)
                ApplyYellowChameleonSkin();
            else if (currentThemeSkinIndex == 11)
                ApplyDreamingOfZionSkin();
            else
                ApplyCyberRedSkin();

            // Runs after the skin method, so the menu and the saved state match the skin now in
            // Resources.
            UpdateSkinMenuChecks();
            SaveThemeState();
        }

        /// <summary>
        /// Maps a temperature onto the fan curve by linear interpolation between the two
        /// surrounding points and returns a duty percentage clamped to 0..100. Example: 42 °C lies
        /// between 40 °C (30) and 50 °C (40), so t = 0.2 and the speed is 30 + 10 × 0.2 = 32.
        /// </summary>
        private int GetFanCurveSpeedForTemperature(double gpuTemperatureCelsius)
        {
            // Empty arrays, or arrays of unequal length, return 0 instead of letting the indexing
            // below throw.
            if (_fanCurveTemperatures.Length == 0 ||
                _fanCurveSpeeds.Length == 0 ||
                _fanCurveTemperatures.Length != _fanCurveSpeeds.Length)
            {
                return 0;
            }

            // At or below the first point, the curve is flat. With temperatures {40, 50} and
            // speeds {30, 40}, a reading of 25 °C gives 30. The clamp keeps a stored speed outside
            // 0..100 in range.
            if (gpuTemperatureCelsius <= _fanCurveTemperatures[0])
            {
                return Math.Clamp(_fanCurveSpeeds[0], 0, 100);
            }

            int lastIndex = _fanCurveTemperatures.Length - 1;

            // At or above the last point, the curve is flat too. In the same example, 70 °C gives
            // 40.
            if (gpuTemperatureCelsius >= _fanCurveTemperatures[lastIndex])
            {
                return Math.Clamp(_fanCurveSpeeds[lastIndex], 0, 100);
            }

            // Walks the segments in order and takes the first one whose upper temperature is at or
            // above the reading. This assumes the temperatures rise from point to point.
            for (int i = 0; i < lastIndex; i++)
            {
                int lowerTemperature = _fanCurveTemperatures[i];
                int upperTemperature = _fanCurveTemperatures[i + 1];

                if (gpuTemperatureCelsius <= upperTemperature)
                {
                    int lowerSpeed = _fanCurveSpeeds[i];
                    int upperSpeed = _fanCurveSpeeds[i + 1];

                    // The numerator is a double, so the division is floating-point and t runs from
                    // 0 at the lower point to 1 at the upper point.
                    double t =
                        (gpuTemperatureCelsius - lowerTemperature) /
                        (upperTemperature - lowerTemperature);

                    double interpolatedSpeed =
                        lowerSpeed + ((upperSpeed - lowerSpeed) * t);

                    // Math.Round uses banker's rounding by default, so 32.5 becomes 32 and 33.5
                    // becomes 34, before the clamp to 0..100.
                    return Math.Clamp(
                        (int)Math.Round(interpolatedSpeed),
                        0,
                        100);
                }
            }

            // Gives the method a return on every path after the loop. It uses the same last-point
            // rule as above.
            return Math.Clamp(_fanCurveSpeeds[lastIndex], 0, 100);
        }

        /// <summary>
        /// The skin used for index 0 and for any out-of-range index. The keys named with "Red" here
        /// hold blue accent colors; the keys name slots, not colors. It is the only skin shown that
        /// writes the HdtFanGraphBrush resource.
        /// </summary>
        private void ApplyCyberRedSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "CyberRed";

            // If a font family is not installed, WPF draws with a fallback font instead of
            // failing.
            Resources["HdtMainFont"] = new FontFamily("Segoe UI");
            Resources["HdtSectionFont"] = new FontFamily("Impact");

            Resources["HdtTextBrush"] = HdtSolid("#EAF4FF");
            Resources["HdtMutedTextBrush"] = HdtSolid("#9FAFC4");
            Resources["HdtValueTextBrush"] = HdtSolid("#9BD8FF");
            Resources["HdtFanGraphBrush"] = HdtSolid("#68C7FF");
            // _fanGraphBrush is a field, separate from the HdtFanGraphBrush resource above, and it
            // gets a different shade.
            _fanGraphBrush = HdtSolid("#39AFFF");
            Resources["HdtRedBrush"] = HdtSolid("#328FD6");
            Resources["HdtRedDimBrush"] = HdtSolid("#4CA9EF");
            Resources["HdtRedDarkBrush"] = HdtSolid("#163A59");

            Resources["HdtSoftBorderBrush"] = HdtSolid("#34475A");
            Resources["HdtGraphGridBrush"] = HdtSolid("#26394C");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#152435");

            Resources["HdtWakeButtonBrush"] = HdtSolid("#39AFFF");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#91DFFF");

            // Window, panel, card, header and row brushes pass three colors with false. Top and
            // button brushes pass two colors, null as the third color, and true.
            Resources["HdtWindowBrush"] = CreateLinearBrush("#080F19", "#101B2A", "#080F19", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#1B3046", "#0B1421", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#1A2A3C", "#101B2A", "#172638", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#1C3044", "#101B2A", "#162637", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#182B3E", "#152435", "#101D2D", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#192B3D", "#142336", "#18283A", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#24577E", "#132D47", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#2C6A99", "#153450", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#172638", "#0C1522", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#101B2A");

            // ShadowDepth 2 offsets the shadow below the element. Only the color and opacity
            // change from skin to skin.
            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.68
            };

            // ShadowDepth 0 centers the shadow under the element, so it shows as an even glow
            // around the edges.
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(65, 165, 235),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.30
            };

            // Called after every key is written, so it sees this skin's complete set.
            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Writes red value and accent colors under the name MaxGreen. It sets the same Resources
        /// keys as ApplyCyberRedSkin apart from HdtFanGraphBrush, which it leaves unchanged.
        /// </summary>
        private void ApplyMaxGreenSkin()
        {
            _activeSkinName = "MaxGreen";
            _zeroGravityLayout = false;

            // The same family is used for body text and section headers.
            Resources["HdtMainFont"] = new FontFamily("Trebuchet MS");
            Resources["HdtSectionFont"] = new FontFamily("Trebuchet MS");

            Resources["HdtTextBrush"] = HdtSolid("#F2F2F2");
            Resources["HdtMutedTextBrush"] = HdtSolid("#A6A6A6");
            Resources["HdtValueTextBrush"] = HdtSolid("#FF4A4A");
            _fanGraphBrush = HdtSolid("#FF2020");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FF3B1F");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FF745A");

            Resources["HdtRedBrush"] = HdtSolid("#D62020");
            Resources["HdtRedDimBrush"] = HdtSolid("#A41616");
            Resources["HdtRedDarkBrush"] = HdtSolid("#3A1010");

            Resources["HdtSoftBorderBrush"] = HdtSolid("#55555A");
            Resources["HdtGraphGridBrush"] = HdtSolid("#3A3A3F");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#303034");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#151518", "#232328", "#17171A", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#3A3A3F", "#202024", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#323237", "#232327", "#2D2D32", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#36363B", "#252529", "#303035", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#202023", "#303034", "#171719", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#242428", "#1C1C1F", "#222225", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#37373B", "#202023", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#583030", "#352020", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#303034", "#1D1D20", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#222226");

            // Near-black shadow at opacity 0.72, slightly stronger than CyberRed's 0.68.
            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(20, 20, 22),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.72
            };

            // The glow color matches the HdtRedBrush value #D62020 (214, 32, 32).
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(214, 32, 32),
                BlurRadius = 17,
                ShadowDepth = 0,
                Opacity = 0.38
            };

            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Gray panels with orange accents. Like the other skins, it resets _zeroGravityLayout to
        /// false, so only a skin that sets it true turns that layout on.
        /// </summary>
        private void ApplyBlueSteelSkin()
        {
            _zeroGravityLayout = false;
            _activeSkinName = "BlueSteel";

            Resources["HdtMainFont"] = new FontFamily("Segoe UI");
            Resources["HdtSectionFont"] = new FontFamily("Impact");

            Resources["HdtTextBrush"] = HdtSolid("#F2F2F2");
            Resources["HdtMutedTextBrush"] = HdtSolid("#A8A8AA");
            Resources["HdtValueTextBrush"] = HdtSolid("#FF9A3A");
            _fanGraphBrush = HdtSolid("#FF7A00");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FF6A00");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFA24A");

            Resources["HdtRedBrush"] = HdtSolid("#E86F00");
            Resources["HdtRedDimBrush"] = HdtSolid("#A95100");
            Resources["HdtRedDarkBrush"] = HdtSolid("#4B2608");

            Resources["HdtSoftBorderBrush"] = HdtSolid("#606064");
            Resources["HdtGraphGridBrush"] = HdtSolid("#424247");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#343438");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#242427", "#343439", "#26262A", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#4A4A4F", "#29292D", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#3B3B40", "#2D2D31", "#36363B", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#424247", "#313136", "#3A3A3F", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#35353A", "#4A4A4F", "#29292D", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#3A3A3F", "#303034", "#37373C", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#505055", "#343438", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#6A4A31", "#42301F", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#38383D", "#242428", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#2C2C30");

            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(22, 22, 24),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.70
            };

            // The glow color (255, 122, 0) equals the _fanGraphBrush value #FF7A00.
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(255, 122, 0),
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.42
            };


            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Purple accents on near-black panels, with Candara for both fonts. Its fan graph and wake
        /// button share the magenta #D94CFF.
        /// </summary>
        private void ApplyLightPurpleSkin()
        {
            _activeSkinName = "LightPurple";
            _zeroGravityLayout = false;

            Resources["HdtMainFont"] = new FontFamily("Candara");
            Resources["HdtSectionFont"] = new FontFamily("Candara");

            Resources["HdtTextBrush"] = HdtSolid("#F0F0F2");
            Resources["HdtMutedTextBrush"] = HdtSolid("#A5A5AA");
            Resources["HdtValueTextBrush"] = HdtSolid("#B08AF0");
            _fanGraphBrush = HdtSolid("#D94CFF");

            Resources["HdtRedBrush"] = HdtSolid("#8D62D6");
            Resources["HdtRedDimBrush"] = HdtSolid("#6545A0");
            Resources["HdtRedDarkBrush"] = HdtSolid("#2B2038");

            Resources["HdtSoftBorderBrush"] = HdtSolid("#48484D");
            Resources["HdtGraphGridBrush"] = HdtSolid("#343438");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#29292D");

            Resources["HdtWakeButtonBrush"] = HdtSolid("#D94CFF");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#F08CFF");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#101012", "#1B1B1E", "#111113", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#303034", "#171719", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#27272B", "#1A1A1D", "#222226", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#2B2B2F", "#1B1B1E", "#242428", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#222225", "#303034", "#18181A", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#26262A", "#1D1D20", "#242427", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#37373B", "#202023", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#40344F", "#282031", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#222226", "#131315", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#19191C");

            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(22, 22, 25),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.72
            };

            // The glow color (141, 98, 214) equals the HdtRedBrush value #8D62D6.
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(141, 98, 214),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.32
            };


            SyncThemeResourcesToApplication();
        }

        /// <summary>
        /// Gold accents on warm dark panels, with Georgia for both fonts.
        /// </summary>
        private void ApplyDarkYellowSkin()
        {
            _activeSkinName = "DarkYellow";
            _zeroGravityLayout = false;

            Resources["HdtMainFont"] = new FontFamily("Georgia");
            Resources["HdtSectionFont"] = new FontFamily("Georgia");

            Resources["HdtTextBrush"] = HdtSolid("#F5EEDB");
            Resources["HdtMutedTextBrush"] = HdtSolid("#B8AD92");
            Resources["HdtValueTextBrush"] = HdtSolid("#FFD56A");
            _fanGraphBrush = HdtSolid("#FFC928");
            Resources["HdtWakeButtonBrush"] = HdtSolid("#FFD21F");
            Resources["HdtWakeButtonBorderBrush"] = HdtSolid("#FFE47A");

            Resources["HdtRedBrush"] = HdtSolid("#D8A91E");
            Resources["HdtRedDimBrush"] = HdtSolid("#9A7818");
            Resources["HdtRedDarkBrush"] = HdtSolid("#40310B");

            Resources["HdtSoftBorderBrush"] = HdtSolid("#5A5546");
            Resources["HdtGraphGridBrush"] = HdtSolid("#3C3930");
            Resources["HdtMaxBoxBrush"] = HdtSolid("#2C2A24");

            Resources["HdtWindowBrush"] = CreateLinearBrush("#171715", "#27251F", "#191816", false);
            Resources["HdtTopBrush"] = CreateLinearBrush("#3A372E", "#1D1C18", null, true);
            Resources["HdtPanelBrush"] = CreateLinearBrush("#302E28", "#22211D", "#2B2924", false);
            Resources["HdtCardBrush"] = CreateLinearBrush("#35322B", "#24231E", "#2E2C26", false);
            Resources["HdtHeaderCardBrush"] = CreateLinearBrush("#292720", "#3B382F", "#1E1D19", false);
            Resources["HdtRowBrush"] = CreateLinearBrush("#302E28", "#26241F", "#2D2B25", false);
            Resources["HdtButtonBrush"] = CreateLinearBrush("#454239", "#2A2822", null, true);
            Resources["HdtButtonHoverBrush"] = CreateLinearBrush("#5A4D2A", "#352E1B", null, true);
            Resources["HdtButtonPressedBrush"] = CreateLinearBrush("#302D27", "#1B1A17", null, true);
            Resources["HdtGraphBrush"] = HdtSolid("#22211D");

            Resources["HdtPanelShadow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(24, 22, 16),
                BlurRadius = 18,
                ShadowDepth = 2,
                Opacity = 0.72
            };

            // The glow color (255, 201, 40) equals the _fanGraphBrush value #FFC928.
            Resources["HdtRedGlow"] = new DropShadowEffect
            {
                Color = Color.FromRgb(255, 201, 40),
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.42
            };


            // As in every skin method, the sync is the final step, after all keys and fields are
            // set.
            SyncThemeResourcesToApplication();
        }
        #endregion
    }
}
