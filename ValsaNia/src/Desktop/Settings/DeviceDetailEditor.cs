/*
 * Edits one favorite device in two ways. Name, host, MAC, volume limit, volume step and image are
 * written back through the favorites service as each accepted change arrives. Device-reported
 * setting groups are read from the device configuration and applied one group at a time. Open
 * creates a cancellation lifetime and starts a read, unless a group holds unapplied edits; Close
 * cancels that lifetime and blanks secret fields. The reading and applying flags lock the groups
 * and the commands that depend on them, so only one device operation runs at a time.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.FavoriteDevices.Controls.Settings;
using AudioType = ValsaNia.Contracts.Features.AudioComponents.AudioComponentType;
using ValsaNia.Presentation.Settings;

namespace ValsaNia.Desktop.Settings;

internal sealed class DeviceDetailEditor : SettingsViewModel
{
    private readonly IFavoriteDevicesService favorites;
    private readonly DeviceConfiguration configuration;
    private readonly DeviceArtworkService artwork;
    private readonly DesktopDeviceService browser;
    private readonly ValsaNia.Contracts.Features.Settings.IUserSettings preferences;
    private readonly Func<CancellationToken, Task<string?>> pickImage;
    /// <summary>
    /// This is null before Open and after Close, and Token then hands out an already-cancelled
    /// token.
    /// </summary>
    private CancellationTokenSource? lifetime;

    public DeviceDetailEditor(
        FavoriteDevice device, IFavoriteDevicesService favorites, DeviceConfiguration configuration,
        DeviceArtworkService artwork, DesktopDeviceService browser,
        ValsaNia.Contracts.Features.Settings.IUserSettings preferences,
        Func<CancellationToken, Task<string?>> pickImage)
    {
        this.favorites = favorites;
        this.configuration = configuration;
        this.artwork = artwork;
        this.browser = browser;
        this.preferences = preferences;
        this.pickImage = pickImage;
        saved = device;
        name = device.DisplayName;
        // Null host and MAC become empty strings so that the HasUnsavedChanges comparisons, which
        // use the same substitution, start out equal.
        host = device.HostName ?? string.Empty;
        mac = device.MacAddress ?? string.Empty;
        limitEnabled = device.MaxVolume is not null;
        maximum = FormatLimit(device);
        Upgrade = Command(() => DesktopLinks.OpenAsync("https://vendor.example/pricing"));
        DetectMac = Command(DetectMacAsync);
        SelectImage = Command(ChooseImageAsync);
        // Clearing stores an empty string, which StoreImage also takes as the signal to suppress
        // automatic artwork for this device.
        ClearImage = Command(() => StoreImage(string.Empty), () => !string.IsNullOrEmpty(ImageData));
        AutoDetectImage = Command(
            DetectImageAsync,
            () => artwork.HasCatalogImage(saved.Brand, saved.ProductName));
        // Reload is refused while a group has unapplied edits or is busy, because a read rebuilds
        // Groups and would drop those edits.
        Reload = Command(() => ReadAsync(Token), () => GroupsEnabled
            && !Groups.Any(group => group.HasChanges || group.Busy));
        // Discard is blocked during an apply, since it clears Groups while the apply still expects
        // to replace its group.
        Discard = Command(DiscardDraft, () => !applying);
    }

    private FavoriteDevice saved;
    private string name;
    private string host;
    private string mac;
    private string maximum;
    private bool limitEnabled;
    private double? minimumStep;
    private bool reading;
    private bool applying;

    public bool GroupsEnabled => !reading && !applying;
    public ObservableCollection<DeviceSettingGroupEditor> Groups { get; } = [];

    public string Id => saved.Id;
    public string Product => $"{saved.Brand} {saved.ProductName}".Trim();
    public string? ImageData => saved.ProductImageData;
    public bool IsAmplifier => saved.ComponentTypes.Contains(AudioType.Amplifier);
    public bool CanCustomizeStep => configuration.CanCustomizeStep;
    // Without a connected device the quantum is unknown, so no value may be offered.
    public bool StepEditable => CanCustomizeStep && minimumStep is not null;
    /// <summary>
    /// Without a device-reported quantum, 0.5 dB is only a display fallback. HighestStep is at
    /// least 3, so a reported minimum of 4 gives a range of 4 to 4.
    /// </summary>
    public double MinimumStep => minimumStep ?? 0.5;
    public double HighestStep => Math.Max(MinimumStep, 3);
    public string StepHint => minimumStep is null
        ? "Connect the device to read its minimum volume step."
        : $"Minimum step size: {MinimumStep:0.##} dB (reported by device)";
    public ICommand Upgrade { get; }
    public ICommand DetectMac { get; }
    public ICommand SelectImage { get; }
    public ICommand ClearImage { get; }
    public ICommand AutoDetectImage { get; }
    public ICommand Reload { get; }
    public ICommand Discard { get; }
    private CancellationToken Token => lifetime?.Token ?? new CancellationToken(true);

    public string Name
    {
        get => name;
        set
        {
            // Each accepted edit runs SaveIdentity, which validates all three identity drafts
            // together, so one invalid field blocks saving the other two.
            if (Set(ref name, value, nameof(Name)))
            {
                SaveIdentity();
            }
        }
    }

    public string Host
    {
        get => host;
        set
        {
            if (Set(ref host, value, nameof(Host)))
            {
                SaveIdentity();
            }
        }
    }

    public string Mac
    {
        get => mac;
        set
        {
            if (Set(ref mac, value, nameof(Mac)))
            {
                SaveIdentity();
            }
        }
    }

    public double VolumeStep
    {
        // The stored step is shown snapped to the device minimum; when the step is not editable,
        // the minimum itself is shown.
        get => StepEditable
            ? DeviceSettingsPresentation.SnapVolumeStep(saved.VolumeStepDb, MinimumStep)
            : MinimumStep;
        set
        {
            if (!StepEditable || !double.IsFinite(value))
            {
                return;
            }

            // The value is snapped first and saved only if it differs from the current getter
            // value, so re-entering a value that rounds to the same step writes nothing.
            var step = DeviceSettingsPresentation.SnapVolumeStep(value, MinimumStep);
            if (step != VolumeStep)
            {
                Save(device => device.VolumeStepDb = step);
            }
        }
    }

    public bool LimitEnabled
    {
        get => limitEnabled;
        set
        {
            if (!Set(ref limitEnabled, value, nameof(LimitEnabled)))
            {
                return;
            }

            // Turning the limit off also empties the text draft, so SaveLimit stores null rather
            // than a stale number.
            if (!value)
            {
                maximum = string.Empty;
                Changed(nameof(Maximum));
            }

            SaveLimit();
        }
    }

    public string Maximum
    {
        get => maximum;
        set
        {
            if (Set(ref maximum, value, nameof(Maximum)))
            {
                SaveLimit();
            }
        }
    }

    /// <summary>
    /// Successful saves refresh saved, so only drafts that failed validation, an invalid limit text
    /// or unapplied group edits count as unsaved.
    /// </summary>
    public bool HasUnsavedChanges => name != saved.DisplayName
        || host != (saved.HostName ?? string.Empty)
        || mac != (saved.MacAddress ?? string.Empty)
        || LimitHasChanges()
        || Groups.Any(group => group.HasChanges);

    /// <summary>
    /// When the limit is enabled, unparsable or out-of-range text counts as a change; when it is
    /// disabled, only a still-stored limit does.
    /// </summary>
    private bool LimitHasChanges() => limitEnabled
        ? !TryLimit(out var value) || value != saved.MaxVolume
        : saved.MaxVolume is not null;

    /// <summary>
    /// Refresh takes a copy of the device updated elsewhere without touching the text drafts.
    /// </summary>
    public void Refresh(FavoriteDevice device)
    {
        saved = device;
        Changed(nameof(ImageData));
        Changed(nameof(VolumeStep));
        Changed(nameof(CanCustomizeStep));
        Changed(nameof(StepEditable));
        RefreshCommands();
    }

    public void Open()
    {
        Close();
        lifetime = new();
        // Groups with pending edits are kept and not reread, so closing and reopening preserves
        // them.
        if (!Groups.Any(group => group.HasChanges))
        {
            // The read runs unawaited; ReadAsync reports its own failures through Message.
            Groups.Clear(); _ = ReadAsync(Token);
        }
    }

    public void Close()
    {
        lifetime?.Cancel();
        lifetime?.Dispose();
        lifetime = null;
        // This reset is needed because a cancelled ReadAsync returns early without clearing
        // reading.
        reading = false;
        foreach (var group in Groups)
        {
            group.ClearSecrets();
        }
    }

    private void SaveIdentity()
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            Message = "Display name is required.";
            return;
        }

        if (!DeviceAddress.IsValidHost(host))
        {
            Message = "Enter a hostname or IP address.";
            return;
        }

        if (!DeviceAddress.IsValidMac(mac))
        {
            Message = "Enter a six-byte MAC address.";
            return;
        }

        // On success the drafts are reloaded from the saved copy, which holds trimmed values, so "
        // Den " is shown as "Den". Host and MAC cannot be null there, because the edit just stored
        // strings.
        if (Save(device =>
        {
            device.DisplayName = name.Trim();
            device.HostName = host.Trim();
            device.MacAddress = mac.Trim();
        }))
        {
            name = saved.DisplayName;
            host = saved.HostName!;
            mac = saved.MacAddress!;
            Changed(nameof(Name));
            Changed(nameof(Host));
            Changed(nameof(Mac));
        }
    }

    private void SaveLimit()
    {
        // Limits are stored only for amplifiers; for other devices the text stays a draft.
        if (!IsAmplifier)
        {
            return;
        }

        double? limit = null;
        if (limitEnabled)
        {
            if (!TryLimit(out var value))
            {
                Message = "Enter a maximum volume between -100 and 0 dB.";
                return;
            }

            limit = value;
        }

        Save(device => device.MaxVolume = limit);
    }

    /// <summary>
    /// Parsing tries the current culture first and then the invariant one. In a comma-decimal
    /// culture both "-12,5" and "-12.5" therefore give -12.5, and the result must still pass
    /// IsValidVolumeLimit.
    /// </summary>
    private bool TryLimit(out double value) =>
        (double.TryParse(maximum,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out value)
         || double.TryParse(maximum,
             System.Globalization.NumberStyles.Float,
             System.Globalization.CultureInfo.InvariantCulture, out value))
        && DeviceSettingsPresentation.IsValidVolumeLimit(value);

    /// <summary>
    /// The limit is shown with one decimal in the current culture, for example -12 becomes "-12.0"
    /// in en-US; no limit gives an empty string.
    /// </summary>
    private static string FormatLimit(FavoriteDevice device) => device.MaxVolume?.ToString(
        "0.0",
        System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Save fetches the latest stored copy by Id, applies a single edit and writes it back. Any
    /// exception becomes the message and a false return, so callers keep their drafts unchanged.
    /// </summary>
    private bool Save(Action<FavoriteDevice> edit)
    {
        try
        {
            var device = favorites.GetFavoriteDeviceById(Id);
            edit(device);
            favorites.UpdateFavoriteDevice(device);
            saved = device;
            Changed(nameof(ImageData));
            Changed(nameof(VolumeStep));
            RefreshCommands();
            Message = "Saved";
            return true;
        }
        catch (Exception exception)
        {
            Message = exception.Message;
            return false;
        }
    }

    private void DiscardDraft()
    {
        // Every draft is rebuilt from the store, and Groups is cleared so that the Open call below
        // rereads it even if groups held edits.
        saved = favorites.GetFavoriteDeviceById(Id);
        name = saved.DisplayName;
        host = saved.HostName ?? string.Empty;
        mac = saved.MacAddress ?? string.Empty;
        limitEnabled = saved.MaxVolume is not null;
        maximum = FormatLimit(saved);
        Groups.Clear();
        // A null name notifies every bound property at once.
        Changed(null);
        Open();
    }

    private async Task DetectMacAsync()
    {
        var token = Token;
        // The host is captured before the await, so a MAC found for an earlier address is dropped.
        var address = Host;
        var result = await browser.Ecosystems.IdentifyAsync(saved.Provider, address, token);
        // The lifetime token check stops the result from being applied after Close or Discard.
        token.ThrowIfCancellationRequested();
        // Never apply a stale MAC to a device the user moved away from while waiting.
        if (address == Host && result.MacAddress is { Length: > 0 } mac)
        {
            Mac = mac;
        }
    }

    private async Task ChooseImageAsync()
    {
        var token = Token;
        var data = await pickImage(token);
        token.ThrowIfCancellationRequested();
        if (data is not null)
        {
            StoreImage(data);
        }
    }

    private async Task DetectImageAsync()
    {
        var token = Token;
        var data = await artwork.DownloadAsync(saved.Brand, saved.ProductName, token);
        token.ThrowIfCancellationRequested();
        if (data is not null)
        {
            StoreImage(data);
        }
    }

    private void StoreImage(string data)
    {
        // Clearing the image sets a per-device preference that skips automatic artwork; storing
        // any image resets it to null.
        preferences.SetValue(Path.Combine("FavoriteDevices", Id), "SkipAutomaticArtwork",
            data.Length == 0 ? bool.TrueString : null);
        Save(device => device.ProductImageData = data);
    }

    private async Task ReadAsync(CancellationToken token)
    {
        // The linked source ends the read either on Close or after 16 seconds, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(16));
        reading = true;
        Changed(nameof(GroupsEnabled));
        RefreshCommands();
        Message = "Reading device settings…";
        try
        {
            var snapshot = await configuration.ReadAsync(saved, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            // Only a positive, finite minimum step is kept; 0, a negative value or NaN leaves the
            // step uneditable.
            minimumStep = snapshot.MinimumStep is > 0 and var step && double.IsFinite(step)
                ? step : null;
            Groups.Clear();
            foreach (var group in snapshot.Groups)
            {
                Groups.Add(new(group, ApplyGroupAsync));
            }

            Message = string.Empty;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            minimumStep = null;
            Message = $"Could not read device settings. {exception.Message}";
        }

        reading = false;
        // Notifying every property refreshes GroupsEnabled, StepEditable, VolumeStep and StepHint
        // together after the read.
        Changed(null);
        RefreshCommands();
    }

    private async Task ApplyGroupAsync(DeviceSettingGroupEditor group)
    {
        // Applies are ignored during a read or another apply, and for an editor that has already
        // been replaced or removed from Groups.
        if (!GroupsEnabled || !Groups.Contains(group))
        {
            return;
        }

        applying = true;
        RefreshCommands();
        Changed(nameof(GroupsEnabled));
        var token = Token;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The apply and the follow-up read share this one 20-second budget. Exceptions, including
        // timeouts, leave the method after the finally block has unlocked the editor.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            var result = await configuration.ApplyAsync(
                saved, group.Id, new DeviceSettingEdits(group.Fields), timeout.Token);
            token.ThrowIfCancellationRequested();
            if (result.ReconnectRequired)
            {
                // After a reconnect request, all groups are cleared, because their values may no
                // longer match the device until the user reloads.
                Groups.Clear();
                Message = $"{result.Message} Reconnect the device and reload its settings.";
                return;
            }

            var snapshot = await configuration.ReadAsync(saved, timeout.Token);
            token.ThrowIfCancellationRequested();
            // Only the applied group is replaced with its reread values, so edits pending in other
            // groups survive. If the device no longer reports that group, its editor is removed.
            var refreshed = snapshot.Groups.FirstOrDefault(item => item.Id == group.Id);
            var index = Groups.IndexOf(group);
            if (index >= 0 && refreshed is not null)
            {
                Groups[index] = new(refreshed, ApplyGroupAsync);
            }
            else
            {
                Groups.Remove(group);
            }

            Message = result.Message;
        }
        finally
        {
            applying = false;
            Changed(nameof(GroupsEnabled));
            // Secrets are blanked on the old editor object on every path, success or failure.
            group.ClearSecrets();
            RefreshCommands();
        }
    }
}

/// <summary>
/// Wraps one device setting group as editable fields and forwards Apply to the callback it was
/// given. Apply is enabled only while some enabled field has changes.
/// </summary>
internal sealed class DeviceSettingGroupEditor : SettingsViewModel
{
    public DeviceSettingGroupEditor(
        DeviceSettingsGroup group, Func<DeviceSettingGroupEditor, Task> apply)
    {
        Id = group.Id;
        Name = group.Name;
        Description = group.Description;
        // ValueFor lets each field read a sibling field's current value by id; it returns null for
        // an unknown id.
        Fields = group.Settings.Select(field => new PluginDeviceSettingViewModel(
            field, ValueFor, OpenLink)).ToArray();
        Apply = Command(() => apply(this),
            () => Fields.Any(field => field.IsEnabled && field.HasChanges));
        foreach (var field in Fields)
        {
            // The group listens to its own fields so that any value change rechecks availability
            // and command states.
            field.PropertyChanged += OnFieldChanged;
        }
    }

    public string Id { get; }
    public string Name { get; }
    public string? Description { get; }
    public PluginDeviceSettingViewModel[] Fields { get; }
    public bool CanEdit => Fields.Any(item => !item.IsReadOnly);
    public bool HasChanges => Fields.Any(item => item.HasChanges);
    public ICommand Apply { get; }

    public void ClearSecrets()
    {
        // Each secret field is blanked and then accepted, so secrets are not kept in the editor
        // after a close or an apply.
        foreach (var field in Fields.Where(field => field.IsSecret))
        {
            field.Value = string.Empty;
            field.Accept();
        }
    }

    private string? ValueFor(string id) => Fields.FirstOrDefault(field => field.Id == id)?.Value;

    private void OnFieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only Value changes matter, because one field's value can alter which sibling fields are
        // available.
        if (args.PropertyName != nameof(PluginDeviceSettingViewModel.Value))
        {
            return;
        }

        foreach (var field in Fields)
        {
            field.RefreshAvailability();
        }

        RefreshCommands();
    }

    private void OpenLink(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var link)
            || !(link.Scheme is "http" or "https") || link.UserInfo.Length > 0)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the address to the operating system's default handler rather
            // than starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            Message = $"Could not open the device link. {exception.Message}";
        }
    }
}
