using ValsaNia.Contracts.Features.Commands;

namespace ValsaNia.Contracts.Features.Settings.Commands;

/// <summary>
/// Opens the Settings window, optionally on a specific tab.
/// </summary>
public class ShowSettingsCommand(string? openTab = null, string? contextId = null) : ICommand
{
    /// <summary>
    /// Fixed identifier for this command; changing it breaks anything that looks the command up by
    /// id, such as hotkey bindings.
    /// </summary>
    public string Id => "D3AD3CBE-2C9F-41BB-9458-45DCC0697210";
    public string DisplayName => "Open settings";

    /// <summary>
    /// Both optional; null opens the settings window on its default tab without extra context.
    /// </summary>
    public string? OpenTab { get; } = openTab;
    public string? ContextId { get; } = contextId;
}
