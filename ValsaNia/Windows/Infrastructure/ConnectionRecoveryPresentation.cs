using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// The Windows program's side of connection recovery (ValsaNia.Features ConnectionManager): keeps the latest recovery state per
/// component for the views, and tells the user which favourite devices moved to a new address.
/// </summary>
internal sealed class ConnectionRecoveryPresentation(IDispatcherService dispatcher) : IConnectionRecoveryPresentation
{
    private readonly Dictionary<string, ConnectionRecoveryState> _states = new();

    public event Action? Changed;

    public ConnectionRecoveryState? Find(string componentId) => _states.GetValueOrDefault(componentId);

    public void ShowRecovery(IAudioComponent component, ConnectionRecoveryState state)
    {
        _states[state.ComponentId] = state;
        Changed?.Invoke();
    }

    public void ClearRecovery(string componentId)
    {
        if (_states.Remove(componentId)) Changed?.Invoke();
    }

    public Task ShowAddressChangesAsync(IReadOnlyCollection<DeviceIpAddressChange> changes) =>
        dispatcher.InvokeAsync(() =>
        {
            MessageBox.Show(
                string.Join(Environment.NewLine, changes.Select(change => $"{change.Device.DisplayName}: {change.OldIpAddress} -> {change.NewIpAddress}")),
                "Device addresses changed", MessageBoxButton.OK, MessageBoxImage.Information);
        });
}
