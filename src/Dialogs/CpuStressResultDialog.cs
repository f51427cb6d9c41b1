using System.Windows;
using System.Windows.Controls;

namespace CpuTool
{
    /// <summary>
    /// Reports how a CPU stress run ended: completed on its own or stopped by the user, which
    /// mode ran, and for how long.
    /// </summary>
    public sealed class CpuStressResultDialog : Window
    {
        public CpuStressResultDialog(bool stopped, bool extremeMode, TimeSpan duration)
        {
            string mode = extremeMode ? "extreme" : "standard";
            string outcome = stopped ? "was stopped" : "completed";

            Title = stopped ? "CPU Stress Test Stopped" : "CPU Stress Test Completed";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ThemedChrome.MakeBorderless(this);

            TextBlock messageText = ThemedChrome.CreateText($"The {mode} CPU stress test {outcome}.", "HdtTextBrush");
            messageText.Margin = new Thickness(0, 18, 0, 6);

            // Same format as the main window's stress timer, so both show the same time.
            TextBlock durationText = ThemedChrome.CreateText("Duration: " + duration.ToString(@"hh\:mm\:ss"), "HdtValueTextBrush");
            durationText.FontWeight = FontWeights.Bold;
            durationText.Margin = new Thickness(0, 0, 0, 22);

            Button okButton = ThemedChrome.CreateButton("OK");
            okButton.IsDefault = true;
            okButton.HorizontalAlignment = HorizontalAlignment.Center;
            okButton.Click += (_, _) => Close();

            StackPanel panel = new();
            panel.Children.Add(ThemedChrome.CreateTitle(this, Title));
            panel.Children.Add(messageText);
            panel.Children.Add(durationText);
            panel.Children.Add(okButton);

            Content = ThemedChrome.CreateShell(panel);
        }
    }
}
