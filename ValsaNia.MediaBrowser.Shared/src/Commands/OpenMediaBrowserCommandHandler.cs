/*
 * Handles the open-media-browser command by showing the media browser presentation on the
 * dispatcher.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using System.Threading.Tasks;

namespace ValsaNia.Features.MediaBrowser.Commands;

/// <summary>
/// Handles the execution of the <see cref="OpenMediaBrowserCommand"/>.
/// </summary>
internal class OpenMediaBrowserCommandHandler :
    ICommandHandler<OpenMediaBrowserCommand>
{
    private readonly IMediaBrowserPresentation _modeRegistry;
    private readonly IDispatcherService _dispatcherService;

    public OpenMediaBrowserCommandHandler(IMediaBrowserPresentation modeRegistry,
        IDispatcherService dispatcherService)
    {
        _modeRegistry = modeRegistry;
        _dispatcherService = dispatcherService;
    }

    public async Task<IOperationResult?> Handle(ValsaNia.Features.MediaBrowser.Commands.OpenMediaBrowserCommand browserCommand)
    {
        // Show is marshalled through the dispatcher service and awaited, so the handler completes
        // only after that call has run.
        await _dispatcherService.InvokeAsync(() =>
        {
            _modeRegistry.Show();
        });
        
        // Null is returned as the operation result; the command reports no outcome beyond showing
        // the browser.
        return null;
    }
}
