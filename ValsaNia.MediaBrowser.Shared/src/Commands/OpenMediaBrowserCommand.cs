using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.MediaBrowser.Commands;

/// <summary>
/// Command that opens the media browser dialog window.
/// </summary>
internal class OpenMediaBrowserCommand : IHotkeyCommand
{
    /// <inheritdoc />
    public string Id
    {
        // Constant identifier, returned unchanged on every call.
        get { return "A2B3C4D5-E6F7-48A9-B0C1-D2E3F4A5B6C7"; }
    }

    /// <inheritdoc />
    public string DisplayName
    {
        get { return "Open Media Browser"; }
    }

    /// <inheritdoc />
    public string Key
    {
        get { return "OpenMediaBrowserHotKey"; }
    }

    /// <inheritdoc />
    public Hotkey DefaultHotkey
    {
        // Default combination is Ctrl+Alt+Shift+F.
        get
        {
            // 70 is the virtual key code of the F key.
            return new Hotkey(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift, 70u);
        }
    }

    /// <inheritdoc />
    public string CategoryDisplayName 
    { 
        get { return "Player controls"; } 
    }
}
