using System.Windows;
using System.Windows.Controls;

namespace CpuTool
{
    /// <summary>
    /// A message box in the active skin. As a confirmation it adds a Cancel button, and only the
    /// main button sets Confirmed, so Cancel, Escape or any other close reads as a refusal.
    /// </summary>
    public sealed class ThemedMessageDialog : Window
    {
        public bool Confirmed { get; private set; }

        public ThemedMessageDialog(string title, string message, string buttonText, bool isConfirmation)
        {
            Title = title;
            Width = 460;
            // The height follows the message, which can be an exception text of any length.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ThemedChrome.MakeBorderless(this);

            TextBlock messageText = ThemedChrome.CreateText(message, "HdtTextBrush");
            messageText.Margin = new Thickness(0, 18, 0, 22);

            Button mainButton = ThemedChrome.CreateButton(buttonText);
            mainButton.IsDefault = true;
            mainButton.Click += (_, _) =>
            {
                Confirmed = true;
                Close();
            };

            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            buttons.Children.Add(mainButton);

            if (isConfirmation)
            {
                Button cancelButton = ThemedChrome.CreateButton("Cancel");
                cancelButton.Margin = new Thickness(12, 0, 0, 0);
                cancelButton.Click += (_, _) => Close();
                buttons.Children.Add(cancelButton);
            }

            StackPanel panel = new();
            panel.Children.Add(ThemedChrome.CreateTitle(this, title));
            panel.Children.Add(messageText);
            panel.Children.Add(buttons);

            Content = ThemedChrome.CreateShell(panel);
        }
    }
}
