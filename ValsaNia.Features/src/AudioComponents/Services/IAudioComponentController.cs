/*
 * Controls one audio component type: exposes its active component, one of four connection states
 * and the selected id, and offers calls to activate, cancel activation, suspend, attach, restore,
 * report read failures and list selectable component registrations.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

public enum AudioComponentControlState
{
    NotConfigured,
    Connecting,
    Connected,
    Disconnected
}

public interface IAudioComponentController
{
    IAudioComponent ActiveComponent { get; }
    AudioComponentControlState State { get; }

    AudioComponentType ComponentType { get; }

    Task Activate();

    Task CancelActivationAsync();

    string SelectedComponentId { get; }

    void Suspend();
    Task AttachToComponent(string componentId);
    /// <summary>
    /// The fallback id is optional and defaults to null, so callers may restore without naming one.
    /// </summary>
    Task RestoreAsync(string? fallbackComponentId = null);
    Task RestoreSelectionAsync(string componentId);
    Task ReportReadFailureAsync(Exception error);
    AudioComponentRegistration[] GetSelectableComponents();
}
