/*
 * P/Invoke declarations for registering and unregistering global hotkeys in user32 and for setting
 * DWM window attributes.
 */
namespace ValsaNia.Utilities;

using System.Runtime.InteropServices;

internal static partial class WindowsImports
{
    /// <summary>
    /// SetLastError lets callers read the failure reason with Marshal.GetLastWin32Error when this
    /// returns false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Returns an HRESULT; zero means success.
    /// </summary>
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
}
