/*
 * Builds the view model for one settings group, with one field view model per setting. Each field
 * gets a lookup that reads its sibling fields' current drafts by Id. A change to any field's Value
 * refreshes IsEnabled on every field. Apply goes through the owning settings view model and is
 * unavailable while that owner is busy.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Utilities;
using System.ComponentModel;
using System.Windows.Input;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;


internal sealed class PluginDeviceSettingsGroupViewModel
	{
    public PluginDeviceSettingsGroupViewModel(
        DeviceSettingsGroup group,
        PluginDeviceSettingsViewModel owner)
        {
        Id = group.Id;
        Name = group.Name;
        Description = group.Description;

        Fields = group.Settings
            .Select(s => new PluginDeviceSettingViewModel(s, id => Fields?
                .FirstOrDefault(f => f.Id == id)?.Value, owner.OpenLink))
            .ToArray();
        foreach (var field in Fields)
            {
            field.PropertyChanged += (_, args) =>
                {
                if (args.PropertyName == nameof(PluginDeviceSettingViewModel.Value))
                    {
                    foreach (var candidate in Fields)
                        {
                        candidate.RefreshAvailability();
                        }
                    }
                };
            }

        ApplyCommand = new AsyncRelayCommand(
            () => owner.Apply(this),
            () => !owner.IsBusy);
        }

    public string Id { get; }

    public string Name { get; }

    public string Description { get; }

    public PluginDeviceSettingViewModel[] Fields { get; }

    public bool CanEdit => Fields.Any(@field => !@field.IsReadOnly);

    public ICommand ApplyCommand { get; }
	}
