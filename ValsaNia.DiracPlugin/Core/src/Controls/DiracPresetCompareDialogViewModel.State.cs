/*
 * Saves and restores the comparison setup through SoundComparisonStateService. Restoring writes
 * backing fields directly; the item list and wizard step are then rebuilt from them. Saving reads
 * the live properties, per-mode selections and group adjustments into a new state object. Several
 * flags suppress saving while state is restored, items are rebuilt, sound controls are loading or
 * after cleanup.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public partial class DiracPresetCompareDialogViewModel
{
    private readonly SoundComparisonStateService? _stateService;
    private bool _stateReady;
    private bool _restoringState;
    private bool _updatingComparisonItems;
    /// <summary>
    /// Falls back to the Dirac capability's component id when the device context has no amplifier.
    /// It decides whether saved Dirac selections and the saved step still fit the current
    /// amplifier.
    /// </summary>
    private string? SelectedAmplifierId => DeviceContext?.Amplifier?.Id ?? _diracCapability?.AudioComponentId;

    private void InitializeComparisonState()
    {
        // _restoringState stops the restore's own notifications from saving a half-restored state,
        // and _stateReady is set only afterwards; the finally sets both even if loading throws.
        // Saved values are applied before LoadComparisonItems so the rebuild sees the restored
        // mode, groups and selections. The step is restored last because ResetListeningState
        // returns to Mode.
        _restoringState = true;
        try
        {
            var state = _stateService?.Load();
            if (state is not null)
                RestoreComparisonState(state);

            // This also creates the default groups for a first run before the name fields bind to them.
            LoadComparisonItems();
            ResetListeningState();
            if (state is not null)
                RestoreWizardProgress(state);
        }
        finally
        {
            _restoringState = false;
            _stateReady = true;
        }
    }

    private void RestoreComparisonState(SoundComparisonState state)
    {
        // Backing fields are written instead of the setters, which would rebuild items and reset
        // the wizard for each value.
        _selectedMode = state.Mode;
        _includeDiracOff = state.IncludeDiracOff;
        _executeAllPresetActions = state.ExecuteAllPresetActions;
        _restartPassageOnSwitch = state.RestartPassageOnSwitch;
        _seekPositionText = state.SeekPositionText ?? "0:00";
        TryParseSeekPosition(_seekPositionText);

        foreach (var (mode, choices) in state.Selections)
        {
            // Undefined modes and null entries are skipped. Dirac profile choices are dropped when
            // the saved amplifier differs from the current one, so choices from another amplifier
            // are not reapplied.
            if (!Enum.IsDefined(mode) || choices is null) continue;
            if (mode == SoundComparisonMode.DiracProfiles && state.AmplifierId != SelectedAmplifierId) continue;
            _selectionByMode[mode] = new Dictionary<string, bool>(choices);
        }

        _soundControlsVisited = state.SoundControlsVisited || state.Groups.Count > 0;
        // Taking the larger value keeps new group names from reusing a number. For example, a
        // saved counter of 2 with three saved groups makes the next new group "Group 4".
        _groupNumber = Math.Max(state.GroupNumber, state.Groups.Count);
        foreach (var savedGroup in state.Groups)
        {
            var group = CreateGroup(savedGroup.Name ?? "");
            group.IsSelected = savedGroup.IsSelected;
            foreach (var savedAdjustment in savedGroup.Adjustments)
            {
                // A finite saved number is formatted again in the current culture, matching how
                // SaveComparisonState parses it; otherwise the saved text is used.
                group.AddControl().RestoreTarget(
                    savedAdjustment.ControlKey,
                    savedAdjustment.NumericValue is { } restored && double.IsFinite(restored)
                        ? restored.ToString("G", CultureInfo.CurrentCulture)
                        : savedAdjustment.ValueText ?? "",
                    savedAdjustment.SelectedOptionId);
            }
        }
    }

    private void RestoreWizardProgress(SoundComparisonState state)
    {
        // A running comparison is never resumed: a saved Listen step opens at Passage, so the
        // first option must be applied again through Start. A later step falls back to Settings
        // when the amplifier changed or the mode's device requirements are not met.
        var step = state.Step == SoundComparisonWizardStep.Listen
            ? SoundComparisonWizardStep.Passage
            : state.Step;
        if (step != SoundComparisonWizardStep.Mode)
        {
            bool needsDevices = state.AmplifierId != SelectedAmplifierId
                || (IsDiracProfilesSelected && !IsDiracAvailable)
                || (IsSoundControlsSelected && DeviceContext is not null && DeviceContext.Amplifier is null);
            if (needsDevices)
                step = SoundComparisonWizardStep.Settings;
        }
        SetWizardStep(step);
    }

    private void RememberComparisonSelections()
    {
        // Uses _loadedMode, the mode the current items were built for, because
        // RebuildComparisonItems calls this after SelectedMode has already changed. Sound-control
        // groups are skipped because they carry IsSelected themselves.
        if (_loadedMode is not (SoundComparisonMode mode and not SoundComparisonMode.SoundControls))
            return;

        if (!_selectionByMode.TryGetValue(mode, out var selections))
        {
            selections = new Dictionary<string, bool>();
            _selectionByMode[mode] = selections;
        }

        foreach (var item in ComparisonItems)
            selections[item.Value] = item.IsSelected;
    }

    private void SaveComparisonState()
    {
        if (_stateService is null || !_stateReady || _restoringState
            || _updatingComparisonItems || IsLoadingSoundControls || _cleanedUp) return;
        RememberComparisonSelections();

        // An active comparison is saved as the Passage step, matching RestoreWizardProgress.
        var state = new SoundComparisonState
        {
            Mode = SelectedMode,
            Step = IsComparisonActive ? SoundComparisonWizardStep.Passage : CurrentStep,
            AmplifierId = SelectedAmplifierId,
            IncludeDiracOff = IncludeDiracOff,
            ExecuteAllPresetActions = ExecuteAllPresetActions,
            RestartPassageOnSwitch = RestartPassageOnSwitch,
            SeekPositionText = SeekPositionText,
            SoundControlsVisited = _soundControlsVisited,
            GroupNumber = _groupNumber,
        };

        foreach (var (mode, selections) in _selectionByMode)
            state.Selections[mode] = new Dictionary<string, bool>(selections);

        foreach (var group in _soundControlGroups)
        {
            var savedGroup = new SoundComparisonGroupState { Name = group.Name, IsSelected = group.IsSelected };
            foreach (var adjustment in group.Adjustments)
            {
                // NumericValue is stored only for text that parses as a finite number in the
                // current culture; the raw text is stored in every case.
                bool validNumeric = double.TryParse(
                    adjustment.ValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out var numeric)
                    && double.IsFinite(numeric);
                savedGroup.Adjustments.Add(new SoundComparisonAdjustmentState
                {
                    ControlKey = adjustment.ControlKey,
                    ValueText = adjustment.ValueText,
                    NumericValue = validNumeric ? numeric : null,
                    SelectedOptionId = adjustment.SelectedOptionId,
                });
            }
            state.Groups.Add(savedGroup);
        }

        _stateService.Save(state);
    }
}
