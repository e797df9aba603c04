/*
 * Win32 values used with the user32 and DWM imports: the hotkey message and ids, modifier and
 * virtual-key codes, DWM attribute, extended window styles, SetWindowPos and ShowWindow flags, and
 * system menu values.
 */
namespace ValsaNia.Utilities;

public sealed class WindowsApiConstants
{
    public const int WM_HOTKEY   = 0x0312;
    /// <summary>
    /// Identifiers passed to RegisterHotKey; WM_HOTKEY reports the matching id in wParam, so each
    /// must be distinct per window.
    /// </summary>
    public const int HOTKEY_ID_VOLUME_UP = 1;
    public const int HOTKEY_ID_VOLUME_DOWN = 2;
    public const int HOTKEY_ID_GLOBAL_VOLUME_UP = 3;
    public const int HOTKEY_ID_GLOBAL_VOLUME_DOWN = 4;
    public const int HOTKEY_ID_SPOTIFY_LIKE = 5;

    /// <summary>
    /// Modifier bits are combined with OR, e.g. MOD_CONTROL | MOD_SHIFT = 0x0006.
    /// </summary>
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_ALT     = 0x0001;
    public const uint MOD_SHIFT   = 0x0004;

    /// <summary>
    /// Plus has two virtual keys: VK_ADD is the numeric keypad key and VK_OEM_PLUS the main-row
    /// key; minus below follows the same split.
    /// </summary>
    public const uint VK_ADD     = 0x6B;
    public const uint VK_OEM_PLUS = 0xBB;
    
    public const uint VK_SUBTRACT = 0x6D;
    public const uint VK_OEM_MINUS = 0xBD;
    
    public const uint VK_L        = 0x4C;
    public const uint VK_SPACE = 0x20;
    /// <summary>
    /// 0x6E is the numeric keypad decimal key.
    /// </summary>
    public const uint VK_DOT = 0x6E;
    public const uint VK_LEFT = 0x25;
    public const uint VK_RIGHT = 0x27;
    
    public const uint VK_MEDIA_NEXT_TRACK = 0xB0;
    public const uint VK_MEDIA_PREV_TRACK = 0xB1;
    public const uint VK_MEDIA_STOP = 0xB2;
    public const uint VK_MEDIA_PLAY_PAUSE = 0xB3;
    
    public const uint VK_VOLUME_MUTE = 0xAD;
    public const uint VK_VOLUME_DOWN = 0xAE;
    public const uint VK_VOLUME_UP = 0xAF;

    /// <summary>
    /// DWMWA_USE_IMMERSIVE_DARK_MODE is the attribute index passed to DwmSetWindowAttribute.
    /// </summary>
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Index for reading or writing extended styles with GetWindowLong/SetWindowLong; the WS_EX_
    /// values below are flags combined with OR.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const uint WS_EX_NOACTIVATE = 0x08000000;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_LAYERED = 0x00080000;

    /// <summary>
    /// SetWindowPos flags combine with OR; SWP_NOSIZE | SWP_NOMOVE = 0x0003 leaves size and
    /// position unchanged.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_SHOWWINDOW = 0x0040;
    public const uint SWP_NOOWNERZORDER = 0x0200;
    public const uint SWP_NOSENDCHANGING = 0x0400;
    public const uint SWP_ASYNCWINDOWPOS = 0x4000;

    /// <summary>
    /// ShowWindow commands; SW_SHOWNA shows the window without activating it.
    /// </summary>
    public const int SW_SHOWNA = 8;
    public const int SW_HIDE = 0;
    public const int SW_SHOW = 5;
    public const int SW_RESTORE = 9;

    public const uint WM_CLOSE = 0x0010;
    public const uint WM_SYSCOMMAND = 0x0112;
    /// <summary>
    /// MF_STRING is 0, so OR-ing it into menu flags changes nothing.
    /// </summary>
    public const uint MF_SEPARATOR = 0x00000800;
    public const uint MF_STRING = 0x00000000;
    /// <summary>
    /// SC_MINIMIZE is the wParam of a WM_SYSCOMMAND minimize request.
    /// </summary>
    public const int SC_MINIMIZE = 0xF020;
    public const int SC_QUIT = 0x1000;
}
