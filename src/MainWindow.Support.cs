/*
 * Builds a borderless, rounded modal support dialog in code and shows it over the main window.
 * Colors come from dynamic resource references, so they follow whatever brushes those keys resolve
 * to. The hyperlink's navigation is routed to a handler that opens the address with the system's
 * default handler. License_Click passes a fixed title and license text to ShowHdtInfoWindow.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace CpuTool
{
    public partial class MainWindow
    {
private void ShowSupportProjectWindow()
{
    // WPF allows AllowsTransparency only with WindowStyle.None. The transparent background lets
    // the Border's rounded corners show instead of a rectangular window. Owner gives CenterOwner
    // its reference window and keeps the dialog above it.
    Window dialog = new()
    {
        Width = 520,
        Height = 360,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        WindowStyle = WindowStyle.None,
        ResizeMode = ResizeMode.NoResize,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        Owner = this
    };

    Border shell = new()
    {
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(22)
    };
    // SetResourceReference is a dynamic lookup: the brush updates if the resource under that key
    // is replaced later. If the key is not found, the property keeps its default instead of
    // throwing.
    shell.SetResourceReference(Border.BackgroundProperty, "HdtPanelBrush");
    shell.SetResourceReference(Border.BorderBrushProperty, "HdtSoftBorderBrush");

    StackPanel panel = new()
    {
        VerticalAlignment = VerticalAlignment.Center
    };

    TextBlock title = new()
    {
        Text = "Support the Project",
        FontSize = 18,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center
    };
    title.SetResourceReference(TextBlock.ForegroundProperty, "HdtRedBrush");

    TextBlock description = new()
    {
        Text =
            "HDT Lite is developed independently and made available completely free of charge.\n\n" +
            "The application contains no advertisements, no trackers, collects no user data and works entirely offline.\n\n" +
            "If you enjoy HDT Lite and would like to support its continued development, you can do so by buying me a coffee.",
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        FontSize = 16,
        LineHeight = 21,
        Margin = new Thickness(10, 20, 10, 18)
    };
    description.SetResourceReference(TextBlock.ForegroundProperty, "HdtTextBrush");

    TextBlock link = new()
    {
        FontSize = 14,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // A Hyperlink inside a plain Window does not navigate by itself; the RequestNavigate handler
    // attached below does the opening.
    Hyperlink hyperlink = new(new Run("Buy me a coffee"))
    {
        NavigateUri = new Uri("https://buycoffee.to/ixratro")
    };
    hyperlink.SetResourceReference(TextElement.ForegroundProperty, "HdtRedBrush");

    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
    link.Inlines.Add(hyperlink);

    Button okButton = new()
    {
        Content = "OK",
        Width = 110,
        Height = 32,
        Margin = new Thickness(0, 24, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        FontWeight = FontWeights.Bold
    };
    okButton.SetResourceReference(Control.ForegroundProperty, "HdtTextBrush");
    okButton.SetResourceReference(Control.BackgroundProperty, "HdtButtonBrush");
    // Unlike the dynamic references above, FindResource throws when the key cannot be found. The
    // Width, Height, Foreground and Background set directly on the button take precedence over
    // setters in this style.
    okButton.Style = (Style)FindResource("GrayButtonStyle");

    // Closing without setting DialogResult makes ShowDialog return false; the result is not read
    // here.
    okButton.Click += (_, _) =>
    {
        dialog.Close();
    };

    panel.Children.Add(title);
    panel.Children.Add(description);
    panel.Children.Add(link);
    panel.Children.Add(okButton);

    shell.Child = panel;
    dialog.Content = shell;

    // With WindowStyle.None there is no title bar or close button, so Escape and OK are the only
    // ways provided to dismiss the dialog. KeyDown reaches the window only if a focused child has
    // not already handled the key.
    dialog.KeyDown += (_, e) =>
    {
        if (e.Key == System.Windows.Input.Key.Escape)
            dialog.Close();
    };
    // Blocks until the dialog closes, keeping the main window disabled meanwhile.
    dialog.ShowDialog();
}

        /// <summary>
        /// UseShellExecute makes the operating system open the address with its registered handler.
        /// Without it, Process.Start would try to launch the address as an executable file.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });

            // Marks the event handled so no other handler attempts the navigation again.
            e.Handled = true;
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
       // In a verbatim string the doubled quotes become single quote characters, and the line
       // breaks are kept as written.
       ShowHdtInfoWindow("License", @"HDT Lite (Valrara Diagnostic Tool Lite)

Copyright © valrara 2026

LICENSE

All Rights Reserved.

HDT Lite is a hardware monitoring, diagnostic, stress testing and benchmarking application developed by valrara.

This software is provided free of charge for personal and evaluation purposes.

Unless explicitly permitted by the author, users may not:

• modify the software
• redistribute the software
• reverse engineer the software
• decompile the software
• create derivative works
• commercially resell the software

All rights not expressly granted remain reserved by the author.


DISCLAIMER

This software is provided ""as is"" without warranty of any kind, express or implied.

The author makes no guarantees regarding:
• compatibility
• stability
• accuracy
• performance
• fitness for a particular purpose

Hardware monitoring values may vary depending on hardware configuration, drivers, operating system behavior and hardware monitoring limitations.



DRIVER RECOMMENDATIONS

For optimal monitoring accuracy, hardware detection are strongly encouraged to install the latest available drivers before using HDT Lite.

This includes, but is not limited to:

• graphics drivers
• chipset drivers
• motherboard drivers
• Intel Management Engine components
• AMD chipset drivers
• laptop manufacturer system drivers

The author assumes no responsibility for:

• hardware damage
• overheating
• instability
• benchmark inaccuracies
• data loss
• system corruption
• component degradation
• or any other issues resulting from the use of this software.


THIRD-PARTY COMPONENTS

HDT Lite utilizes third-party open-source software components.

LibreHardwareMonitor

Copyright © LibreHardwareMonitor contributors

Licensed under the Mozilla Public License 2.0 (MPL-2.0)

LibreHardwareMonitor is used as a hardware communication and sensor acquisition layer for reading temperatures, voltages, clocks, power usage, fan speeds and other hardware telemetry.


TRADEMARKS

All product names, trademarks, logos and registered trademarks referenced within the software belong to their respective owners.

They are used strictly for identification, informational and compatibility purposes.


DEVELOPMENT

HDT Lite is an actively developed project.

Features, monitoring methods, benchmark workloads, interface elements and internal systems may change between software versions without prior notice.


AI ASSISTANCE

Parts of the application design, architecture, development workflow and implementation were created with the assistance of OpenAI ChatGPT.


CONTACT

Author: contact@author.example

Copyright © valrara 2026");
        }
    }
}
