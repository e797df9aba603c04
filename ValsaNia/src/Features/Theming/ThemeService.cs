/*
 * Switches the WPF application between dark and light looks by swapping one theme resource
 * dictionary, replacing the "AppLogoSource" resource with an SVG logo rendered for that theme and
 * setting each open window's title bar mode. The constructor reads the saved theme from user
 * settings and applies it; SetTheme then applies, saves, raises ThemeChanged and records a usage
 * event, in that order. ApplyTheme and UpdateLogoResource do nothing when Application.Current is
 * null. A registration class adds the service to the container.
 */
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Infrastructure;
using ValsaNia.Utilities;
using Microsoft.Extensions.DependencyInjection;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ValsaNia.Features.Theming;

internal class ThemeService : IThemeService
{
    private const string DarkLogoPackUri =
        "pack://application:,,,/Resources/valsania-logo-large-white.svg";
    private const string LightLogoPackUri =
        "pack://application:,,,/Resources/valsania-logo-large-black.svg";

    private static readonly string[] ThemeFileNames =
    [
        "DarkTheme.xaml",
        "LightTheme.xaml"
    ];

    private readonly IGeneralUserSettings _generalUserSettings;
    private readonly IUsageTelemetry _usageTelemetry;

    public ThemeMode CurrentTheme { get; private set; }

    public event EventHandler<ThemeMode>? ThemeChanged;

    public ThemeService(IGeneralUserSettings generalUserSettings, IUsageTelemetry usageTelemetry)
    {
        _generalUserSettings = generalUserSettings;
        _usageTelemetry = usageTelemetry;

        LoadAndApplySavedTheme();
        // The logo is set here too because a saved Dark theme skips ApplyTheme, which would
        // otherwise set it.
        UpdateLogoResource(CurrentTheme);
    }

    public void SetTheme(ThemeMode theme)
    {
        // Re-selecting the current theme returns early, so no reapply, save, event or telemetry
        // happens.
        if (CurrentTheme == theme)
            return;

        CurrentTheme = theme;
        ApplyTheme(theme);
        PersistTheme(theme);
        ThemeChanged?.Invoke(this, theme);
        _usageTelemetry.Track("settings",
                              "theme-changed",
                              theme.ToString());
    }

    private void LoadAndApplySavedTheme()
    {
        var savedTheme = _generalUserSettings.Theme;
        CurrentTheme = savedTheme;

        // A saved Dark theme swaps no dictionary and leaves title bars as they are; Light goes
        // through ApplyTheme.
        if (savedTheme != ThemeMode.Dark)
            ApplyTheme(savedTheme);
    }

    private void ApplyTheme(ThemeMode theme)
    {
        var app = Application.Current;
        if (app is null)
            return;

        var mergedDictionaries = app.Resources.MergedDictionaries;
        // Finds the old theme by the file name in its Source, whatever folder prefix it carries.
        var currentTheme = mergedDictionaries.FirstOrDefault(d =>
            d.Source is not null && IsThemeDictionary(d.Source));

        if (currentTheme is not null)
            mergedDictionaries.Remove(currentTheme);

        // Any value other than Light, including undefined enum values, falls back to the dark
        // file.
        var themeFileName = theme switch
        {
            ThemeMode.Dark => "Themes/DarkTheme.xaml",
            ThemeMode.Light => "Themes/LightTheme.xaml",
            _ => "Themes/DarkTheme.xaml"
        };

        var newTheme = new ResourceDictionary
        {
            Source = new Uri(themeFileName, UriKind.Relative)
        };
        // Index 0 puts the theme first, so merged dictionaries added later win lookups of the same
        // key.
        mergedDictionaries.Insert(0, newTheme);

        UpdateLogoResource(theme);
        ApplyTitleBarTheme(theme);
    }

    private static void UpdateLogoResource(ThemeMode theme)
    {
        var app = Application.Current;
        if (app is null)
            return;

        // Every non-Dark mode gets the black logo.
        var logoUri = theme == ThemeMode.Dark ? DarkLogoPackUri : LightLogoPackUri;
        app.Resources["AppLogoSource"] = LoadSvgAsDrawingImage(logoUri);
    }

    private static DrawingImage LoadSvgAsDrawingImage(string packUri)
    {
        var settings = new WpfDrawingSettings
        {
            IncludeRuntime = false,
            TextAsGeometry = false,
            OptimizePath = true
        };

        var reader = new FileSvgReader(settings, false);
        var streamInfo = Application.GetResourceStream(new Uri(packUri));

        using var stream = streamInfo.Stream;
        using var sr = new StreamReader(stream);
        var drawing = reader.Read(sr);
        var drawingImage = new DrawingImage(drawing);
        // Freezing makes the image read-only, so WPF can share it without change tracking.
        drawingImage.Freeze();
        return drawingImage;
    }

    private static void ApplyTitleBarTheme(ThemeMode theme)
    {
        var useDark = theme == ThemeMode.Dark;
        // Reached only from ApplyTheme, after it has checked Application.Current for null.
        foreach (Window window in Application.Current.Windows)
        {
            window.SetTitleBarDarkMode(useDark);
        }
    }

    private static bool IsThemeDictionary(Uri source)
    {
        var sourceString = source.OriginalString;
        // Case-insensitive substring test, so "Themes/DarkTheme.xaml" matches "DarkTheme.xaml".
        return ThemeFileNames.Any(name =>
            sourceString.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    private void PersistTheme(ThemeMode theme)
    {
        _generalUserSettings.Theme = theme;
    }
}

public class ThemingServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingletonWithPluginForwarding<IThemeService, ThemeService>();
    }
}
