using Avalonia.Controls;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.MediaBrowser;
using ValsaNia.Features.MediaBrowser.UI;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

/// <summary>
/// The Avalonia edition of the Media Browser, loaded by the desktop program from Plugins/MediaBrowserPlugin.
/// </summary>
public sealed class MediaBrowserPlugin : MediaBrowserPluginBase<Control>
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Mac;

    protected override void ConfigurePresentation(IServiceCollection services) =>
        services.AddSingleton<MediaBrowserUiServices<IImage, IBrush>, AvaloniaMediaBrowserUiServices>();

    protected override Control CreateView(IServiceProvider services) => new MediaBrowserView(services);
}
