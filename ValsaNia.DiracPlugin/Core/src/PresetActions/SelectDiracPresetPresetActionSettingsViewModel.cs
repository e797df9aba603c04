/*
 * Backs the editor for the select-Dirac-preset action. It resolves the configured component for
 * display, then asks the connected device for its presets and fills Presets. It restores the saved
 * choice and writes each new choice back into the shared settings parameters. The constructor
 * starts this loading itself, so the list and the flags fill in after construction.
 * NoPresetsAvailable covers a missing, disconnected or incapable device, a failed load and an
 * empty list alike.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.Presentation.Presets;

namespace ValsaNia.DiracPlugin.Features.Dirac.PresetActions;

internal class SelectDiracPresetPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
	/// <summary>
	/// These keys must match the constants on SelectDiracPresetPresetAction, which reads the same
	/// parameters at execution time.
	/// </summary>
	private const string AudioComponentIdParameterName = "AudioComponentId";
	private const string PresetValueParameterName = "PresetValue";

	private readonly IAudioComponentManager _audioComponentManager;
	private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

	public ObservableCollection<DiracPresetItem> Presets { get; } = new();

	private ComparisonDeviceViewModel? _audioComponent;
	private DiracPresetItem? _selectedPreset;
	private bool _isLoadingPresets;
	private bool _noPresetsAvailable;

	public SelectDiracPresetPresetActionSettingsViewModel(
		IPresetAction presetAction,
		PresetActionSettings settings,
		IAudioComponentRegistry audioComponentRegistry,
		IAudioComponentManager audioComponentManager,
		IAudioComponentCapabilitiesResolver capabilitiesProvider)
		: base(presetAction, settings)
	{
		_audioComponentManager = audioComponentManager;
		_capabilitiesProvider = capabilitiesProvider;
		LoadAudioComponent(audioComponentRegistry, audioComponentManager);
		// The returned task is discarded, so the constructor returns at the first await. Errors
		// from the device are caught inside LoadPresetsAsync and only set NoPresetsAvailable.
		LoadPresetsAsync();
	}

	public ComparisonDeviceViewModel? AudioComponent
	{
		get => _audioComponent;
		private set => SetField(ref _audioComponent, value);
	}

	public DiracPresetItem? SelectedPreset
	{
		get => _selectedPreset;
		set
		{
			// Settings are written only when SetField reports a real change, so assigning the same
			// item again saves nothing.
			if (SetField(ref _selectedPreset, value))
			{
				SaveSettings();
			}
		}
	}

	public bool IsLoadingPresets { get => _isLoadingPresets; private set => SetField(ref _isLoadingPresets, value); }
	public bool NoPresetsAvailable { get => _noPresetsAvailable; private set => SetField(ref _noPresetsAvailable, value); }

	private void LoadAudioComponent(IAudioComponentRegistry audioComponentRegistry, IAudioComponentManager audioComponentManager)
	{
		if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
		{
			return;
		}
		try
		{
			var registration = audioComponentRegistry.FindRegistrationById(audioComponentId);
			if (registration is null)
			{
				return;
			}
			var viewModel = new ComparisonDeviceViewModel("Amplifier", null, registration);
			// Status is copied from the live component only when it is active; otherwise the view
			// model keeps whatever status it was built with.
			var runtimeComponent = audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == registration.Id);
			if (runtimeComponent is not null)
			{
				viewModel.UpdateStatus(runtimeComponent.Status);
			}
			AudioComponent = viewModel;
		}
		catch
		{
		}
	}

	private async Task LoadPresetsAsync()
	{
		if (!Settings.Parameters.TryGetValue(AudioComponentIdParameterName, out var componentId))
		{
			return;
		}
		var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
		// Presets are fetched only from a component that is both active and Connected; a
		// registered but offline device shows the no-presets state instead.
		if (component is null || component.Status != AudioComponentStatus.Connected)
		{
			NoPresetsAvailable = true;
			return;
		}
		var capability = _capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IDiracPresetSelectionCapability>();
		if (capability is null)
		{
			NoPresetsAvailable = true;
			return;
		}
		// NoPresetsAvailable is cleared here so an earlier failure does not linger while a fresh
		// load is in progress.
		IsLoadingPresets = true;
		NoPresetsAvailable = false;
		try
		{
			var presets = await capability.GetPresets();
			// The list is cleared before refilling, so a repeated load does not duplicate items.
			Presets.Clear();
			foreach (var preset in presets)
			{
				Presets.Add(new DiracPresetItem(preset));
			}
			NoPresetsAvailable = Presets.Count == 0;
			RestoreSelection();
		}
		catch
		{
			NoPresetsAvailable = true;
		}
		finally
		{
			IsLoadingPresets = false;
		}
	}

	private void RestoreSelection()
	{
		if (Settings.Parameters.TryGetValue(PresetValueParameterName, out var presetValue))
		{
			// The backing field is set directly, and the change is announced by hand, so restoring
			// the saved value does not run SaveSettings. If the stored value matches no current
			// preset, the selection shows as null but the stored parameter is kept.
			_selectedPreset = Presets.FirstOrDefault(p => p.Value == presetValue);
			OnPropertyChanged(nameof(SelectedPreset));
		}
	}

	private void SaveSettings()
	{
		if (_selectedPreset is not null)
		{
			Settings.Parameters[PresetValueParameterName] = _selectedPreset.Value;
		}
		else
		{
			// A cleared selection removes the parameter, so SelectDiracPresetPresetAction.Execute
			// then returns without selecting anything.
			Settings.Parameters.Remove(PresetValueParameterName);
		}
		RaiseSettingsChanged();
	}
}

internal class DiracPresetItem(DiracPreset preset)
{
	public string Name { get; } = preset.Name;
	public string Value { get; } = preset.Value;
	public string DisplayName => Name;
}
