using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Theming;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Reports the theme the window actually shows (the system's when following it) and applies a
/// chosen one. Work on the application runs on the UI thread.
/// </summary>
internal sealed class DesktopThemeService : IThemeService
{
    private readonly IGeneralUserSettings settings;

    public DesktopThemeService(IGeneralUserSettings settings)
    {
        this.settings = settings;
        if (Application.Current is { } application)
            Dispatcher.UIThread.Post(() => application.ActualThemeVariantChanged += (_, _) => ThemeChanged?.Invoke(this, Read()));
    }

    public event EventHandler<ThemeMode>? ThemeChanged;

    public ThemeMode CurrentTheme => Application.Current is null ? ThemeMode.Dark
        : Dispatcher.UIThread.CheckAccess() ? Read() : Dispatcher.UIThread.Invoke(Read);

    private static ThemeMode Read() => Application.Current?.ActualThemeVariant == ThemeVariant.Light ? ThemeMode.Light : ThemeMode.Dark;

    public void SetTheme(ThemeMode theme)
    {
        settings.Theme = theme;
        if (Application.Current is { } application)
            Dispatcher.UIThread.Post(() => application.RequestedThemeVariant = theme switch
            {
                ThemeMode.Light => ThemeVariant.Light,
                ThemeMode.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            });
        ThemeChanged?.Invoke(this, theme);
    }
}
