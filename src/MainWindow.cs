/*
 * Discovers fan control channels on every non-GPU hardware node, pairs each with a tachometer
 * sensor and adds a card for it. Each channel's mode, manual speed, seven-point curve and
 * temperature source are restored from a JSON file and written back to it. The state they share is
 * `_savedBoardFanStates`, keyed by hardware and control identifiers, plus two flags.
 * `_loadingBoardFanState` blocks saves while saved settings are being pushed into the controls.
 * `_boardFansInitialized` blocks saves until every channel exists. `InitializeBoardFanControl`
 * loads states first, applies them per channel as cards are built, and only then starts the
 * refresh timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using Vortice.Direct3D;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using DragDropEffects = System.Windows.DragDropEffects;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Rectangle = System.Windows.Shapes.Rectangle;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using TextBox = System.Windows.Controls.TextBox;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Keyboard = System.Windows.Input.Keyboard;
using Size = System.Windows.Size;
using Visibility = System.Windows.Visibility;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
using Matrix = System.Windows.Media.Matrix;
using WpfPoint = System.Windows.Point;
using PointF = System.Drawing.PointF;
using System.Windows.Shapes;

namespace CpuTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pre-order and lazy: a node is yielded before its sub-hardware, recursing to any depth, so
    /// nested chips such as a Super I/O under a motherboard are reached.
    /// </summary>
    private static IEnumerable<IHardware> WalkFanHardware(IHardware hardware)
    {
        yield return hardware;
        foreach (var sub in hardware.SubHardware)
        {
            foreach (var nested in WalkFanHardware(sub))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Flattens every top-level hardware of `computer` together with all nested sub-hardware, in
    /// discovery order.
    /// </summary>
    private IEnumerable<IHardware> AllFanHardware()
    {
        foreach (var hw in computer.Hardware)
        {
            foreach (var item in WalkFanHardware(hw))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// The substring tests run in order, so the pump test wins. "CPU Pump" gives PUMP, "Chassis Fan
    /// #2" gives CASE FAN, and "Fan #1" falls through to plain FAN.
    /// </summary>
    private static string BoardFanKind(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("pump") || n.Contains("aio") || n.Contains("water") || n.Contains("wpump") || n.Contains("w_pump")) return "PUMP";
        if (n.Contains("cpu") || n.Contains("processor")) return "CPU FAN";
        if (n.Contains("case") || n.Contains("chassis") || n.Contains("cha fan") || n.Contains("system fan") || n.Contains("sys fan")) return "CASE FAN";
        return "FAN";
    }

    /// <summary>
    /// Preference order is: an exact case-insensitive name; a same-kind tach when it is the only
    /// one; a tach with the same Index; the first same-kind tach; the lone remaining tach. Null
    /// means nothing fits. Already used tachs are excluded, so the caller can pair each tach with
    /// at most one control.
    /// </summary>
    private static ISensor? MatchFanSensor(ISensor control, List<ISensor> fans, HashSet<ISensor> used)
    {
        var available = fans.Where(f => !used.Contains(f)).ToList();
        if (available.Count == 0) return null;

        var exact = available.FirstOrDefault(f => f.Name.Equals(control.Name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        var wanted = BoardFanKind(control.Name);
        var kindMatches = available.Where(f => BoardFanKind(f.Name) == wanted).ToList();
        // With several generic "FAN" tachs the kind test is ambiguous, so matching drops to Index.
        // For example, control index 2 picks the tach whose Index is 2.
        if (kindMatches.Count == 1) return kindMatches[0];

        return available.FirstOrDefault(f => f.Index == control.Index)
            ?? kindMatches.FirstOrDefault()
            ?? (available.Count == 1 ? available[0] : null);
    }

    /// <summary>
    /// Returns a reading only when it is plausible: CPU and GPU must be above 0 and at most 150,
    /// the motherboard above 0 and at most 110. Zero, NaN, out-of-range or unknown keys give null.
    /// Key comparison ignores case.
    /// </summary>
    private double? ReadBoardFanTemperature(string key)
    {
        if (key.Equals("CPU", StringComparison.OrdinalIgnoreCase))
        {
            var cpuTemp = GetBestCpuTemperatureForGraph();
            return cpuTemp > 0 && cpuTemp <= 150 && !double.IsNaN(cpuTemp) ? cpuTemp : null;
        }
        if (key.Equals("GPU", StringComparison.OrdinalIgnoreCase))
        {
            var gpu = gpuCoreTempValue;
            return gpu > 0 && gpu <= 150 && !double.IsNaN(gpu) ? gpu : null;
        }
        if (key.Equals("MB", StringComparison.OrdinalIgnoreCase))
        {
            var mb = FindBestMotherboardTemperatureSensor()?.Value;
            // A null sensor or null Value fails the pattern, so a missing motherboard sensor
            // yields null rather than throwing.
            return mb is > 0 and <= 110 && !float.IsNaN(mb.Value) ? mb.Value : null;
        }
        return null;
    }

    private sealed partial class BoardFanTemperatureSource
    {
        /// <summary>
        /// Matched case-insensitively against the channel's saved source key and compared when
        /// deciding whether the combo list changed.
        /// </summary>
        public string Key { get; }
        public string Label { get; }

        /// <summary>
        /// The reading only decides whether the source is listed. It is not kept: the list
        /// survives refreshes that change readings alone, so a shown value would go stale.
        /// </summary>
        public BoardFanTemperatureSource(string key, string label, double value)
        {
            Key = key;
            Label = label;
        }

        /// <summary>
        /// The combo box has no DisplayMemberPath, so this is the text it shows.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Fixed order CPU, GPU, Motherboard. Sources without a plausible reading are left out, so the
    /// list may be empty and can change between refreshes as readings appear or vanish.
    /// </summary>
    private List<BoardFanTemperatureSource> GetAvailableBoardFanTemperatureSources()
    {
        var result = new List<BoardFanTemperatureSource>();

        void Add(string key, string label)
        {
            var value = ReadBoardFanTemperature(key);
            if (value.HasValue)
            {
                result.Add(new BoardFanTemperatureSource(key, label, value.Value));
            }
        }

        Add("CPU", "CPU");
        Add("GPU", "GPU");
        Add("MB", "Motherboard");
        return result;
    }

    /// <summary>
    /// Channels without a source combo are ignored. A blank source key falls back to CPU for
    /// selection only; `ch.TemperatureSourceKey` itself is not changed here.
    /// </summary>
    private void RefreshBoardFanTemperatureSources(BoardFanChannel ch)
    {
        if (ch.TemperatureSourceCombo == null) return;
        var sources = GetAvailableBoardFanTemperatureSources();
        var wanted = string.IsNullOrWhiteSpace(ch.TemperatureSourceKey) ? "CPU" : ch.TemperatureSourceKey;

        // Only the ordered key sequence is compared. Readings are not kept on the items, so equal
        // keys mean the list the user sees would be identical.
        bool unchanged = ch.TemperatureSourceCombo.Items.Count == sources.Count &&
            ch.TemperatureSourceCombo.Items.Cast<BoardFanTemperatureSource>().Select(x => x.Key).SequenceEqual(sources.Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
        // Replacing ItemsSource rebuilds the item list and can disturb the open combo, so it is
        // done only when the key sequence differs.
        if (!unchanged) ch.TemperatureSourceCombo.ItemsSource = sources;
        var wantedSource = sources.FirstOrDefault(x => x.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        if (wantedSource != null)
        {
            var selected = ch.TemperatureSourceCombo.SelectedItem as BoardFanTemperatureSource;
            // Selection is compared by key, not by reference, because the freshly built source
            // objects are new instances even when nothing changed.
            if (selected == null || !selected.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                ch.TemperatureSourceCombo.SelectedItem = wantedSource;
        }
        else if (ch.TemperatureSourceCombo.SelectedItem != null)
        {
            ch.TemperatureSourceCombo.SelectedItem = null;
        }
    }

    /// <summary>
    /// Joins the hardware identifier and control sensor identifier with '|', giving a key that
    /// stays stable across runs for the same channel.
    /// </summary>
    private static string BoardFanStateKey(BoardFanChannel ch)
    {
        return $"{ch.Hardware.Identifier}|{ch.Control.Identifier}";
    }

    /// <summary>
    /// A missing file, unreadable JSON or any IO error all leave an empty dictionary, so later
    /// lookups never see a null map.
    /// </summary>
    private void LoadBoardFanStates()
    {
        try
        {
            if (!File.Exists(BoardFanStateFilePath))
            {
                _savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            var json = File.ReadAllText(BoardFanStateFilePath);
            // A file containing JSON null deserializes to null and is replaced by an empty map.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, BoardFanSavedState>>(json) ?? new Dictionary<string, BoardFanSavedState>();
            // Rewrapped because the deserializer builds a default, case-sensitive dictionary,
            // while keys must match regardless of case.
            _savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            _savedBoardFanStates = new Dictionary<string, BoardFanSavedState>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Does nothing while a restore is running or before initialization finishes. That stops
    /// half-applied or default control values from overwriting the file.
    /// </summary>
    private void SaveBoardFanStates()
    {
        if (_loadingBoardFanState || !_boardFansInitialized) return;
        try
        {
            // Only current channels' entries are replaced. Entries for channels absent this run
            // stay in the map and are written back, so their settings survive.
            foreach (var ch in _boardFanChannels)
            {
                // Curve takes precedence over Auto; with neither checked the mode is Manual.
                var mode = ch.Curve.IsChecked == true ? "Curve" : ch.Auto.IsChecked == true ? "Auto" : "Manual";
                _savedBoardFanStates[BoardFanStateKey(ch)] = new BoardFanSavedState
                {
                    Mode = mode,
                    ManualSpeedPercent = Math.Clamp((int)Math.Round(ch.Slider.Value), 0, 100),
                    CurveSpeeds = ch.Speeds.Select(v => Math.Clamp(v, 0, 100)).ToArray(),
                    TemperatureSourceKey = ch.TemperatureSourceKey
                };
            }

            var dir = Path.GetDirectoryName(BoardFanStateFilePath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(BoardFanStateFilePath, JsonSerializer.Serialize(_savedBoardFanStates, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Salvataggio stato board non critico: se la scrittura fallisce si ignora.
        }
    }

    private void ApplySavedBoardFanState(BoardFanChannel ch)
    {
        // Channels with no saved entry keep whatever state their card was created with.
        if (!_savedBoardFanStates.TryGetValue(BoardFanStateKey(ch), out var saved)) return;

        // Raised so that any save triggered while controls are being set returns early; `finally`
        // clears it even if applying throws.
        _loadingBoardFanState = true;
        try
        {
            // A curve array of any other length is ignored and the channel's current speeds stay
            // in place.
            if (saved.CurveSpeeds?.Length == 7)
            {
                for (int i = 0; i < 7; i++)
                {
                    ch.Speeds[i] = Math.Clamp(saved.CurveSpeeds[i], 0, 100);
                }
            }

            // The temperature source is restored only for channels classified as case fans. Other
            // kinds keep their default source.
            if (BoardFanKind(ch.Control.Name) == "CASE FAN" && !string.IsNullOrWhiteSpace(saved.TemperatureSourceKey))
            {
                ch.TemperatureSourceKey = saved.TemperatureSourceKey;
                RefreshBoardFanTemperatureSources(ch);
            }

            // Stored for every mode, so the slider already holds the saved value if the user later
            // switches to Manual.
            var manual = Math.Clamp(saved.ManualSpeedPercent, 0, 100);
            ch.Slider.Value = manual;
            ch.ManualInput.Text = manual.ToString(CultureInfo.InvariantCulture);

            // A missing or unrecognised mode lands in the default branch and the fan is returned
            // to Auto.
            switch (saved.Mode)
            {
                case "Curve":
                    ch.Auto.IsChecked = false;
                    ch.Curve.IsChecked = true;
                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = true;
                    ch.HeaderModeText.Text = "Curve";
                    ApplyBoardFanCurve(ch);
                    break;
                case "Manual":
                    ch.Curve.IsChecked = false;
                    ch.Auto.IsChecked = false;
                    ch.Slider.IsEnabled = true;
                    ch.ManualInput.IsEnabled = true;
                    ch.HeaderModeText.Text = "Manual";
                    ch.SpeedText.Text = $"{manual}%";
                    // The control can be null or reject the write; either way the failure is
                    // swallowed and the UI still shows the saved manual state.
                    try { ch.Control.Control?.SetSoftware(manual); } catch { }
                    break;
                default:
                    ch.Curve.IsChecked = false;
                    ch.Auto.IsChecked = true;
                    ch.Slider.IsEnabled = false;
                    ch.ManualInput.IsEnabled = false;
                    ch.Canvas.IsEnabled = false;
                    ch.HeaderModeText.Text = "Auto";
                    ch.SpeedText.Text = "Auto";
                    try { ch.Control.Control?.SetDefault(); } catch { }
                    break;
            }
        }
        finally
        {
            _loadingBoardFanState = false;
        }
    }

    /// <summary>
    /// The `used` set is rebuilt per hardware node, so a tach is never paired with a control on a
    /// different chip. A control with no matching tach still gets a channel, with Fan set to null.
    /// </summary>
    private void InitializeBoardFanControl()
    {
        LoadBoardFanStates();
        foreach (var hw in AllFanHardware().Where(h => !IsGpuHardware(h)))
        {
            // Tach and control sensors are paired within one chip, where their names and indexes
            // correspond.
            var fans = hw.Sensors.Where(s => s.SensorType == SensorType.Fan).ToList();
            var used = new HashSet<ISensor>();
            // Only control sensors exposing a Control object are listed, since channels without
            // one cannot be driven.
            foreach (var control in hw.Sensors.Where(s => s.SensorType == SensorType.Control && s.Control is not null))
            {
                var fan = MatchFanSensor(control, fans, used);
                if (fan != null) used.Add(fan);
                var ch = new BoardFanChannel { Hardware = hw, Fan = fan, Control = control };
                // The card numbers pumps and case fans by the channels listed before it, so the
                // channel is listed first.
                _boardFanChannels.Add(ch);
                BoardFanChannelsPanel.Children.Add(CreateBoardFanCard(ch));
                ApplySavedBoardFanState(ch);
            }
        }

        // Set only after every channel has been created and restored, which is what allows
        // `SaveBoardFanStates` to write from here on.
        _boardFansInitialized = true;
        _boardFanTimer.Tick += BoardFanTimer_Tick;
        _boardFanTimer.Start();
    }

    /// <summary>
    /// Uses a resource reference rather than a one-time value, so the property follows later
    /// changes to the resource under that key.
    /// </summary>
    private static void DynamicResource(FrameworkElement element, DependencyProperty property, string key) { element.SetResourceReference(property, key); }
}
