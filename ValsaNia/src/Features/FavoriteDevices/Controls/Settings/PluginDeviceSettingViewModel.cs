/*
 * Wraps one device setting for binding. It keeps an editable draft of the value apart from the
 * setting it was built from, and exposes one flag per setting kind so a view can choose an editor.
 * It decides whether the field is enabled by asking a lookup function for the current values of
 * other fields. IsEnabled is computed on every read and raises no notification by itself, so the
 * owner must call RefreshAvailability whenever those other values change.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using System.Windows.Input;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;


internal sealed class PluginDeviceSettingViewModel
    : BaseViewModel
    {
    private readonly DeviceSetting _setting;
    private readonly Func<string, string?>? _valueFor;
    private readonly Action<string>? _openLink;
    /// <summary>
    /// Draft value that starts as the setting's Value; edits never write back to _setting, so code
    /// that needs the edited value must read Value.
    /// </summary>
    private string _value;

    public PluginDeviceSettingViewModel(
        DeviceSetting setting,
        Func<string, string?>? valueFor = null,
        Action<string>? openLink = null)
        {
        _setting = setting;
        _valueFor = valueFor;
        _openLink = openLink;
        _value = _setting.Value;
        }

    public string Id => _setting.Id;

    public string Name => _setting.Name;

    public string Description => _setting.Description;

    /// <summary>
    /// A condition passes when the lookup returns its Value or one of its AlternativeValues; a null
    /// result, or no lookup at all, fails it. With no conditions, only the setting's own IsEnabled
    /// counts.
    /// </summary>
    public bool IsEnabled
        => _setting.IsEnabled &&
           (_setting.Conditions?.All(condition =>
               {
               var value = _valueFor?.Invoke(condition.FieldId);
               return value is not null && (value == condition.Value || (condition.AlternativeValues?.Contains(value) ?? false));
               }) ?? true);

    internal void RefreshAvailability()
        => OnPropertyChanged(nameof(IsEnabled));

    public bool IsSecret => _setting.Kind is DeviceSettingKind.Secret;

    public bool IsText => _setting.Kind is DeviceSettingKind.Text;

    public bool IsToggle => _setting.Kind is DeviceSettingKind.Toggle;

    public bool IsChoice => _setting.Kind is DeviceSettingKind.Choice;

    public bool IsInformation => _setting.Kind is DeviceSettingKind.Information;

    public bool IsLink => _setting.Kind is DeviceSettingKind.Link;

    public bool IsReadOnly => IsInformation || IsLink;

    public ICommand OpenLinkCommand
        => new RelayCommand(
            _ => _openLink?.Invoke(_setting.Value),
            _ => IsLink && _openLink is not null);

    public IReadOnlyList<DeviceSettingOption> Options => _setting.Options ?? Array.Empty<DeviceSettingOption>();

    public string Value
        {
        get => _value;
        set
            {
            // A null assignment is ignored, and IsOn is notified only when the text actually
            // changed.
            if (value is null || !SetField(ref _value, value))
                {
                return;
                }

            OnPropertyChanged(nameof(IsOn));
            }
        }

    public bool IsOn
        {
        // The comparison is exact, so "True" or "1" reads as off.
        get => Value == "true";
        set
            {
            if (IsToggle) Value = value ? "true" : "false";
            }
        }
    }
