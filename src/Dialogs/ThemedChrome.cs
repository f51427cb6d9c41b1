using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CpuTool
{
    /// <summary>
    /// The frame, title and buttons the code-built windows share, so every one of them looks and
    /// drags the same way.
    /// </summary>
    internal static class ThemedChrome
    {
        /// <summary>
        /// WPF only accepts AllowsTransparency with WindowStyle.None, so the rounded Border from
        /// CreateShell stands in as the window frame.
        /// </summary>
        public static void MakeBorderless(Window window)
        {
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.AllowsTransparency = true;
            window.Background = Brushes.Transparent;

            // With no title bar there is no close button, so Escape closes. For a confirmation
            // that counts as a refusal.
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    window.Close();
            };
        }

        public static Border CreateShell(UIElement content)
        {
            Border shell = new()
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22),
                Child = content
            };
            // Resource references rather than fixed brushes, so a skin change while the window is
            // open recolours it. The skins copy the Hdt* brushes into the application resources,
            // which is where a window other than the main one finds them.
            shell.SetResourceReference(Border.BackgroundProperty, "HdtPanelBrush");
            shell.SetResourceReference(Border.BorderBrushProperty, "HdtSoftBorderBrush");
            return shell;
        }

        /// <summary>
        /// With no title bar, the title is what the window is dragged by.
        /// </summary>
        public static TextBlock CreateTitle(Window window, string text)
        {
            TextBlock title = new()
            {
                Text = text,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                // A TextBlock only hit-tests where it paints, so the transparent background makes
                // its whole strip grab the mouse, not just the glyphs.
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeAll
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "HdtRedBrush");

            title.MouseLeftButtonDown += (_, e) =>
            {
                // A maximized window has nowhere to move, and dragging it would snap it back to
                // its normal size.
                if (e.ButtonState == MouseButtonState.Pressed && window.WindowState == WindowState.Normal)
                    window.DragMove();
            };
            return title;
        }

        public static TextBlock CreateText(string text, string brushKey)
        {
            TextBlock block = new()
            {
                Text = text,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return block;
        }

        public static Button CreateButton(string text)
        {
            Button button = new()
            {
                Content = text,
                MinWidth = 110,
                Height = 32,
                Padding = new Thickness(12, 0, 12, 0),
                FontWeight = FontWeights.Bold
            };
            button.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
            button.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");
            // A reference, unlike the FindResource the main window uses, leaves the default look
            // in place when the application has no GrayButtonStyle instead of throwing.
            button.SetResourceReference(FrameworkElement.StyleProperty, "GrayButtonStyle");
            return button;
        }
    }
}
