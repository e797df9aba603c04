/*
 * Holds the Sound A/B Test setup as plain serialisable classes and persists it as one JSON string
 * in user settings. Load returns null for no data, unreadable JSON or a shape that fails
 * validation, so callers start fresh instead. Save skips the settings write when the serialised
 * text equals the last text loaded or saved. Both methods log failures instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.Contracts.Features.Settings;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

public sealed class SoundComparisonState
{
	/// <summary>
	/// Load accepts only version 1; any other value is treated as no saved state.
	/// </summary>
	public int Version { get; set; } = 1;
	public SoundComparisonMode Mode { get; set; }
	public SoundComparisonWizardStep Step { get; set; }
	/// <summary>
	/// One set of selections per mode, each mapping a string key to its on/off flag.
	/// </summary>
	public Dictionary<SoundComparisonMode, Dictionary<string, bool>> Selections { get; set; } = new();
	public bool IncludeDiracOff { get; set; } = true;
	public bool RestartPassageOnSwitch { get; set; } = true;
	public string? AmplifierId { get; set; }
	public bool ExecuteAllPresetActions { get; set; }
	public List<SoundComparisonGroupState> Groups { get; set; } = new();
	public bool SoundControlsVisited { get; set; }
	public int GroupNumber { get; set; }
	public string SeekPositionText { get; set; } = "0:00";
}

public sealed class SoundComparisonGroupState
{
	public string Name { get; set; } = "";
	public bool IsSelected { get; set; } = true;
	public List<SoundComparisonAdjustmentState> Adjustments { get; set; } = new();
}

public sealed class SoundComparisonAdjustmentState
{
	public string ControlKey { get; set; }
	public string ValueText { get; set; } = "";
	public double? NumericValue { get; set; }
	public string SelectedOptionId { get; set; }
}

public sealed class SoundComparisonStateService
{
	private IUserSettings _settings;
	private ILogger<SoundComparisonStateService> _logger;
	public const string SettingsPath = "SoundComparison";
	public const string SettingsName = "State";
	/// <summary>
	/// Shared between Load and Save to detect unchanged state.
	/// </summary>
	private string? _lastSavedJson;

	public SoundComparisonStateService(IUserSettings settings, ILogger<SoundComparisonStateService> logger)
	{
		_settings = settings;
		_logger = logger;
	}

	public SoundComparisonState Load()
	{
		try
		{
			var json = _settings.GetValue(SettingsPath, SettingsName);
			// Returns null despite the non-nullable signature; callers must handle that as
			// "nothing saved".
			if (string.IsNullOrWhiteSpace(json)) return null;
			var state = JsonSerializer.Deserialize<SoundComparisonState>(json);
			// JSON can set collections or list entries to null and enums to undefined numbers, so
			// each is checked before the state is handed out.
			if (state is null || state.Version != 1 || !System.Enum.IsDefined(state.Mode) || !System.Enum.IsDefined(state.Step) || state.Selections is null || state.Groups is null || state.Groups.Any(group => group is null || group.Adjustments is null || group.Adjustments.Any(adjustment => adjustment is null)))
				return null;
			// Recording the loaded text means an immediate Save that serialises to identical text
			// performs no write.
			_lastSavedJson = json;
			return state;
		}
		catch (System.Exception ex)
		{
			_logger.LogWarning(ex, "Could not restore the Sound A/B Test setup.");
			return null;
		}
	}

	public void Save(SoundComparisonState state)
	{
		try
		{
			var json = JsonSerializer.Serialize(state);
			if (json == _lastSavedJson) return;
			_settings.SetValue(SettingsPath, SettingsName, json);
			// The cache is updated only after SetValue returns, so a failed write is retried on
			// the next Save.
			_lastSavedJson = json;
		}
		catch (System.Exception ex)
		{
			_logger.LogWarning(ex, "Could not save the Sound A/B Test setup.");
		}
	}
}
