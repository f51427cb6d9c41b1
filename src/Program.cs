using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CpuTool;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // The application must exist before the window: ApplySkin writes its resources.
        Application application = new();

        // The Trademarks and Support windows are separate windows that look this style up, so it
        // has to be an application resource.
        Style grayButtonStyle = new(typeof(Button));
        grayButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(60, 60, 60))));
        grayButtonStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        grayButtonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(110, 110, 110))));
        application.Resources["GrayButtonStyle"] = grayButtonStyle;

        application.Run(new MainWindow());
    }
}
