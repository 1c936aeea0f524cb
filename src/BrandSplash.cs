/*
 * A borderless, fixed-size dark window centred on screen, holding a bold title, a status line and
 * a progress bar that runs from 0 to 100.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelraRen;

/// <summary>
/// The start-up splash: App.OnStartup shows it and reports each step until the main window is up.
/// </summary>
public sealed class BrandSplash : Window
{
    private readonly TextBlock message = new() { Margin = new Thickness(0, 14, 0, 8) };
    private readonly ProgressBar progress = new() { Height = 10, Maximum = 100 };

    public BrandSplash()
    {
        Title = "ObsaRa"; Width = 460; Height = 170; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = new SolidColorBrush(Color.FromRgb(17, 19, 21));
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "ObsaRa • Studio", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        message.Foreground = Brushes.LightGray;
        panel.Children.Add(message);
        panel.Children.Add(progress);
        Content = panel;
    }

    /// <summary>
    /// Both controls are WPF elements, so Report must run on the window's UI thread; a percent
    /// outside 0–100 is coerced into the bar's range.
    /// </summary>
    public void Report(int percent, string text) { progress.Value = percent; message.Text = text; }
}
