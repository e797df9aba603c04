/*
 * Mirrors secret plugin settings into password boxes, whose Password property cannot be
 * data-bound, and copies typed text back. Each box is registered when loaded and released when
 * unloaded, and that registry decides which edits flow either way.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

public partial class PluginDeviceSettingsPanel : UserControl
{
    /// <summary>
    /// Boxes currently loaded for secret settings; an entry must exist before typed text reaches
    /// the setting.
    /// </summary>
    private readonly Dictionary<PluginDeviceSettingViewModel, PasswordBox> _passwords = [];

    public PluginDeviceSettingsPanel()
    {
        InitializeComponent();
    }

    private void DevicePassword_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox || passwordBox.DataContext is not PluginDeviceSettingViewModel setting || !setting.IsSecret)
        {
            return;
        }

        _passwords[setting] = passwordBox;
        // Weak subscription to Value changes only, so the setting does not keep this panel alive.
        PropertyChangedEventManager.AddHandler(setting, OnSecretChanged, nameof(PluginDeviceSettingViewModel.Value));
    }

    private void OnSecretChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is PluginDeviceSettingViewModel setting
            && _passwords.TryGetValue(setting, out var passwordBox)
            && passwordBox.Password != setting.Value)
        {
            passwordBox.Password = setting.Value;
        }
    }

    private void DevicePassword_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox
            && passwordBox.DataContext is PluginDeviceSettingViewModel setting
            && setting.IsSecret
            && _passwords.ContainsKey(setting))
        {
            setting.Value = passwordBox.Password;
        }
    }

    private void DevicePassword_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox || passwordBox.DataContext is not PluginDeviceSettingViewModel setting || !setting.IsSecret)
        {
            return;
        }

        PropertyChangedEventManager.RemoveHandler(setting, OnSecretChanged, nameof(PluginDeviceSettingViewModel.Value));
        _passwords.Remove(setting);
        // Clearing after removal means the PasswordChanged it raises fails the registry check and
        // leaves Value intact.
        passwordBox.Clear();
    }
}
