/*
 * Switches a window's title bar between dark and light by setting the DWM immersive dark mode
 * attribute on its native handle.
 */
namespace ValsaNia.Utilities;

using System.Windows;
using System.Windows.Interop;

internal static class WindowExtensions
{
    public static void EnableDarkTitleBar(this Window window)
    {
        window.SetTitleBarDarkMode(useDark: true);
    }

    public static void SetTitleBarDarkMode(this Window window, bool useDark)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's native source exists, so calls made before then do
        // nothing.
        if (handle == nint.Zero)
        {
            return;
        }

        // DWM reads this attribute as a 4-byte integer boolean.
        int attributeValue = useDark ? 1 : 0;
        WindowsImports.DwmSetWindowAttribute(handle, WindowsApiConstants.DWMWA_USE_IMMERSIVE_DARK_MODE, ref attributeValue, sizeof(int));
    }
}
