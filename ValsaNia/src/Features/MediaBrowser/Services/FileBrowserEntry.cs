namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// One row in the file-browser view: a directory or a playable audio file.
/// </summary>
/// <param name="FullPath">Absolute path. For directories lists, this is the directory to descend into; for audio entries, the file to play.</param>
/// <param name="Name">Display name (just the file/folder name, no path).</param>
/// <param name="IsDirectory"><c>true</c> when this entry should be navigable rather than playable.</param>
/// <param name="IsDrive"><c>true</c> for the root-level drive entries when no base path is set; used for icon selection.</param>
/// <param name="DateModified">Last modification timestamp. <c>null</c> if not yet computed.</param>
/// <param name="Size">File size in bytes for audio files; <c>null</c> for directories.</param>
/// <param name="TypeDescription">Friendly type label -- "Folder" for directories, the audio extension for files.</param>
/// <param name="IsFavoriteShortcut"><c>true</c> when this row is a shortcut to a favorite.</param>
/// <param name="Kind">Where this entry comes from.</param>
/// <param name="AudioComponentId">Owning Device identifier, if any.</param>
internal sealed record FileBrowserEntry(string FullPath,
                                        string Name,
                                        bool IsDirectory,
                                        bool IsDrive,
                                        DateTime? DateModified,
                                        long? Size,
                                        string TypeDescription,
                                        bool IsFavoriteShortcut = false,
                                        FileBrowserEntryKind Kind = FileBrowserEntryKind.FileSystem,
                                        string? AudioComponentId = null)
{
    /// <summary>
    /// Whether this row can be played. Only file-system entries qualify: directories and supported audio files.
    /// </summary>
    public bool CanPlay => Kind == FileBrowserEntryKind.FileSystem && (IsDirectory || FileBrowserService.IsSupportedAudioFile(FullPath));
}
