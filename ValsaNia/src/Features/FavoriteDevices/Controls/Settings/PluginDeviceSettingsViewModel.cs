/*
 * Runs the settings session for one audio component. Load releases any previous session, acquires
 * the component under a fresh consumer name, waits for it to connect, finds its device-settings
 * capability and fills Groups from it. Apply writes one group's editable values and then refreshes
 * that group. Close cancels running work, releases the component and clears all state. Each Load
 * stores a new cancellation source in _lifetime, and async work checks that its own source is
 * still current before it resets shared state, so a stale call that finishes late cannot clear the
 * busy flag of a newer session.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;


namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;


internal sealed class PluginDeviceSettingsViewModel
	:
        BaseViewModel
	{
    private readonly IAudioComponentManager _manager;
    private readonly IAudioComponentRegistry _registry;
    private readonly IAudioComponentCapabilitiesResolver _capabilities;
    private readonly IExternalUrlService? _externalUrls;
    /// <summary>
    /// Replaced on every Load and set to null by Close; the identity of this object marks which
    /// session is current.
    /// </summary>
    private System.Threading.CancellationTokenSource? _lifetime;
    private string? _deviceId;
    /// <summary>
    /// Set only after acquisition succeeds, so Close releases only a component that was actually
    /// acquired.
    /// </summary>
    private string? _consumer;
    private IDeviceSettingsCapability? _capability;
    private string _message;
    private bool _busy;

    public PluginDeviceSettingsViewModel(
        IAudioComponentManager manager,
        IAudioComponentRegistry registry,
        IAudioComponentCapabilitiesResolver resolver,
        IExternalUrlService? externalUrls = null)
        {
        _manager = manager;
        _registry = registry;
        _capabilities = resolver;
        _externalUrls = externalUrls;
        _message = string.Empty;
        Groups = new ObservableCollection<PluginDeviceSettingsGroupViewModel>();
        }


    public ObservableCollection<PluginDeviceSettingsGroupViewModel> Groups { get; }

    public string Message
        {
        get => _message;
        private set
            {
            SetField(ref _message, value);
            OnPropertyChanged(nameof(IsAvailable));
            }
        }

    public bool IsBusy
        {
        get => _busy;
        private set
            {
            SetField(ref _busy, value);
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(IsAvailable));
            CommandManager.InvalidateRequerySuggested();
            }
        }

    /// <summary>
    /// The panel shows when there is a capability, a running operation, or a message; a device with
    /// no settings capability and no error leaves it hidden.
    /// </summary>
    public bool IsAvailable => _capability is not null || IsBusy || Message.Length > 0;

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// A new command is built on each read; its CanExecute is re-queried because the IsBusy setter
    /// calls InvalidateRequerySuggested.
    /// </summary>
    public ICommand ReloadCommand
        => new AsyncRelayCommand(
            Reload,
            () => !IsBusy && _deviceId is not null);


    public async Task Load(string deviceId)
        {
        Close();

        // Keeping a local copy lets this call tell later whether a newer Load or a Close has
        // replaced it.
        var lifetime = _lifetime = new System.Threading.CancellationTokenSource();

        var registration = _registry.FindRegistrationById(deviceId);
        // For an unknown device the method returns with _deviceId still null and nothing busy,
        // which also disables Reload.
        if (registration is null)
            {
            return;
            }

        _deviceId = deviceId;
        var consumer = $"DeviceSettings:{Guid.NewGuid():N}";

        IsBusy = true;

        try
            {
            var component = await _manager.AcquireAsync(registration, consumer);

            // If Close or a newer Load ran during the acquisition, _consumer was never set and
            // nothing else would release this consumer, so it is released here.
            if (lifetime.IsCancellationRequested)
                {
                _manager.Release(deviceId, consumer);
                return;
                }

            _consumer = consumer;

            // Waits up to 100 polls of 100 ms, about 10 seconds, for the component to leave
            // Connecting; after that it reads settings anyway.
            for (var attempt = 0; component.Status is AudioComponentStatus.Connecting && attempt < 100; attempt++)
                {
                await Task.Delay(100, lifetime.Token);
                }

            // Only the first matching capability is used; if there is none, Read does nothing and
            // no groups appear.
            _capability = _capabilities
                .GetCapabilitiesFor(component)
                .OfType<IDeviceSettingsCapability>()
                .FirstOrDefault();

            await Read(lifetime.Token);
            }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
        catch (Exception exception)
            {
            // Failures from a session that has already ended are dropped; any other failure,
            // including the offline error from Read, becomes the Message.
            if (!lifetime.IsCancellationRequested)
                {
                Message = "Could not load device settings. " + exception.Message;
                }
            }
        finally
            {
            // Only the current session clears the busy flag; a newer Load has already set it to
            // true and must keep it.
            if (ReferenceEquals(_lifetime, lifetime))
                {
                IsBusy = false;
                }
            }
        }


    public void Close()
        {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;

        // Both values are required because Load sets _deviceId before _consumer, so a failed
        // acquisition leaves only _deviceId set.
        if (_consumer is not null && _deviceId is not null)
            {
            _manager.Release(_deviceId, _consumer);
            }

        _consumer = null;
        _deviceId = null;
        _capability = null;

        // Drop credentials as soon as the window closes so a later (stray) render of a
        // secret field cannot leak the previous connection's values.
        foreach (var field in Groups.SelectMany(g => g.Fields).Where(f => f.IsSecret))
            {
            field.Value = string.Empty;
            }

        Groups.Clear();
        Message = string.Empty;
        IsBusy = false;
        }


    private async Task Read(System.Threading.CancellationToken token)
        {
        if (_capability is null)
            {
            return;
            }

        // An offline capability is reported by throwing, and Load's catch turns that into a
        // Message.
        if (!_capability.CapabilityEnabled)
            {
            throw new InvalidOperationException("The device is offline. Reconnect and reload its settings.");
            }

        var groups = await _capability.GetSettings(token);
        token.ThrowIfCancellationRequested();

        // Groups are replaced only after the results arrive and the token is still live, so a
        // cancelled read leaves the old groups in place.
        Groups.Clear();

        foreach (var group in groups)
            {
            Groups.Add(new PluginDeviceSettingsGroupViewModel(group, this));
            }
        }


    private async Task Reload()
        {
        if (_deviceId is not null)
            {
            // Reload runs a full Load: it releases the component, reacquires it under a new
            // consumer name and discards any unsaved drafts.
            await Load(_deviceId);
            }
        }


    internal async Task Apply(PluginDeviceSettingsGroupViewModel group)
        {
        // Apply does nothing unless the session is open, idle and has a capability.
        if (IsBusy || _capability is null || _lifetime is null)
            {
            return;
            }

        // These captures keep using the original session's token and capability even if Close or
        // Load changes the fields during an await.
        var lifetime = _lifetime;
        var token = lifetime.Token;
        var capability = _capability;

        // Information and Link fields are read-only and are left out of the payload.
        var values = group.Fields
            .Where(field => !field.IsReadOnly)
            .ToDictionary(
                field => field.Id,
                field => field.Value);

        IsBusy = true;
        Message = string.Empty;

        try
            {
            var result = await capability.ApplySettings(group.Id, values, token);
            token.ThrowIfCancellationRequested();

            if (result.ReconnectRequired)
                {
                // When the device asks to reconnect, all groups are cleared and the user has to
                // reload.
                Groups.Clear();
                }
            else
                {
                var groups = await capability.GetSettings(token);
                token.ThrowIfCancellationRequested();

                // The refreshed group replaces the old one at the same index, or is removed if the
                // device no longer reports it; if the group has already left Groups, the refreshed
                // data is discarded.
                var index = Groups.IndexOf(group);
                if (index >= 0)
                    {
                    var updated = groups.FirstOrDefault(candidate => candidate.Id == group.Id);
                    if (updated is null)
                        {
                        Groups.RemoveAt(index);
                        }
                    else
                        {
                        Groups[index] = new PluginDeviceSettingsGroupViewModel(updated, this);
                        }
                    }
                }

            // The result's message is shown in both branches.
            Message = result.Message;
            }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        catch (Exception exception)
            {
            if (!token.IsCancellationRequested)
                {
                Message = "Could not save settings. " + exception.Message;
                }
            }
        finally
            {
            // The apply payload can include credentials; scrub the secret drafts now the
            // write completed or failed so the password does not outlive the save.
            foreach (var field in group.Fields.Where(f => f.IsSecret))
                {
                field.Value = string.Empty;
                }

            // As in Load, a session that has been replaced leaves the newer session's busy flag
            // alone.
            if (ReferenceEquals(_lifetime, lifetime))
                {
                IsBusy = false;
                }
            }
        }


    internal void OpenLink(string value)
        {
        // These target URLs come from untrusted device settings — allow only
        // credential-free http(s) URLs through the shell opener.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" &&
            uri.UserInfo.Length == 0)
            {
            // Nothing opens when no URL service was supplied.
            _externalUrls?.OpenUrl(uri);
            }
        }
	}
