/*
 * Wraps one device setting for editing: the displayed value starts equal to a saved baseline,
 * HasChanges compares the two, and Accept moves the baseline to the current value. Enabled state
 * combines the setting's own flag with conditions that are checked against other fields through
 * the optional reader, so the owner calls RefreshAvailability when those fields change. Toggle
 * values are exposed as a boolean but written back in the setting's own string format.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Presentation;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

public sealed class PluginDeviceSettingViewModel : ObservableModel
{
    private readonly DeviceSetting setting;
    private readonly Func<string, string?>? readField;
    private string saved;
    private string value;

    public PluginDeviceSettingViewModel(
        DeviceSetting setting,
        Func<string, string?>? valueFor = null,
        Action<string>? openLink = null)
    {
        this.setting = setting;
        readField = valueFor;
        this.saved = this.value = setting.Value;
        OpenLinkCommand = new ActionCommand(
            () => openLink?.Invoke(setting.Value),
            () => IsLink && openLink is not null);
    }

    public string Id => setting.Id;
    public string Name => setting.Name;
    public string Description => setting.Description;
    public bool IsSecret => setting.Kind == DeviceSettingKind.Secret;
    public bool IsText => setting.Kind == DeviceSettingKind.Text;
    public bool IsToggle => setting.Kind == DeviceSettingKind.Toggle;
    public bool IsChoice => setting.Kind == DeviceSettingKind.Choice;
    public bool IsInformation => setting.Kind == DeviceSettingKind.Information;
    public bool IsLink => setting.Kind == DeviceSettingKind.Link;
    public bool IsReadOnly => IsInformation || IsLink;
    public IReadOnlyList<DeviceSettingOption> Options => setting.Options ?? [];
    public ICommand OpenLinkCommand { get; }
    public bool HasChanges => !IsReadOnly && saved != Value;

    /// <summary>
    /// Null conditions or an empty list count as satisfied; when conditions are present but there
    /// is no reader, every condition fails and the setting is disabled.
    /// </summary>
    public bool IsEnabled => setting.IsEnabled &&
        (setting.Conditions?.All(MatchesCondition) ?? true);

    public string Value
    {
        get => value;
        set
        {
            // Null assignments are ignored, and dependent properties are announced only on a real
            // change.
            if (value is not null && Set(ref this.value, value))
            {
                Changed(nameof(IsOn));
                Changed(nameof(HasChanges));
            }
        }
    }

    public bool IsOn
    {
        get => Value is "1" or "true" or "on" or "ON";
        set
        {
            if (!IsToggle)
                return;
            // The format comes from the setting's initial value, not the current one: a setting
            // read as "OFF" becomes "ON" when switched on, and an unrecognised format uses "true"
            // or "false".
            Value = setting.Value switch
            {
                "ON" or "OFF" => value ? "ON" : "OFF",
                "on" or "off" => value ? "on" : "off",
                "0" or "1" => value ? "1" : "0",
                _ => value ? "true" : "false"
            };
        }
    }

    public void RefreshAvailability() => Changed(nameof(IsEnabled));

    public void Accept()
    {
        saved = Value;
        Changed(nameof(HasChanges));
    }

    private bool MatchesCondition(DeviceSettingCondition condition) =>
        readField?.Invoke(condition.FieldId) is { } value &&
        (value == condition.Value ||
         condition.AlternativeValues?.Contains(value) == true);
}
