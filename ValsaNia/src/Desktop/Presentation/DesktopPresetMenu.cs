/*
 * Builds the list of presets for a desktop menu, each paired with its formatted global shortcut,
 * and runs the preset the user picks. The list is rebuilt at construction and on every presets
 * change, posted to the UI thread. Activation closes the menu, looks the preset up again by id,
 * and disables Activate until execution ends. After Dispose, refreshes and error reports are
 * skipped.
 */
using Avalonia.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Desktop.Settings;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Presentation;
using ValsaNia.Presentation.Presets;

namespace ValsaNia.Desktop.Presentation;

internal sealed class DesktopPresetMenu : ObservableModel, IDisposable
{
    private readonly IPresetsService presets; private readonly GlobalShortcutService shortcuts;
    private readonly Func<bool> canExecute;
    /// <summary>
    /// running is true while a preset executes; together with disposed it gates both Activate's
    /// CanExecute and ActivateAsync.
    /// </summary>
    private readonly Action<string> report; private bool running, disposed;

    public IReadOnlyList<PresetMenuItem> Items { get; private set; } = Array.Empty<PresetMenuItem>();
    public bool IsEmpty => Items.Count == 0;
    public RelayCommand Activate { get; }
    public RelayCommand Edit { get; }
    public RelayCommand Manage { get; }
    public event Action? RequestClose;

    public DesktopPresetMenu(IPresetsService presets, GlobalShortcutService shortcuts, Func<bool> canExecute,
        Action<string?> openSettings, Action<string> report)
    { this.presets = presets; this.shortcuts = shortcuts; this.canExecute = canExecute;
        this.report = report;
        // Non-string parameters are ignored, and CanExecute mirrors the guard at the start of
        // ActivateAsync.
        Activate = new RelayCommand(async id => { if (id is string value) await ActivateAsync(value); },
            _ => !disposed && !running && canExecute());
        Edit = new RelayCommand(id => { RequestClose?.Invoke(); openSettings(id as string); });
        Manage = new RelayCommand(_ => { RequestClose?.Invoke(); openSettings(null); });
        presets.PresetsChanged += OnPresetsChanged; Refresh();
    }

    public void Refresh()
    {
        if (disposed) return;
        var bindings = shortcuts.GetBindings().ToDictionary(binding => binding.ActionId, binding => binding.Gesture);
        // A preset with Id "7" shows the gesture bound to "preset:7", or an empty hint when it is
        // unbound or canExecute returns false.
        Items = presets.GetPresets().Select(preset => PresetMenuItem.From(preset, canExecute() &&
            bindings.TryGetValue("preset:" + preset.Id, out var gesture) ? HotkeysSettingsViewModel.FormatGesture(gesture) : "")).ToArray();
        Changed(nameof(Items)); Changed(nameof(IsEmpty));
        Activate.RaiseCanExecuteChanged();
    }

    internal async Task ActivateAsync(string id)
    {
        if (disposed || running || !canExecute()) return; RequestClose?.Invoke();
        // The preset is read again from the service because the shown Items may be stale; a
        // missing preset is reported and the list is rebuilt.
        var preset = presets.GetPresets().FirstOrDefault(item => item.Id == id);
        if (preset is null) { report("This preset is no longer available."); Refresh(); return; }
        // Raising CanExecuteChanged here disables Activate, so a second preset cannot start while
        // this one is awaited.
        running = true; Activate.RaiseCanExecuteChanged();
        try { var result = await presets.ExecutePreset(preset);
            // Messages "A" and "B" are reported as "A; B"; results and exceptions that arrive
            // after Dispose are dropped, and finally always re-enables the command.
            if (!disposed && result.HasErrors) report(string.Join("; ",
                result.Errors.Select(error => error.Message))); }
        catch (Exception exception) { if (!disposed) report(exception.Message); }
        finally { running = false; Activate.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// Refresh replaces Items and raises change notifications, so it is posted to the UI thread.
    /// </summary>
    private void OnPresetsChanged(object? sender, EventArgs args) => Dispatcher.UIThread.Post(Refresh);
    public void Dispose() { disposed = true; presets.PresetsChanged -= OnPresetsChanged; }
}

internal sealed class DesktopSecondaryModeActivationService : ISecondaryModeActivationService
{
    private IDispatcherService dispatcher;
    public DesktopSecondaryModeActivationService(IDispatcherService dispatcher) => this.dispatcher = dispatcher;

    public event Action<string, object?>? ActivationRequested;

    /// <summary>
    /// Raises ActivationRequested through the dispatcher service's Invoke rather than directly on
    /// the caller.
    /// </summary>
    public void Activate(string modeId, object? payload = null) =>
        dispatcher.Invoke(() => ActivationRequested?.Invoke(modeId, payload));
}
