using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace ValsaNia.Contracts.Features.ApplicationFeatures
{
    /// <summary>
    /// The main-window service the settings model calls once the browser sign-in is done (the WPF program's
    /// IMainWindowStub; the desktop program has none, so the plug-in brings its own). Only Show is used here.
    /// </summary>
    internal interface IMainWindowStub
    {
        void Show();
    }
}

namespace ValsaNia.SpotifyPlugin.Avalonia
{
    using ValsaNia.Contracts.Features.ApplicationFeatures;

    /// <summary>Brings the desktop program's main window to the front.</summary>
    internal sealed class AvaloniaMainWindowStub : IMainWindowStub
    {
        public void Show()
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            window?.Show();
            window?.Activate();
        }
    }
}
