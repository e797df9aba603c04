/*
 * Feature that, on activation or deactivation, registers or unregisters the overview presentation
 * by running that call through the dispatcher service. The plugin base resolves it as a singleton
 * and onboards it with the feature manager.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.SystemOverviewPlugin;

internal sealed class SystemOverviewFeature : IFeature
{
    private readonly ISystemOverviewPresentation presentation;
    private readonly IDispatcherService dispatcher;

    public SystemOverviewFeature(ISystemOverviewPresentation presentation, IDispatcherService dispatcher)
    {
        this.presentation = presentation;
        this.dispatcher = dispatcher;
    }

    public string DisplayName => "System Overview";

    public Task ActivateAsync() =>
        dispatcher.InvokeAsync(presentation.Register);

    public Task DeactivateAsync() =>
        dispatcher.InvokeAsync(presentation.Unregister);
}
