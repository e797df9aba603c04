/*
 * Drives the preset settings page: it lists the saved presets and edits one preset at a time as an
 * ordered list of action steps plus a list of trigger steps, each built from an editor definition.
 * Open switches which preset is edited and parks the unsaved state of the one it leaves in a draft
 * map. A baseline map of JSON fingerprints lets HasChanges and HasUnsavedChanges compare the live
 * or parked drafts with the preset as first loaded or last saved. SavePreset validates every step
 * and writes through the presets service. Service change events are posted to the UI thread to
 * refresh bound lists until Dispose unsubscribes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Features.Presets.StandardPresetTriggers;
using ValsaNia.Presentation;
using ValsaNia.Presentation.Presets;
using System.Windows.Input;

namespace ValsaNia.Desktop.Settings;

internal sealed class PresetsSettingsViewModel : SettingsViewModel, IDisposable
{
    private readonly DesktopPresetsService presets;
    private readonly IFavoriteDevicesService favorites;
    private readonly Action<string> navigate;
    /// <summary>
    /// Id of the preset in the editor: null when nothing is open, "new" for a preset not yet
    /// stored, otherwise a saved preset's id. Save, RunPreset and Delete decide availability from
    /// these three cases.
    /// </summary>
    private string editingId;
    /// <summary>
    /// Backing field for ConfirmDelete. Delete sets it; ConfirmRemove, CancelRemove and Open clear
    /// it.
    /// </summary>
    private bool confirmDelete;
    /// <summary>
    /// Queried asynchronously, per device, for dropdown options and sound controls inside the step
    /// choice readers built by CreateStep and ConfigureSoundStep.
    /// </summary>
    private readonly PresetDeviceChoices deviceChoices;
    /// <summary>
    /// Raised by ConfirmRemove with the removed id, after the service call and navigate(null).
    /// </summary>
    public event Action<string> Deleted;

    /// <summary>
    /// Shared device selector definition. Its key "AudioComponentId" is what CreateStep and
    /// ConfigureSoundStep look up. Its trailing true matches the peer-device parameter and differs
    /// from every other parameter definition here.
    /// </summary>
    public static PresetParameterDefinition DeviceParameter { get; } = new("AudioComponentId", "Device", "", true);

    /// <summary>
    /// Fixed catalogue of trigger editors. Each id must equal a saved trigger's Type string,
    /// because Open matches saved triggers by id and SavePreset refuses any trigger type missing
    /// from this list. Defaults must pass ValidateParameters: "08:00" parses as HH:mm, the
    /// seven-day list parses day by day, and each Event default must be among
    /// PresetTriggerOptions.For of that trigger id.
    /// </summary>
    public IReadOnlyList<PresetEditorDefinition> TriggerDefinitions { get; } =
    [
        new("ProgramStartupPresetTrigger", "Program startup", "Runs only after application startup.", []),
        new("ProgramShutdownPresetTrigger", "Program shutdown", "Runs when quitting normally; skipped for update installation.", []),
        new(
            "ScheduledTimePresetTrigger",
            "Scheduled time",
            "Uses local time while HiFi Control is running; missed times are skipped.",
            [
                new PresetParameterDefinition("Time", "Time (24-hour HH:mm)", "08:00", false),
                new PresetParameterDefinition(
                    "Days",
                    "Days",
                    "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday",
                    false)
            ]),
        new(
            "PlaybackInactivePresetTrigger",
            "Playback inactive",
            "Runs once after continuous confirmed inactivity.",
            [
                DeviceParameter,
                new PresetParameterDefinition("Minutes", "Minutes", "20", false)
            ]),
        new(
            "DeviceGroupChangedPresetTrigger",
            "Group changed",
            "Runs when the device joins or leaves a group.",
            [
                DeviceParameter,
                new PresetParameterDefinition("Event", "Change", "Joined", false)
            ]),
        new(
            "InputSourceChangedPresetTrigger",
            "Input changed",
            "Runs after an observed input changes.",
            [
                DeviceParameter,
                new PresetParameterDefinition("InputSourceId", "Input source", "", false)
            ]),
        new(
            "PowerStateChangedPresetTrigger",
            "Power changed",
            "Runs after an observed power change.",
            [
                DeviceParameter,
                new PresetParameterDefinition("Event", "State: On or Standby", "On", false)
            ]),
        new(
            "PlaybackStateChangedPresetTrigger",
            "Playback changed",
            "Runs after playback starts or becomes inactive.",
            [
                DeviceParameter,
                new PresetParameterDefinition("Event", "State: Playing or Inactive", "Playing", false)
            ]),
        new(
            "DeviceConnectionChangedPresetTrigger",
            "Connection changed",
            "Initial connection only establishes state.",
            [
                DeviceParameter,
                new PresetParameterDefinition(
                    "Event",
                    "State: Connected or Disconnected",
                    "Connected",
                    false)
            ]),
        new(
            "MuteStateChangedPresetTrigger",
            "Mute changed",
            "Runs when the mute state changes.",
            [
                DeviceParameter,
                new PresetParameterDefinition("Event", "State: Muted or Unmuted", "Muted", false)
            ])
    ];

    public PresetsSettingsViewModel(
        DesktopPresetsService presets,
        IFavoriteDevicesService favorites,
        Action<string> navigate,
        PresetDeviceChoices deviceChoices)
    {
        this.presets = presets;
        this.favorites = favorites;
        this.navigate = navigate;
        this.deviceChoices = deviceChoices;
        // New is disabled once the stored count reaches presets.Maximum. For example, a maximum of
        // 10 with 10 stored presets turns it off.
        New = Command(() => navigate("new"), () => presets.CanExecute && presets.GetPresets().Length < presets.Maximum);
        EditSelected = Command(() => { if (SelectedPreset != null) navigate(SelectedPreset.Id); });
        // Save needs a non-blank name and at least one action; triggers may be empty. The Name
        // setter and AddAction/RemoveAction call RefreshCommands so this condition is re-read.
        Save = Command(SavePreset, () => presets.CanExecute && !string.IsNullOrWhiteSpace(Name) && Steps.Count > 0);
        // Runs the stored version found by editingId, not the unsaved editor contents. Single
        // throws if that id is no longer in the service. ConfigureAwait(true) resumes on the
        // captured context before Message is set. Errors are joined one per line.
        RunPreset = Command(async () =>
        {
            var preset = presets.GetPresets().Single(item => item.Id == editingId);
            var result = await presets.ExecutePreset(preset).ConfigureAwait(true);
            Message = result.HasErrors ? string.Join("\n", result.Errors.Select(error => error.Message)) : "Preset completed.";
        }, () => presets.CanExecute && editingId is not null and not "new");
        // Only opens the confirmation; ConfirmRemove does the removal.
        Delete = Command(() => ConfirmDelete = true, () => editingId is not null and not "new");
        // Dropping the draft and nulling editingId first stops Open from returning early on the
        // same id. Open then reloads from the saved preset, or from an empty state for "new",
        // while the baseline is kept.
        Discard = Command(() =>
        {
            var id = editingId;
            if (id is null)
            {
                return;
            }

            drafts.Remove(id);
            editingId = null;
            Open(id);
        });
        // Removes the draft and baseline as well, so a later Open of the same id starts from
        // scratch. Changed(null) refreshes every bound property, including Items and the now-empty
        // editor state.
        ConfirmRemove = Command(() =>
        {
            var removed = editingId;
            presets.RemovePreset(removed);
            drafts.Remove(removed);
            baselines.Remove(removed);
            editingId = null;
            ConfirmDelete = false;
            Changed(null);
            navigate(null);
            Deleted?.Invoke(removed);
        });
        CancelRemove = Command(() => ConfirmDelete = false);
        // New steps get a fresh 32-hex-digit id (Guid "N" format). HasChanges and command state
        // are raised here because Save depends on Steps.Count; AddTrigger does not raise them.
        AddAction = Command(() => { if (SelectedAction != null) { Steps.Add(CreateStep(Guid.NewGuid().ToString("N"), SelectedAction)); Changed(nameof(HasChanges)); RefreshCommands(); } });
        AddTrigger = Command(() => { if (SelectedTrigger != null) Triggers.Add(CreateStep(Guid.NewGuid().ToString("N"), SelectedTrigger)); });
        RemoveAction = Command(() => { if (SelectedStep != null) Steps.Remove(SelectedStep); RefreshCommands(); });
        RemoveTrigger = Command(() => { if (SelectedTriggerStep != null) Triggers.Remove(SelectedTriggerStep); });
        // -1 moves the selected step one place toward the start, +1 toward the end; see Move for
        // the bounds.
        MoveUp = Command(() => Move(-1));
        MoveDown = Command(() => Move(1));
        // Undone in Dispose.
        presets.PresetsChanged += OnChanged;
    }

    /// <summary>
    /// Read from the service on every get. Refresh raises its change notification when the service
    /// reports changes.
    /// </summary>
    public Preset[] Items => presets.GetPresets();
    public Preset SelectedPreset { get; set; }
    public ICommand EditSelected { get; }
    /// <summary>
    /// Rebuilt on every get. Standard actions go through DefinitionFor, and those it doesn't
    /// recognise (null) are dropped. Plugin actions are appended with their provider and allowed
    /// component ids; general plugin actions get no device parameter. Callers therefore compare
    /// definitions by Id, not by reference.
    /// </summary>
    public IReadOnlyList<PresetEditorDefinition> Actions
    {
        get
        {
            return presets.Actions
                .Select(DefinitionFor)
                .Where(item => item is not null)
                .Concat(presets.PluginActions.Select(item => new PresetEditorDefinition(
                    item.Registration.PresetAction.Id,
                    item.Registration.PresetAction.DisplayName,
                    item.Registration.PresetAction.Description,
                    item.Registration.IsGeneral ? [] : [DeviceParameter],
                    item.Provider,
                    item.Registration.AudioComponentIds)))
                .ToArray();
        }
    }
    /// <summary>
    /// Fresh snapshot of favourite devices. It is both the source of device choices and the list
    /// device parameters are validated against.
    /// </summary>
    public FavoriteDevice[] Devices => favorites.GetFavoriteDevices().ToArray();
    private string name = "";
    public string Name { get => name; set { Set(ref name, value); RefreshCommands(); } }
    public string EditingId => editingId;
    public bool IsEditing => editingId is not null;
    /// <summary>
    /// Compares the JSON of the live editor state with the baseline for editingId. With no
    /// baseline, GetValueOrDefault gives null, so the state counts as changed. Editing a name and
    /// typing it back to the original text makes the strings equal again, so there are no changes.
    /// CurrentDraft doesn't trim, so an added trailing space counts as a change.
    /// </summary>
    public bool HasChanges => editingId is not null && Fingerprint(CurrentDraft()) != baselines.GetValueOrDefault(editingId);
    /// <summary>
    /// Also checks drafts parked for other presets, so switching away from an edited preset still
    /// reports unsaved work.
    /// </summary>
    public bool HasUnsavedChanges => HasChanges || drafts.Any(pair => Fingerprint(pair.Value) != baselines.GetValueOrDefault(pair.Key));
    public string AccessMessage => presets.CanExecute ? $"{Items.Length} saved preset(s). Actions run in the order below." : "Activate a licence with presets to create or run presets.";
    public bool ConfirmDelete { get => confirmDelete; set => Set(ref confirmDelete, value); }
    public PresetEditorDefinition SelectedAction { get; set; }
    public PresetEditorDefinition SelectedTrigger { get; set; }
    public PresetStepViewModel SelectedStep { get; set; }
    public PresetStepViewModel SelectedTriggerStep { get; set; }
    public ObservableCollection<PresetStepViewModel> Steps { get; } = [];
    public ObservableCollection<PresetStepViewModel> Triggers { get; } = [];
    /// <summary>
    /// Parked editor state keyed by preset id, "new" included. Open stores an entry when it leaves
    /// a preset; Discard, SavePreset and ConfirmRemove drop it.
    /// </summary>
    private readonly Dictionary<string, Preset> drafts = [];
    /// <summary>
    /// JSON fingerprint of each preset as first opened or last saved. Open sets it only once per
    /// id, and SavePreset replaces it.
    /// </summary>
    private readonly Dictionary<string, string> baselines = [];
    /// <summary>
    /// Before anything else, every device parameter on screen gets its choices rebuilt from the
    /// current favourites, limited to the step's ComponentIds. This runs even when reopening the
    /// same id, so favourite changes show up without losing edits.
    /// </summary>
    public void Open(string id)
    {
        foreach (var step in Steps.Concat(Triggers))
            foreach (var parameter in step.Parameters.Where(parameter => parameter.IsDevice))
                parameter.SetChoices(Devices
                    .Where(device => step.ComponentIds is null || step.ComponentIds.Contains(device.Id))
                    .Select(device => new PresetChoice(device.Id, device.DisplayName)));
        Refresh();
        // Reopening the preset already in the editor keeps the live edits untouched.
        if (id == editingId)
        {
            return;
        }

        // The state being left is parked as a draft so it can be restored later and counted by
        // HasUnsavedChanges.
        if (editingId is not null)
        {
            drafts[editingId] = CurrentDraft();
        }

        editingId = id;
        Steps.Clear();
        Triggers.Clear();
        ConfirmDelete = false;
        Message = "";
        var saved = Items.FirstOrDefault(item => item.Id == id);
        // For "new" or an id with no saved preset, the baseline is an empty placeholder: the id,
        // an empty name and no actions or triggers. An untouched new preset therefore shows no
        // changes.
        if (id is not null && !baselines.ContainsKey(id))
        {
            baselines[id] = Fingerprint(saved ?? new(
                id,
                "",
                Array.Empty<PresetActionSettings>(),
                Array.Empty<PresetTriggerSettings>()));
        }

        // A parked draft wins over the saved preset so switching back restores unsaved edits.
        var preset = id is not null && drafts.TryGetValue(id, out var draft) ? draft : saved;
        // Assigned to the field, bypassing the setter; the Changed(null) below notifies instead.
        name = preset?.Name ?? "";
        if (preset is not null)
        {
            // Actions are rebuilt in stored Order. Types with no matching definition get an
            // Unknown placeholder so their parameters are kept and shown.
            foreach (var action in preset.Actions.OrderBy(item => item.Order))
            {
                Steps.Add(CreateStep(action.Id, Actions.FirstOrDefault(item => item.Id == action.Type) is { } definition ? definition : Unknown(action.Type, action.Parameters), action.Parameters));
            }

            foreach (var trigger in preset.Triggers)
            {
                Triggers.Add(CreateStep(
                    trigger.Id,
                    TriggerDefinitions.FirstOrDefault(item => item.Id == trigger.Type)
                        ?? Unknown(trigger.Type, trigger.Parameters),
                    trigger.Parameters));
            }
        }
        else if (id is not null and not "new")
        {
            editingId = null;
            Message = "This preset is no longer available.";
        }

        Changed(null);
        RefreshCommands();
    }
    /// <summary>
    /// Placeholder definition with one text parameter per stored key and an empty default, so
    /// stored values come back through CreateStep. SavePreset refuses to save while such a step
    /// remains, because its type is in neither Actions nor TriggerDefinitions.
    /// </summary>
    private static PresetEditorDefinition Unknown(
        string type,
        IReadOnlyDictionary<string, string> parameters) =>
        new(
            type,
            "Unavailable action or trigger",
            "This item is preserved. Remove it or use a version that supports it.",
            parameters.Keys
                .Select(key => new PresetParameterDefinition(key, key, "", false))
                .ToArray());
    /// <summary>
    /// Returns a command bound to one preset, so each list row can open its own preset.
    /// </summary>
    public ICommand Edit(Preset preset) => new ActionCommand(() => navigate(preset.Id));
    private void SavePreset()
    {
        // Checked before anything is written; it rejects placeholder steps created by Unknown.
        if (Steps.Any(step => !Actions.Any(action => action.Id == step.Type))
            || Triggers.Any(step => !TriggerDefinitions.Any(trigger => trigger.Id == step.Type)))
        {
            throw new InvalidOperationException("Remove unavailable actions or triggers before saving this preset.");
        }

        // The list position becomes Order, so MoveUp/MoveDown reorder the saved actions. Values
        // are trimmed here, unlike CurrentDraft. ToArray forces every ValidateParameters call, so
        // one invalid step throws before the service is called.
        var actions = Steps.Select((step, index) =>
        {
            var settings = new PresetActionSettings(step.Id, step.Type, index);
            foreach (var parameter in step.ReadParameters())
                settings.Parameters.Add(parameter.Key, parameter.Value.Trim());
            ValidateParameters(step);
            return settings;
        }).ToArray();
        var triggers = Triggers.Select(step =>
        {
            var settings = new PresetTriggerSettings(step.Id, step.Type);
            foreach (var parameter in step.ReadParameters())
                settings.Parameters.Add(parameter.Key, parameter.Value.Trim());
            ValidateParameters(step);
            return settings;
        }).ToArray();
        // A "new" preset gets a fresh id; an existing one keeps its id, and UpdatePreset replaces
        // it.
        var id = editingId == "new" ? Guid.NewGuid().ToString("N") : editingId;
        var preset = new Preset(id, Name.Trim(), actions, triggers);
        if (editingId == "new") presets.AddPreset(preset); else presets.UpdatePreset(preset);
        // Draft and baseline are dropped under the old key ("new" or the id). The baseline is then
        // re-added under the final id from the trimmed, saved preset.
        drafts.Remove(editingId);
        baselines.Remove(editingId);
        editingId = preset.Id;
        baselines[preset.Id] = Fingerprint(preset);
        navigate(preset.Id);
        Message = "Saved";
        Changed(null);
    }

    /// <summary>
    /// Only visible parameters are checked, so the hidden one of a sound step's value/option pair
    /// may stay empty. Each failure throws with a user-facing message, stopping the save.
    /// </summary>
    private void ValidateParameters(PresetStepViewModel step)
    {
        foreach (var parameter in step.Parameters.Where(item => item.Visible))
        {
            if (string.IsNullOrWhiteSpace(parameter.Value))
            {
                throw new InvalidOperationException($"Enter {parameter.Label.ToLowerInvariant()} for {step.Title}.");
            }

            // A device must be a current favourite. If the step has ComponentIds, it must also be
            // one of them.
            if (parameter.IsDevice &&
                !Devices.Any(device => device.Id == parameter.Value))
            {
                throw new InvalidOperationException("Choose a saved device.");
            }

            if (parameter.IsDevice &&
                step.ComponentIds is not null &&
                !step.ComponentIds.Contains(parameter.Value))
            {
                throw new InvalidOperationException("Choose a device that supports this action.");
            }

            // Whole seconds from 1 to 300 inclusive: "0" and "301" fail, "2" and "300" pass.
            if (parameter.Key is "DurationSeconds" or "TimeoutSeconds" &&
                (!int.TryParse(parameter.Value, out var seconds) || seconds is < 1 or > 300))
            {
                throw new InvalidOperationException("Enter a duration between 1 and 300 seconds.");
            }

            // Must match HH:mm exactly in the invariant culture. "23:59" passes; "24:00" and "8
            // AM" fail.
            if (parameter.Key == "Time" &&
                !TimeOnly.TryParseExact(
                    parameter.Value,
                    "HH:mm",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out _))
                throw new InvalidOperationException("Use a time in 24-hour HH:mm format, such as 08:30.");

            // Whole minutes up to one day: "20" passes, "0" and "1441" fail.
            if (parameter.Key == "Minutes" &&
                (!int.TryParse(parameter.Value, out var minutes) || minutes is < 1 or > 1440))
                throw new InvalidOperationException("Enter an inactivity duration between 1 and 1440 minutes.");

            // Every comma-separated piece must parse as a DayOfWeek name, case-sensitively.
            // "Saturday,Sunday" passes; "Saturday,Funday" fails.
            if (parameter.Key == "Days" &&
                parameter.Value.Split(',').Any(day => !Enum.TryParse<DayOfWeek>(day, out _)))
                throw new InvalidOperationException("Choose valid days for this schedule.");

            // The event must be one of the option values defined for this step's trigger type.
            if (parameter.Key == "Event" &&
                !PresetTriggerOptions.For(step.Type).Any(option => option.Value == parameter.Value))
                throw new InvalidOperationException("Choose a valid trigger event.");

            // Parsed with the invariant culture, so "." is the decimal point regardless of the
            // user's locale. IsFinite rejects the "NaN" and "Infinity" texts the parse accepts.
            if (parameter.Key == "SoundControlValue" &&
                (!double.TryParse(parameter.Value, CultureInfo.InvariantCulture, out var sound) ||
                 !double.IsFinite(sound)))
            {
                throw new InvalidOperationException("Enter a valid sound-control target value.");
            }

            // Inclusive range -120 to 0: "-40" and "-120" pass; "3" and "-121" fail.
            if (parameter.Key == "VolumeDb" &&
                (!double.TryParse(parameter.Value, CultureInfo.InvariantCulture, out var volume) ||
                 !double.IsFinite(volume) ||
                 volume > 0 ||
                 volume < -120))
            {
                throw new InvalidOperationException(
                    "Enter a volume between -120 and 0 dB. The device's volume limit is always enforced.");
            }
        }
    }

    /// <summary>
    /// Maps a standard action to its editor by concrete type. Device-specific actions get
    /// DeviceParameter first, then their own fields. Recognised actions with no extra fields keep
    /// only that. Anything unmatched returns null, and Actions drops it.
    /// </summary>
    private static PresetEditorDefinition DefinitionFor(IPresetAction action)
    {
        var parameters = action is IAudioComponentSpecificPresetAction
            ? new List<PresetParameterDefinition> { DeviceParameter }
            : [];
        switch (action)
        {
            case Features.Presets.StandardPresetActions.SetAmplifierVolumePresetAction:
                parameters.Add(new PresetParameterDefinition("VolumeDb", "Volume (dB)", "-40", false));
                break;
            case Features.Presets.StandardPresetActions.SetSoundControlPresetAction:
                parameters.AddRange(
                [
                    new PresetParameterDefinition("SoundControlId", "Sound control", "", false),
                    new PresetParameterDefinition(
                        "SoundControlValue",
                        "Target value",
                        "",
                        false),
                    new PresetParameterDefinition("SoundControlOptionId", "Target option", "", false)
                ]);
                break;
            case Features.Presets.StandardPresetActions.StartPlaylistPresetAction:
                parameters.Add(new PresetParameterDefinition("PlaylistId", "Playlist", "", false));
                break;
            case Features.Presets.StandardPresetActions.SelectPlaybackDevicePresetAction:
                parameters.Add(new PresetParameterDefinition("PlaybackDeviceId", "Playback device", "", false));
                break;
            case Features.Presets.StandardPresetActions.SelectInputSourcePresetAction:
                parameters.Add(new PresetParameterDefinition("InputSourceId", "Input source", "", false));
                break;
            case Features.Presets.StandardPresetActions.DelayPresetAction:
                parameters.Add(new PresetParameterDefinition("DurationSeconds", "Delay (seconds)", "2", false));
                break;
            case Features.Presets.StandardPresetActions.DeviceGroupPresetAction:
                // Flagged like DeviceParameter, so CreateStep gives it favourite-device choices
                // and ValidateParameters requires a favourite device.
                parameters.Add(new PresetParameterDefinition("PeerComponentId", "Other device", "", true));
                break;
            case Features.Presets.StandardPresetActions.SelectPresetPresetAction:
            case Features.Presets.StandardPresetActions.SelectMusicPlayerPresetPresetAction:
                parameters.Add(new PresetParameterDefinition("PresetNumber", "Device preset", "", false));
                break;
            case Features.Presets.StandardPresetActions.WaitUntilReadyPresetAction:
                parameters.Add(new PresetParameterDefinition("TimeoutSeconds", "Timeout (seconds)", "30", false));
                break;
            // These actions need no parameters beyond the device one that may already be present.
            case Contracts.Features.Presets.ICurrentAudioComponentPresetAction:
            case Features.Presets.StandardPresetActions.StartPlaybackPresetAction:
            case Features.Presets.StandardPresetActions.StopPlaybackPresetAction:
            case Features.Presets.StandardPresetActions.PausePlaybackPresetAction:
            case Features.Presets.StandardPresetActions.ToggleMutePresetAction:
            case Features.Presets.StandardPresetActions.MutePresetAction:
            case Features.Presets.StandardPresetActions.UnmutePresetAction:
            case Features.Presets.StandardPresetActions.PowerOnPresetAction:
            case Features.Presets.StandardPresetActions.StandbyPresetAction:
            case Features.Presets.StandardPresetActions.TogglePowerPresetAction:
            case Features.Presets.StandardPresetActions.SkipToNextTrackPresetAction:
            case Features.Presets.StandardPresetActions.SkipToPreviousTrackPresetAction:
                break;
            default: return null;
        }

        return new PresetEditorDefinition(action.Id, action.DisplayName, action.Description, parameters.ToArray());
    }

    /// <summary>
    /// Same shape as the save path but untrimmed, unvalidated and keeping editingId as-is ("new"
    /// stays "new"). Used for parking drafts and for change fingerprints.
    /// </summary>
    private Preset CurrentDraft()
    {
        var actions = Steps.Select((step, index) =>
        {
            var settings = new PresetActionSettings(step.Id, step.Type, index);
            foreach (var parameter in step.ReadParameters())
                settings.Parameters.Add(parameter.Key, parameter.Value);
            return settings;
        }).ToArray();
        var triggers = Triggers.Select(step =>
        {
            var settings = new PresetTriggerSettings(step.Id, step.Type);
            foreach (var parameter in step.ReadParameters())
                settings.Parameters.Add(parameter.Key, parameter.Value);
            return settings;
        }).ToArray();
        return new Preset(editingId, Name, actions, triggers);
    }

    /// <summary>
    /// Change detection is plain string equality of the serialized Preset, so any differing
    /// serialized value counts as a change.
    /// </summary>
    private static string Fingerprint(Preset preset) =>
        JsonSerializer.Serialize(preset);

    /// <summary>
    /// Builds a step and gives each parameter its choice source by key. Device parameters get all
    /// favourites here; Open later narrows them to the step's ComponentIds. Days offers Every day,
    /// Weekdays and Weekends, then single days in DayOfWeek order, Sunday first. Device-dependent
    /// lists start empty until the choice reader loads them.
    /// </summary>
    private PresetStepViewModel CreateStep(string id, PresetEditorDefinition definition, IReadOnlyDictionary<string, string> values = null)
    {
        var step = new PresetStepViewModel(id, definition, values);
        foreach (var parameter in step.Parameters)
        {
            if (parameter.IsDevice)
                parameter.SetChoices(Devices.Select(device => new PresetChoice(device.Id, device.DisplayName)));
            else if (parameter.Key == "Event")
                parameter.SetChoices(PresetTriggerOptions.For(step.Type)
                    .Select(option => new PresetChoice(option.Value, option.Label)));
            else if (parameter.Key == "Days")
                parameter.SetChoices([
                    new PresetChoice("Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday", "Every day"),
                    new PresetChoice("Monday,Tuesday,Wednesday,Thursday,Friday", "Weekdays"),
                    new PresetChoice("Saturday,Sunday", "Weekends"),
                    ..Enum.GetNames<DayOfWeek>().Select(day => new PresetChoice(day, day))
                ]);
            else if (parameter.Key is "InputSourceId" or "PresetNumber" or "PlaylistId" or "PlaybackDeviceId")
                parameter.SetChoices([]);
        }
        // Only the first device-dependent parameter is wired. First throws if the step has no
        // "AudioComponentId" parameter, so any definition using these keys must include
        // DeviceParameter.
        var choice = step.Parameters.FirstOrDefault(parameter => parameter.Key
            is "InputSourceId" or "PresetNumber" or "PlaylistId" or "PlaybackDeviceId");
        if (choice is not null)
        {
            var device = step.Parameters.First(parameter => parameter.Key == "AudioComponentId");
            // A new device invalidates the chosen value and its list, because the options belonged
            // to the previous device.
            device.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(PresetParameterViewModel.Value))
                {
                    choice.Value = "";
                    choice.SetChoices([]);
                }
            };
            // The device id is captured before awaiting, and results are applied only if it is
            // unchanged. A slow reply for device A is then discarded once the user has switched to
            // device B.
            step.SetChoiceReader(async () =>
            {
                if (!Devices.Any(item => item.Id == device.Value))
                {
                    throw new InvalidOperationException("Choose a saved device first.");
                }

                var component = device.Value;
                var parameter = choice.Key;
                var options = await deviceChoices.For(parameter, component);
                if (device.Value == component)
                {
                    choice.SetChoices(options);
                }
            });
        }
        // Plugin steps get a provider-built editor; sound steps get linked control, value and
        // option fields.
        if (definition.PluginProvider is not null) ConfigurePluginStep(step, definition, values);
        if (step.Parameters.Any(parameter => parameter.Key == "SoundControlId")) ConfigureSoundStep(step);
        return step;
    }

    /// <summary>
    /// Device choices are limited to the plugin's allowed component ids, or all favourites when it
    /// lists none. The editor control is then built by the plugin provider.
    /// </summary>
    private void ConfigurePluginStep(
        PresetStepViewModel step,
        PresetEditorDefinition definition,
        IReadOnlyDictionary<string, string> values)
    {
        var device = step.Parameters.FirstOrDefault(parameter => parameter.IsDevice);
        if (device is not null)
        {
            device.SetChoices(
                Devices.Where(item => definition.ComponentIds is null || definition.ComponentIds.Contains(item.Id))
                    .Select(item => new PresetChoice(item.Id, item.DisplayName)));
        }

        // With preserve true, stored values seed the editor. After a device change it passes
        // false, so the editor restarts from just the new device id. The control only replaces the
        // step's editor when the provider reports success and returns a control.
        void RebuildEditor(bool preserve)
        {
            var action = new PresetActionSettings(step.Id, step.Type, 0);
            if (preserve && values is not null)
            {
                foreach (var value in values) action.Parameters[value.Key] = value.Value;
            }

            if (device is not null) action.Parameters["AudioComponentId"] = device.Value;
            if (definition.PluginProvider.CreateControlForPresetAction(
                    action,
                    out var viewModel,
                    out var control) && control is not null)
            {
                control.DataContext = viewModel;
                step.SetPluginEditor(control, action);
            }
        }

        RebuildEditor(true);
        if (device is not null)
        {
            device.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(PresetParameterViewModel.Value)) RebuildEditor(false);
            };
        }
    }

    /// <summary>
    /// Single requires all four keys exactly once, as DefinitionFor adds them for sound-control
    /// actions. Controls are unknown until the choice reader loads them, so the lists start empty.
    /// </summary>
    private void ConfigureSoundStep(PresetStepViewModel step)
    {
        var device = step.Parameters.Single(parameter => parameter.Key == "AudioComponentId");
        var control = step.Parameters.Single(parameter => parameter.Key == "SoundControlId");
        var value = step.Parameters.Single(parameter => parameter.Key == "SoundControlValue");
        var option = step.Parameters.Single(parameter => parameter.Key == "SoundControlOptionId");
        IReadOnlyList<SoundControl> available = Array.Empty<SoundControl>();
        control.SetChoices([]);
        option.SetChoices([]);
        // Initial visibility comes from saved data: a stored option id shows the option field,
        // otherwise the value field shows.
        value.Visible = string.IsNullOrEmpty(option.Value);
        option.Visible = !value.Visible;

        // Does nothing until the controls list is loaded and the selected id is found. Choice
        // kinds show the option list. Toggle kinds limit the value to "0"/"1". Any other kind gets
        // free text.
        void ApplyControl()
        {
            var definition = available.FirstOrDefault(item => item.Id == control.Value);
            if (definition is null)
            {
                return;
            }

            option.Visible = definition.Kind == SoundControlKind.Choice;
            value.Visible = !option.Visible;
            if (option.Visible)
            {
                option.SetChoices((definition.Options ?? [])
                    .Select(item => new PresetChoice(item.Id, item.Name)));
            }
            else if (definition.Kind == SoundControlKind.Toggle)
            {
                value.SetChoices([new("0", "Off"), new("1", "On")]);
            }
            else
            {
                value.UseText();
            }
        }

        control.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(PresetParameterViewModel.Value))
            {
                return;
            }

            ApplyControl();
        };
        // A different device has different controls, so the cached list and all three dependent
        // fields are cleared.
        device.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(PresetParameterViewModel.Value))
            {
                return;
            }

            available = [];
            control.Value = "";
            control.SetChoices([]);
            value.Value = "";
            option.Value = "";
        };
        // Captures the device before awaiting and ignores results if it changed meanwhile. Range
        // controls get their bounds in the label: minimum -6, maximum 6 and unit "dB" give "Treble
        // (-6 to 6 dB)". ApplyControl then reapplies a control id that was already selected.
        step.SetChoiceReader(async () =>
        {
            if (!Devices.Any(item => item.Id == device.Value))
            {
                throw new InvalidOperationException("Choose a saved device first.");
            }

            var component = device.Value;
            var controls = await deviceChoices.SoundControls(component);
            if (device.Value != component)
            {
                return;
            }

            available = controls;
            control.SetChoices(controls.Select(item => new PresetChoice(
                item.Id,
                item.Name + (item.Kind == SoundControlKind.Range
                    ? $" ({item.Minimum} to {item.Maximum} {item.Unit})"
                    : ""))));
            ApplyControl();
        });
    }

    /// <summary>
    /// No wrap-around. With three steps, Move(1) on index 2 targets 3, which is out of range, so
    /// nothing happens. Steps.Move keeps the same step instance; the new position becomes its Order
    /// on save.
    /// </summary>
    private void Move(int direction)
    {
        if (SelectedStep is null) return;
        var current = Steps.IndexOf(SelectedStep);
        var index = current + direction;
        if (index < 0 || index >= Steps.Count) return;
        Steps.Move(current, index);
    }
    /// <summary>
    /// The service event is marshalled onto the UI thread with Post before any bound property is
    /// raised.
    /// </summary>
    private void OnChanged(object sender, EventArgs e) => Dispatcher.UIThread.Post(Refresh);
    /// <summary>
    /// Raises the lists and message derived from the service and re-queries command availability;
    /// it does not touch the editor state.
    /// </summary>
    public void Refresh() { Changed(nameof(Actions)); Changed(nameof(Items)); Changed(nameof(AccessMessage)); RefreshCommands(); }
    public ICommand Discard { get; }
    public ICommand New { get; }
    public ICommand Save { get; }
    public ICommand RunPreset { get; }
    public ICommand Delete { get; }
    public ICommand ConfirmRemove { get; }
    public ICommand CancelRemove { get; }
    public ICommand AddAction { get; }
    public ICommand AddTrigger { get; }
    public ICommand RemoveAction { get; }
    public ICommand RemoveTrigger { get; }
    public ICommand MoveUp { get; }
    public ICommand MoveDown { get; }
    /// <summary>
    /// Detaches from the service event subscribed in the constructor.
    /// </summary>
    public void Dispose() => presets.PresetsChanged -= OnChanged;
}
