/*
 * Presents one file-browser entry, such as a drive, a folder, a file or a favourite shortcut, in
 * the shared content list. Required init properties fix what the entry is and whether it can be
 * opened or played. The registration icon and the connection status stay settable, and a change to
 * either notifies the Content properties that depend on it. Entries tied to an audio component
 * show a status badge whose colour and text follow ConnectionStatus.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.MediaBrowser.Services;

namespace ValsaNia.Features.MediaBrowser.UI;

internal sealed class FileBrowserEntryViewModel<TImage, TBrush>(
    MediaBrowserUiServices<TImage, TBrush> ui)
    : MediaBrowserContentItemViewModel<TImage, TBrush>
    where TImage : class
    where TBrush : class
{
    private TImage? _registrationIcon;
    private AudioComponentStatus? _connectionStatus;

    public required string FullPath { get; init; }
    public required string Name { get; init; }
    public required bool IsDirectory { get; init; }
    public required bool IsDrive { get; init; }
    public required bool CanPlay { get; init; }
    public DateTime? DateModified { get; init; }
    public long? Size { get; init; }
    public required string TypeDescription { get; init; }
    public required bool IsFavoriteShortcut { get; init; }
    public required FileBrowserEntryKind Kind { get; init; }
    public TImage? ShellIcon { get; set; }
    public TImage? RegistrationIcon
    {
        get => _registrationIcon;
        set
        {
            if (!SetField(ref _registrationIcon, value)) return;
            OnPropertyChanged(nameof(ContentRegistrationIcon));
        }
    }
    public string? AudioComponentId { get; init; }
    public AudioComponentStatus? ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (!SetField(ref _connectionStatus, value)) return;
            OnPropertyChanged(nameof(ContentStatusColor));
            OnPropertyChanged(nameof(ContentStatusText));
            OnPropertyChanged(nameof(IsContentStatusAnimating));
        }
    }
    /// <summary>
    /// Uses the current culture's general short date and time pattern; a missing date gives an
    /// empty string.
    /// </summary>
    public string DateModifiedText =>
        DateModified?.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;

    public string SizeText =>
        Size is long bytes ? FormatSize(bytes) : string.Empty;

    public override string ContentName => Name;
    public override string ContentSecondaryText => DateModifiedText;
    public override string ContentTypeText => TypeDescription;
    public override string ContentDetailText => SizeText;
    public override TImage? ContentRegistrationIcon => RegistrationIcon;
    public override TImage? ContentShellIcon => ShellIcon;
    public override string ContentIconGlyph => IsDirectory ? "\uF12B" : "\uE7C3";
    /// <summary>
    /// A null status or any unlisted status gives a null brush, and ContentStatusText below gives
    /// null text in the same cases.
    /// </summary>
    public override TBrush? ContentStatusColor => ConnectionStatus switch
    {
        AudioComponentStatus.Connected => ui.CreateBrush(46, 204, 113),
        AudioComponentStatus.Connecting => ui.CreateBrush(243, 156, 18),
        AudioComponentStatus.NotConnected => ui.CreateBrush(231, 76, 60),
        _ => null
    };
    public override string? ContentStatusText => ConnectionStatus switch
    {
        AudioComponentStatus.Connected => "Connected to HiFi Control",
        AudioComponentStatus.Connecting => "Connecting to HiFi Control…",
        AudioComponentStatus.NotConnected => "Not connected to HiFi Control",
        _ => null
    };
    /// <summary>
    /// The badge depends only on AudioComponentId being non-blank, not on ConnectionStatus, so it
    /// can appear before any status is known.
    /// </summary>
    public override bool ShowContentStatusBadge => !string.IsNullOrWhiteSpace(AudioComponentId);
    public override bool IsContentStatusAnimating =>
        ConnectionStatus == AudioComponentStatus.Connecting;
    public override bool CanOpenContent => IsDirectory;
    /// <summary>
    /// Only entries of kind FileSystem offer the open-in-explorer action; drives and shortcuts of
    /// other kinds do not.
    /// </summary>
    public override bool CanOpenInExplorer => Kind == FileBrowserEntryKind.FileSystem;
    public override bool CanPlayContent => CanPlay;

    /// <summary>
    /// Units step by 1024. For example, 1536 bytes is 1.5 KB, which Math.Ceiling rounds up to "2
    /// KB"; 1572864 bytes gives "1.5 MB"; anything under 1024 prints the raw byte count. N0 and N1
    /// use the current culture's separators.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{Math.Ceiling(bytes / 1024.0):N0} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:N1} MB";
        return $"{bytes / 1073741824.0:N1} GB";
    }
}
