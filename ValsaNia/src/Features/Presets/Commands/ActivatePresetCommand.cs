using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.Presets.Controls;
using ValsaNia.Features.Hotkeys.Services;
using System.Windows;

namespace ValsaNia.Features.Presets.Commands;

/// <summary>
/// Hotkey command that runs the preset with the assigned 
/// <see cref="PresetId"/> when the bound hotkey is pressed.
/// </summary>
internal class ActivatePresetCommand : IHotkeyCommand
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ActivatePresetCommand"/> class.
    /// </summary>
    /// <param name="presetId">The identifier of the preset to activate.</param>
    /// <param name="PresetName">The display name of the preset to activate.</param>
    public ActivatePresetCommand(string presetId, string PresetName)
    {
        PresetId = presetId;
        // Both strings are derived from the preset ID. For preset "p1" they are
        // "ActivatePreset:p1" and "ActivatePresetHotKey:p1".
        Id = "ActivatePreset:" + PresetId;
        // Key is used to store bindings. Changing this prefix means bindings saved under the old
        // key no longer match.
        Key = "ActivatePresetHotKey:" + PresetId;
        DisplayName = PresetName;
    }

    /// <summary>
    /// The identifier of the preset that is run when the hotkey is pressed.
    /// </summary>
    public string PresetId { get; }

    /// <summary>
    /// Gets the unique identifier of the command.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the unique key used to store command bindings.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Gets or sets the display name of the hotkey command.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// No default hotkey.
    /// </summary>
    public Hotkey? DefaultHotkey => null;

    /// <summary>
    /// Gets the category under which the command appears in the UI.
    /// </summary>
    public string? CategoryDisplayName => "Presets";
}


/// <summary>
/// Handles the execution of the <see cref="ActivatePresetCommand"/> triggered
/// from a selected preset hotkey.
/// </summary>
internal class ActivatePresetCommandHandler : ICommandHandler<ActivatePresetCommand>
{
    private readonly IPresetsService _presetsService;

    /// <summary>
    /// Initializes the handler with the dependencies it needs to run the preset:
    /// * <see cref="IPresetsService"/> is the service in charge of running the stored presets.
    /// </summary>
    public ActivatePresetCommandHandler(IPresetsService presetsService)
    {
        _presetsService = presetsService;
    }

    /// <summary>
    /// Handles the specified preset activation command.
    /// </summary>
    /// <param name="command">The command instance triggered by a hotkey.</param>
    /// <returns>A task representing the asynchronous handling result.</returns>
    public async Task<IOperationResult> Handle(ActivatePresetCommand command)
    {
        var audiopresets = _presetsService.GetPresets();
        // The presets are looked up again on every hotkey press. A preset that no longer exists is
        // matched by nothing, so the press is ignored.
        var Preset = Array.Find(audiopresets, s => s.Id == command.PresetId);
        if (Preset != null)
        {
            var result = await _presetsService.ExecutePreset(Preset);

            // The dialog is requested only when the result reports errors. A successful run shows
            // nothing.
            if (result.HasErrors)
            {
                // ShowIfErrors shows a dialog, so it runs on the UI thread.
                Application.Current.Dispatcher.Invoke(
                    () => PresetExecutionErrorDialog.ShowIfErrors(result, Preset.Name));
            }
        }

        return null!;
    }
}
