using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValsaNia.Features.VolumeOverlay.Controls;

/// <summary>
/// The on-screen overlay of the volume overlay feature: a borderless, topmost box near the bottom of the screen
/// that shows the new volume (or the newly controlled component) and hides itself after two seconds.
/// </summary>
internal class VolumeOverlayWindow : Window
{
    private readonly TextBlock _title = new() { FontSize = 28, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _subtitle = new() { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.8 };
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public VolumeOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var box = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(24, 12, 24, 12),
            MinWidth = 220,
            Child = new StackPanel { Children = { _title, _subtitle } },
        };
        TextElement.SetForeground(box, Brushes.White);
        Content = box;
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            Hide();
        };
    }

    public void ShowVolume(double? decibel, bool isMuted, string brand, string model) =>
        Dispatcher.Invoke(() => Present(isMuted ? "Muted" : decibel is { } db ? $"{db:0.0} dB" : "--", $"{brand} {model}".Trim()));

    public void ShowComponentChanged(string componentType, string brand, string model) =>
        Dispatcher.Invoke(() => Present($"{brand} {model}".Trim(), componentType));

    private void Present(string title, string subtitle)
    {
        _title.Text = title;
        _subtitle.Text = subtitle;
        Show();
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 80;
        _hideTimer.Stop();
        _hideTimer.Start();
    }
}
