/*
 * Defines the persisted shape of the Sound A/B Test setup and a service that stores it as one JSON
 * string under a fixed settings path and name. Load deserializes the text and rejects any state
 * that fails structural checks, returning null instead of throwing. It also remembers the JSON it
 * read. Save serializes the state again and writes only when the text differs from the last JSON
 * read or written, so repeated saves of an unchanged setup cause no settings write.
 */
using System.Text.Json;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

/// <summary>The complete Sound A/B Test setup and its current progress.</summary>
public sealed class SoundComparisonState
{
    /// <summary>
    /// Load accepts only version 1; any other number discards the saved setup.
    /// </summary>
    public int Version { get; set; } = 1;
    public SoundComparisonMode Mode { get; set; }
    public SoundComparisonWizardStep Step { get; set; }
    public string? AmplifierId { get; set; }
    public bool ExecuteAllPresetActions { get; set; }
    public bool IncludeDiracOff { get; set; } = true;
    public bool RestartPassageOnSwitch { get; set; } = true;
    public string SeekPositionText { get; set; } = "0:00";
    public bool SoundControlsVisited { get; set; }
    public int GroupNumber { get; set; }
    /// <summary>Selected controls remembered separately for both comparison modes.</summary>
    public Dictionary<SoundComparisonMode, Dictionary<string, bool>> Selections { get; set; } = [];
    public List<SoundComparisonGroupState> Groups { get; set; } = [];
}

/// <summary>One saved adjustment group.</summary>
public sealed class SoundComparisonGroupState
{
    public string Name { get; set; } = "";
    public bool IsSelected { get; set; } = true;
    public List<SoundComparisonAdjustmentState> Adjustments { get; set; } = [];
}

/// <summary>One changed sound control in a saved adjustment group.</summary>
public sealed class SoundComparisonAdjustmentState
{
    public string? ControlKey { get; set; }
    public double? NumericValue { get; set; }
    public string? SelectedOptionId { get; set; }
    public string ValueText { get; set; } = "";
}

/// <summary>Stores the current Sound A/B Test setup in the user settings.</summary>
public sealed class SoundComparisonStateService(
    IUserSettings settings,
    ILogger<SoundComparisonStateService> logger)
{
    public const string SettingsPath = "SoundComparison";
    public const string SettingsName = "State";
    /// <summary>
    /// The last JSON known to match the stored value, shared by Load and Save; it is set only after
    /// a successful read or write.
    /// </summary>
    private string? _lastSavedJson;

    public SoundComparisonState? Load()
    {
        try
        {
            string? json = settings.GetValue(SettingsPath, SettingsName);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            var state = JsonSerializer.Deserialize<SoundComparisonState>(json);
            // Deserialized JSON can carry null collections or entries and enum numbers with no
            // matching member. Each of these is checked, so a Mode stored as a number that names
            // no member fails Enum.IsDefined and the whole state is dropped.
            if (state is null || state.Version != 1 ||
                !Enum.IsDefined(state.Mode) || !Enum.IsDefined(state.Step) ||
                state.Selections is null || state.Groups is null ||
                state.Groups.Any(group => group is null || group.Adjustments is null ||
                    group.Adjustments.Any(adjustment => adjustment is null)))
            {
                return null;
            }
            // Recording the loaded text means a Save of the unchanged state right after Load
            // writes nothing.
            _lastSavedJson = json;
            return state;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not restore the Sound A/B Test setup.");
            return null;
        }
    }

    /// <summary>
    /// Saves the setup. Identical setups are not written again; a failed write is
    /// logged and retried on the next save.
    /// </summary>
    public void Save(SoundComparisonState state)
    {
        try
        {
            string json = JsonSerializer.Serialize(state);
            if (json == _lastSavedJson)
            {
                return;
            }
            settings.SetValue(SettingsPath, SettingsName, json);
            _lastSavedJson = json;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not save the Sound A/B Test setup.");
        }
    }
}
