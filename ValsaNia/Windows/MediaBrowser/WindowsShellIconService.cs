/*
 * Turns paths into small shell icons for the Media Browser. It calls SHGetFileInfo, converts the
 * returned icon handle into a frozen WPF bitmap and destroys the handle. Results, including null
 * for a failed lookup, are cached for the object's lifetime per key, so files cost one shell call
 * per extension.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// The Windows shell's small icon for a file, folder or drive in the Media Browser's file browser (SHGetFileInfo).
/// Folders and files share one icon per kind or extension; drives and shell places use their own path's icon.
/// </summary>
internal sealed class WindowsShellIconService
{
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeNormal = 0x80;
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiSmallIcon = 0x1;
    private const uint ShgfiUseFileAttributes = 0x10;

    /// <summary>
    /// Case-insensitive keys let ".MP3" and ".mp3" share one entry; under concurrent misses
    /// GetOrAdd may run Load twice, and each run frees its own handle.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ImageSource? GetIcon(string path, bool isDirectory, bool isDrive = false, bool usePathIcon = false)
    {
        var ownIcon = isDrive || usePathIcon;
        // For "D:\Music\a.flac" the key is ".flac", any directory uses "<folder>", and a drive or
        // a usePathIcon request uses the full path.
        var key = ownIcon ? path : isDirectory ? "<folder>" : Path.GetExtension(path);
        return _cache.GetOrAdd(key, _ => Load(path, isDirectory, ownIcon));
    }

    private static ImageSource? Load(string path, bool isDirectory, bool ownIcon)
    {
        // Without ShgfiUseFileAttributes the shell inspects the real item; with it only the name
        // and the attribute passed below count, so the path need not exist.
        var flags = ShgfiIcon | ShgfiSmallIcon | (ownIcon ? 0 : ShgfiUseFileAttributes);
        var info = new ShFileInfo();
        if (SHGetFileInfo(path, isDirectory ? FileAttributeDirectory : FileAttributeNormal, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), flags) == IntPtr.Zero
            || info.hIcon == IntPtr.Zero)
            return null;

        try
        {
            // The bitmap keeps its own copy of the pixels, so the handle can be destroyed in
            // finally; Freeze lets the cached image be used from any thread.
            var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
