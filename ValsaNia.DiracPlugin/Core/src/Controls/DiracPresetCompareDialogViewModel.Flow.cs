/*
 * Drives the five-step comparison wizard (Mode, Settings, Options, Passage, Listen) on top of the
 * dialog's item list and playback state. _currentStep is written only by SetWizardStep, which
 * raises the step-dependent properties and then calls NotifySetupState. Other code also calls
 * NotifySetupState after any change to items, mode or busy state, so button enablement, feedback
 * text and the saved state all follow it. Next and Back use CanGoNext and CanGoBack, which combine
 * the busy flags with WizardValidationMessage. Leaving Passage goes through StartComparisonAsync,
 * which must apply the first selected option before Listen is entered.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public partial class DiracPresetCompareDialogViewModel
{
    /// <summary>
    /// Error text from the last failed start or position read. It outranks validation text in
    /// WizardFeedback and is cleared by every SetWizardStep call and by NotifySetupState.
    /// </summary>
    private SoundComparisonWizardStep _currentStep;
    private string _wizardError = "";
    /// <summary>
    /// Written by TryParseSeekPosition. While false, the Passage step has a validation message, so
    /// Next and Start stay disabled.
    /// </summary>
    private bool _isSeekPositionValid = true;

    /// <summary>
    /// Assigned in InitializeComparisonFlow, which the constructor calls, so these are set once
    /// construction finishes.
    /// </summary>
    public ICommand WizardNextCommand { get; private set; } = null!;
    public ICommand WizardBackCommand { get; private set; } = null!;
    public ICommand UseCurrentPositionCommand { get; private set; } = null!;

    public SoundComparisonWizardStep CurrentStep => _currentStep;
    public bool IsModeStep => CurrentStep == SoundComparisonWizardStep.Mode;
    public bool IsSettingsStep => CurrentStep == SoundComparisonWizardStep.Settings;
    public bool IsOptionsStep => CurrentStep == SoundComparisonWizardStep.Options;
    public bool IsPassageStep => CurrentStep == SoundComparisonWizardStep.Passage;
    public bool IsComparisonActive => CurrentStep == SoundComparisonWizardStep.Listen;
    public bool IsSetupMode => !IsComparisonActive;
    /// <summary>
    /// Busy gate shared by most commands. It is false while an item is being applied or a passage
    /// restarted (IsRunning), and while sound controls are being read.
    /// </summary>
    public bool CanRunComparison => !IsRunning && !IsLoadingSoundControls;
    public bool CanGoBack => !IsModeStep && CanRunComparison;
    /// <summary>
    /// Next needs no work in progress and an empty validation message for the current step. The
    /// message is recomputed on every read, so changes reach the UI only when NotifySetupState
    /// raises CanGoNext.
    /// </summary>
    public bool CanGoNext => CanRunComparison && WizardValidationMessage.Length == 0;
    public bool CanStartComparison => IsPassageStep && CanGoNext;
    /// <summary>
    /// Shows the step's enum number plus one against a fixed total of five, so the label follows
    /// the numeric order of the step enum.
    /// </summary>
    public string WizardStepCount => $"STEP {(int)CurrentStep + 1} OF 5";
    public string WizardNextLabel => CurrentStep switch
    {
        SoundComparisonWizardStep.Mode => "Next: Settings",
        SoundComparisonWizardStep.Settings => "Next: Options",
        SoundComparisonWizardStep.Options => "Next: Passage",
        SoundComparisonWizardStep.Passage => "Start comparison",
        _ => "Finish comparison",
    };
    public string ScreenExplanation => CurrentStep switch
    {
        SoundComparisonWizardStep.Mode => "Choose what you want to compare.",
        SoundComparisonWizardStep.Settings => "Review your amplifier and comparison settings.",
        SoundComparisonWizardStep.Options => IsSoundControlsSelected
            ? "Build your sound groups. Changes are applied only when you start listening."
            : "Select at least two options to include in your comparison.",
        SoundComparisonWizardStep.Passage => "Choose the part of the track to repeat when you switch sounds.",
        _ => "Switch between your options and listen for differences.",
    };
    public string ComparisonModeName => SelectedMode switch
    {
        SoundComparisonMode.DiracProfiles => "Dirac profiles",
        SoundComparisonMode.Presets => ExecuteAllPresetActions ? "HiFi Control Presets · All actions" : "HiFi Control Presets · Sound Controls only",
        _ => "Sound Controls",
    };
    public string SetupSelectionHeading => SelectedMode switch
    {
        SoundComparisonMode.DiracProfiles => "Choose your profiles",
        SoundComparisonMode.Presets => "Choose your Presets",
        _ => "Build your sound groups",
    };
    public string SelectedItemsSummary => $"{ComparisonItems.Count(item => item.IsSelected)} options selected";
    public string PassageBehaviorExplanation => RestartPassageOnSwitch
        ? "Each sound starts at this position, so you can compare the same passage."
        : "The track keeps playing while you switch sounds.";
    public string CurrentComparisonPosition
    {
        get
        {
            // Counts within ActiveComparisonItems, the list fixed when the comparison started. For
            // example, the second of three active options gives "Option 2 of 3"; with no current
            // item, a prompt is shown instead.
            int index = ActiveComparisonItems.ToList().FindIndex(item => item.IsCurrent);
            return index >= 0 ? $"Option {index + 1} of {ActiveComparisonItems.Count}" : "Choose an option to listen";
        }
    }
    public string SetupValidationMessage
    {
        get
        {
            // At least two items must be selected. After that, the first selected sound-control
            // group with its own validation message is reported, prefixed with the group name.
            var selected = ComparisonItems.Where(item => item.IsSelected).ToArray();
            if (selected.Length < 2) return "Select at least two options to compare.";
            foreach (var group in selected.OfType<SoundControlComparisonGroupViewModel>())
            {
                if (group.ValidationMessage.Length > 0)
                    return $"{group.Name}: {group.ValidationMessage}";
            }
            return "";
        }
    }

    private string WizardValidationMessage
    {
        get
        {
            // Each check applies only to the steps it names. Dirac availability and the amplifier
            // check apply on Settings, item selection on Options and Passage, and the start point
            // on Passage only. The amplifier check is skipped when there is no DeviceContext.
            if (IsSettingsStep && IsDiracProfilesSelected && !IsDiracAvailable)
                return "Choose an amplifier with Dirac in Audio Control, or go Back to select another mode.";
            if (IsSettingsStep && IsSoundControlsSelected
                && DeviceContext is not null && DeviceContext.Amplifier is null)
                return "Select an amplifier in Audio Control before continuing.";
            if ((IsOptionsStep || IsPassageStep) && SetupValidationMessage.Length > 0)
                return SetupValidationMessage;
            if (IsPassageStep && !_isSeekPositionValid)
                return "Enter a valid starting point, such as 0:30.";
            return "";
        }
    }

    public string WizardFeedback
    {
        get
        {
            // Messages are chosen by priority: loading progress (except on Mode), running status,
            // the stored error, validation, then a playback notice on Passage or Listen unless
            // playback is still being checked. After those come the status text while listening
            // and, last, per-step guidance.
            if (IsLoadingSoundControls && !IsModeStep) return SoundControlsStatus;
            if (IsRunning) return StatusText;
            if (_wizardError.Length > 0) return _wizardError;
            if (WizardValidationMessage.Length > 0) return WizardValidationMessage;
            if (IsPassageStep || IsComparisonActive)
            {
                if (HasPlaybackNotice && !IsCheckingPlayback)
                    return $"{PlaybackStatusTitle}. Check your Music Player in Audio Control.";
            }
            if (IsComparisonActive) return StatusText;
            return CurrentStep switch
            {
                SoundComparisonWizardStep.Mode => "Next, review your amplifier and comparison settings.",
                SoundComparisonWizardStep.Settings => "Next, choose the options you want to compare.",
                SoundComparisonWizardStep.Options => $"{SelectedItemsSummary}. Next, choose your comparison passage.",
                _ => "Start comparison applies your first selected option.",
            };
        }
    }

    private void InitializeComparisonFlow()
    {
        WizardNextCommand = CreateCommand(async _ => await GoToNextStepAsync(), _ => CanGoNext);
        WizardBackCommand = CreateCommand(_ => GoToPreviousStep(), _ => CanGoBack);
        // Reading the player's position is offered only on the Passage step, when idle and when a
        // position capability exists.
        UseCurrentPositionCommand = CreateCommand(
            async _ => await UseCurrentPositionAsync(),
            _ => IsPassageStep && CanRunComparison && _playbackPositionCapability is not null);

        // Track item lifetime and selection so failed validations refresh the button state.
        ComparisonItems.CollectionChanged += (_, _) => ObserveComparisonItems();
    }

    private void SetWizardStep(SoundComparisonWizardStep step)
    {
        // Any step other than Listen empties the active comparison list. The error is cleared even
        // when the step does not change. Only a real change raises the step properties and then
        // NotifySetupState, which refreshes commands and saves.
        if (step != SoundComparisonWizardStep.Listen)
            ActiveComparisonItems.Clear();
        _wizardError = "";
        if (!SetField(ref _currentStep, step, nameof(CurrentStep))) return;
        OnPropertyChanged(nameof(IsModeStep));
        OnPropertyChanged(nameof(IsSettingsStep));
        OnPropertyChanged(nameof(IsOptionsStep));
        OnPropertyChanged(nameof(IsPassageStep));
        OnPropertyChanged(nameof(IsComparisonActive));
        OnPropertyChanged(nameof(IsSetupMode));
        OnPropertyChanged(nameof(CanEditSetup));
        OnPropertyChanged(nameof(ScreenExplanation));
        OnPropertyChanged(nameof(WizardStepCount));
        OnPropertyChanged(nameof(WizardNextLabel));
        OnPropertyChanged(nameof(CurrentComparisonPosition));
        NotifySetupState();
    }

    public async Task<bool> GoToNextStepAsync()
    {
        // The guard is repeated here because the method is public and can be called without going
        // through the command.
        if (!CanGoNext || _cleanedUp) return false;
        switch (CurrentStep)
        {
            case SoundComparisonWizardStep.Mode:
                SetWizardStep(SoundComparisonWizardStep.Settings);
                return true;
            case SoundComparisonWizardStep.Settings:
                SetWizardStep(SoundComparisonWizardStep.Options);
                return true;
            case SoundComparisonWizardStep.Options:
                SetWizardStep(SoundComparisonWizardStep.Passage);
                return true;
            case SoundComparisonWizardStep.Passage:
                return await StartComparisonAsync();
            case SoundComparisonWizardStep.Listen:
                // Next on the Listen step ends the comparison and starts a new setup at Mode.
                SetWizardStep(SoundComparisonWizardStep.Mode);
                StatusText = "Comparison finished. You can set up another comparison.";
                return true;
        }
        return false;
    }

    public void GoToPreviousStep()
    {
        if (!CanGoBack || _cleanedUp) return;
        if (IsComparisonActive)
        {
            SetWizardStep(SoundComparisonWizardStep.Passage);
            return;
        }
        if (IsPassageStep)
        {
            SetWizardStep(SoundComparisonWizardStep.Options);
            return;
        }
        if (IsOptionsStep)
        {
            SetWizardStep(SoundComparisonWizardStep.Settings);
            return;
        }
        // Only Settings reaches this line, because CanGoBack is false on Mode.
        SetWizardStep(SoundComparisonWizardStep.Mode);
    }

    private void ObserveComparisonItems()
    {
        // Unhooks the previous snapshot first so removed items stop raising updates, then hooks
        // every item now in the list. This runs on each collection change, so every item keeps
        // exactly one subscription.
        foreach (var item in _observedItems)
        {
            item.PropertyChanged -= OnComparisonItemChanged;
            if (item is SoundControlComparisonGroupViewModel group)
                group.SoundChanged -= NotifySetupState;
        }

        _observedItems = ComparisonItems.ToArray();
        foreach (var item in _observedItems)
        {
            item.PropertyChanged += OnComparisonItemChanged;
            if (item is SoundControlComparisonGroupViewModel group)
                group.SoundChanged += NotifySetupState;
        }
        NotifySetupState();
    }

    private ComparisonItemViewModel[] _observedItems = Array.Empty<ComparisonItemViewModel>();

    private void OnComparisonItemChanged(object? sender, PropertyChangedEventArgs args)
    {
        // IsCurrent only affects the position text. Selection and name changes affect validation
        // and the saved state.
        if (args.PropertyName == nameof(ComparisonItemViewModel.IsCurrent))
            OnPropertyChanged(nameof(CurrentComparisonPosition));
        else if (args.PropertyName is nameof(ComparisonItemViewModel.IsSelected) or nameof(ComparisonItemViewModel.Name))
            NotifySetupState();
    }

    private void NotifySetupState()
    {
        // Any setup change invalidates a stored error. All derived setup properties and command
        // states are then re-evaluated, and SaveComparisonState decides whether saving is allowed
        // right now.
        _wizardError = "";
        OnPropertyChanged(nameof(CanStartComparison));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(WizardFeedback));
        OnPropertyChanged(nameof(SetupValidationMessage));
        OnPropertyChanged(nameof(SelectedItemsSummary));
        OnPropertyChanged(nameof(SetupSelectionHeading));
        OnPropertyChanged(nameof(ComparisonModeName));
        OnPropertyChanged(nameof(ScreenExplanation));
        RefreshCommands();
        SaveComparisonState();
    }

    public async Task<bool> StartComparisonAsync()
    {
        if (!CanStartComparison || _cleanedUp) return false;
        var selected = ComparisonItems.Where(item => item.IsSelected).ToArray();
        // CanStartComparison requires an empty SetupValidationMessage, which needs two or more
        // selected items, so selected[0] exists.
        var first = selected[0];
        // Activation returns false on failure or after cleanup, and the IsCurrent check also
        // rejects an apply that did not mark the item current. The StatusText written by the
        // failed activation becomes the wizard error so it stays visible.
        if (!await ActivateComparisonItemAsync(first) || !first.IsCurrent)
        {
            _wizardError = StatusText;
            OnPropertyChanged(nameof(WizardFeedback));
            return false;
        }
        // The list is filled before the step changes to Listen. That way, the
        // CurrentComparisonPosition raised by SetWizardStep already counts the active items, and
        // SetWizardStep does not clear the list for Listen.
        ActiveComparisonItems.Clear();
        foreach (var item in selected) ActiveComparisonItems.Add(item);
        SetWizardStep(SoundComparisonWizardStep.Listen);
        return true;
    }

    private async Task UseCurrentPositionAsync()
    {
        // The capability is captured so a result that arrives after the device changed can be
        // dropped. For example, 95 seconds is written as "1:35", and setting SeekPositionText
        // parses it again.
        var capability = _playbackPositionCapability;
        if (!IsPassageStep || !CanRunComparison || capability is null) return;
        try
        {
            var seconds = await capability.GetPosition();
            if (_cleanedUp || !IsPassageStep || !ReferenceEquals(capability, _playbackPositionCapability)) return;
            if (seconds is int current)
            {
                SeekPositionText = $"{current / 60}:{current % 60:D2}";
                return;
            }
        }
        catch { }
        // Reached when the player gave no position or the read threw. A result dropped as stale
        // returns earlier and sets no error.
        _wizardError = "The current position could not be read. Enter a starting point instead.";
        OnPropertyChanged(nameof(WizardFeedback));
    }

    private void ReturnToSetup()
    {
        SetWizardStep(SoundComparisonWizardStep.Mode);
    }
}
