using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CpuTool.Tools.GpuStress
{
    /// <summary>
    /// Runs the Direct3D 11 load for the chosen time and shows the elapsed time with the GPU and
    /// CPU readings. It closes itself when the time is up, and closing it ends the load.
    /// </summary>
    public sealed class GpuStressWindow : Window
    {
        private readonly int _width;
        private readonly int _height;
        private readonly GpuStressLevel _level;
        private readonly TimeSpan _duration;
        private readonly Func<Dictionary<string, double>> _gpuSensors;
        private readonly Func<Dictionary<string, double>> _cpuSensors;

        private readonly Stopwatch _elapsed = new();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock _timeText;
        private readonly TextBlock _statusText;
        private readonly StackPanel _gpuReadings = new();
        private readonly StackPanel _cpuReadings = new();
        private GpuLoadRenderer? _renderer;

        public GpuStressWindow(
            int width,
            int height,
            GpuStressLevel level,
            bool fullscreen,
            int durationSeconds,
            Func<Dictionary<string, double>> gpuSensors,
            Func<Dictionary<string, double>> cpuSensors)
        {
            _width = width;
            _height = height;
            _level = level;
            _duration = TimeSpan.FromSeconds(durationSeconds);
            _gpuSensors = gpuSensors;
            _cpuSensors = cpuSensors;

            // The panel calls Low "Light", so the title uses the name the user picked.
            string levelName = level == GpuStressLevel.Low ? "Light" : level.ToString();
            Title = "GPU Stress Test - " + levelName;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ThemedChrome.MakeBorderless(this);

            // Borderless and maximized covers the taskbar too, which is the fullscreen look.
            if (fullscreen)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                Width = width;
                Height = height;
            }

            _timeText = ThemedChrome.CreateText("", "HdtValueTextBrush");
            _timeText.FontSize = 28;
            _timeText.FontWeight = FontWeights.Bold;
            _timeText.Margin = new Thickness(0, 14, 0, 4);

            _statusText = ThemedChrome.CreateText("Starting Direct3D 11...", "HdtMutedTextBrush");

            Grid readings = new()
            {
                Margin = new Thickness(0, 22, 0, 22),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            readings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            readings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            readings.Children.Add(CreateReadingsColumn("GPU", _gpuReadings, 0));
            readings.Children.Add(CreateReadingsColumn("CPU", _cpuReadings, 1));

            Button stopButton = ThemedChrome.CreateButton("Stop");
            stopButton.HorizontalAlignment = HorizontalAlignment.Center;
            stopButton.Click += (_, _) => Close();

            // Centred, so with a window larger than the screen the readings and Stop button stay in
            // view.
            StackPanel panel = new()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(ThemedChrome.CreateTitle(this, Title));
            panel.Children.Add(_timeText);
            panel.Children.Add(_statusText);
            panel.Children.Add(readings);
            panel.Children.Add(stopButton);

            Content = ThemedChrome.CreateShell(panel);

            _timer.Tick += (_, _) => Refresh();
            // ContentRendered rather than Loaded, so the window is on screen before device
            // creation and shader compilation hold up the UI thread.
            ContentRendered += (_, _) => StartLoad();
            Closed += (_, _) =>
            {
                _timer.Stop();
                _renderer?.Dispose();
                _renderer = null;
            };
        }

        private void StartLoad()
        {
            try
            {
                _renderer = new GpuLoadRenderer(_width, _height, _level);
                _statusText.Text = $"Rendering {_width} x {_height} with Direct3D 11";
            }
            catch (Exception ex)
            {
                // The readings and time still run, so the window shows why the GPU stays idle
                // instead of closing without a word.
                _statusText.Text = "Direct3D 11 could not start: " + ex.Message;
                _statusText.SetResourceReference(TextBlock.ForegroundProperty, "HdtRedBrush");
            }

            _elapsed.Start();
            _timer.Start();
            Refresh();
        }

        private void Refresh()
        {
            TimeSpan elapsed = _elapsed.Elapsed;

            // The timer ticks once a second, so the window closes at most a second late.
            if (elapsed >= _duration)
            {
                Close();
                return;
            }

            _timeText.Text = elapsed.ToString(@"hh\:mm\:ss") + " / " + _duration.ToString(@"hh\:mm\:ss");
            ShowReadings(_gpuReadings, _gpuSensors());
            ShowReadings(_cpuReadings, _cpuSensors());
        }

        private static StackPanel CreateReadingsColumn(string header, StackPanel rows, int column)
        {
            TextBlock headerText = ThemedChrome.CreateText(header, "HdtRedBrush");
            headerText.FontWeight = FontWeights.Bold;
            headerText.Margin = new Thickness(0, 0, 0, 6);

            StackPanel columnPanel = new() { Margin = new Thickness(12, 0, 12, 0) };
            columnPanel.Children.Add(headerText);
            columnPanel.Children.Add(rows);
            Grid.SetColumn(columnPanel, column);
            return columnPanel;
        }

        /// <summary>
        /// Rebuilt on every tick, because the main window leaves out readings that are zero, so
        /// the set of keys can change from one second to the next.
        /// </summary>
        private static void ShowReadings(StackPanel rows, Dictionary<string, double> readings)
        {
            rows.Children.Clear();

            foreach (KeyValuePair<string, double> reading in readings)
            {
                TextBlock nameText = ThemedChrome.CreateText(reading.Key, "HdtMutedTextBrush");
                nameText.TextAlignment = TextAlignment.Left;

                TextBlock valueText = ThemedChrome.CreateText(FormatReading(reading.Key, reading.Value), "HdtValueTextBrush");
                valueText.FontWeight = FontWeights.Bold;
                Grid.SetColumn(valueText, 1);

                Grid row = new() { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(nameText);
                row.Children.Add(valueText);
                rows.Children.Add(row);
            }
        }

        /// <summary>
        /// The unit follows from the key names the main window uses, such as "GPU Core Temp",
        /// "GPU Hot Spot", "CPU Load", "GPU Power", "CPU Clock" and "GPU Fan".
        /// </summary>
        private static string FormatReading(string name, double value)
        {
            return name switch
            {
                _ when name.Contains("Temp") || name.Contains("Hot Spot") => $"{value:0} °C",
                _ when name.Contains("Load") => $"{value:0} %",
                _ when name.Contains("Power") => $"{value:0.0} W",
                _ when name.Contains("Clock") => $"{value:0} MHz",
                _ when name.Contains("Fan") => $"{value:0} RPM",
                _ => $"{value:0.#}"
            };
        }
    }
}
