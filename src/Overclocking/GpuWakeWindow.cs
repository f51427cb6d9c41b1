using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CpuTool;
using CpuTool.Tools.GpuStress;

namespace HDTLite.Overclocking
{
    /// <summary>
    /// Puts the lightest Direct3D 11 load on the GPU while it is open, so an idle GPU wakes up and
    /// reports real clocks, and shows the live GPU load meanwhile.
    /// </summary>
    public sealed class GpuWakeWindow : Window
    {
        // Enough pixels for the driver to see real work, far fewer than the stress test draws.
        private const int LoadWidth = 640;
        private const int LoadHeight = 360;

        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock _loadText;
        private readonly TextBlock _statusText;
        private GpuLoadRenderer? _renderer;

        /// <summary>
        /// Set after construction; read on every tick, so the load shown is always the current
        /// one. Null or a negative value (no reading yet) shows a dash.
        /// </summary>
        public Func<double>? GetGpuLoad { get; set; }

        /// <param name="skinName">Not needed for the colours: the skin's Hdt* resources already
        /// reach this window and follow a skin change while it is open.</param>
        public GpuWakeWindow(string skinName)
        {
            Title = "GPU Wake";
            Width = 340;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ThemedChrome.MakeBorderless(this);

            _statusText = ThemedChrome.CreateText("Starting a light GPU load...", "HdtMutedTextBrush");
            _statusText.Margin = new Thickness(0, 12, 0, 12);

            TextBlock loadLabel = ThemedChrome.CreateText("GPU Load", "HdtTextBrush");

            // The wake accent each skin defines for the main window's wake button.
            _loadText = ThemedChrome.CreateText("-", "HdtWakeButtonBrush");
            _loadText.FontSize = 32;
            _loadText.FontWeight = FontWeights.Bold;
            _loadText.Margin = new Thickness(0, 0, 0, 18);

            Button closeButton = ThemedChrome.CreateButton("Close");
            closeButton.IsDefault = true;
            closeButton.HorizontalAlignment = HorizontalAlignment.Center;
            closeButton.Click += (_, _) => Close();

            StackPanel panel = new();
            panel.Children.Add(ThemedChrome.CreateTitle(this, Title));
            panel.Children.Add(_statusText);
            panel.Children.Add(loadLabel);
            panel.Children.Add(_loadText);
            panel.Children.Add(closeButton);

            Content = ThemedChrome.CreateShell(panel);

            _timer.Tick += (_, _) => ShowLoad();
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
                _renderer = new GpuLoadRenderer(LoadWidth, LoadHeight, GpuStressLevel.Low);
                _statusText.Text = "A light Direct3D 11 load is keeping the GPU awake.";
            }
            catch (Exception ex)
            {
                _statusText.Text = "Direct3D 11 could not start: " + ex.Message;
                _statusText.SetResourceReference(TextBlock.ForegroundProperty, "HdtRedBrush");
            }

            _timer.Start();
            ShowLoad();
        }

        private void ShowLoad()
        {
            double load = GetGpuLoad?.Invoke() ?? -1;
            _loadText.Text = load < 0 ? "-" : $"{load:0} %";
        }
    }
}
