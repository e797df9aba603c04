/*
 * Adapts one file browser entry into the shared content-item shape that the content viewer binds
 * to. Most data arrives once through required init properties. Only RegistrationIcon and
 * ConnectionStatus can change later, and their setters raise change notices for the derived
 * Content* properties that read them, so bound views refresh. Status color, text and animation all
 * derive from ConnectionStatus, while badge visibility depends only on whether an AudioComponentId
 * is present.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.MediaBrowser.Services;

namespace ValsaNia.Features.MediaBrowser.UI;

/// <summary>
///     Content entry for file browser entries; directories may open.
/// </summary>
internal sealed class FileBrowserEntryViewModel : MediaBrowserContentItemViewModel
{
    private System.Windows.Media.Imaging.BitmapImage? _registrationIcon;

    public required string FullPath { get; init; }

    public required string Name { get; init; }

    public required bool IsDirectory { get; init; }

    public required bool IsDrive { get; init; }

    public required bool CanPlay { get; init; }

    public required string TypeDescription { get; init; }

    public required bool IsFavoriteShortcut { get; init; }

    public required FileBrowserEntryKind Kind { get; init; }

    public DateTime? DateModified { get; init; }

    public long? Size { get; init; }

    public ImageSource? ShellIcon { get; init; }

    public System.Windows.Media.Imaging.BitmapImage? RegistrationIcon
    {
        get => _registrationIcon;
        set
        {
            if (!SetField(ref _registrationIcon, value))
            {
                return;
            }

            // ContentRegistrationIcon is a computed override over this property, so without this
            // notice any view bound to it would keep showing the old bitmap.
            OnPropertyChanged(nameof(ContentRegistrationIcon));
        }
    }

    public string? AudioComponentId { get; init; }

    private AudioComponentStatus? _connectionStatus;
    public AudioComponentStatus? ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (!SetField(ref _connectionStatus, value))
            {
                return;
            }

            // These are raised only when the status actually changed; all three derived values
            // read ConnectionStatus and would otherwise go stale in the view.
            OnPropertyChanged(nameof(ContentStatusColor));
            OnPropertyChanged(nameof(ContentStatusText));
            OnPropertyChanged(nameof(IsContentStatusAnimating));
        }
    }


    /// <summary>
    /// The "g" format gives the current culture's short date plus short time; a null date yields an
    /// empty string rather than placeholder text.
    /// </summary>
    public string DateModifiedText => DateModified?.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;

    public string SizeText => Size is { } bytes ? FormatSize(bytes) : string.Empty;

    public override string ContentName => Name;

    public override string ContentSecondaryText => DateModifiedText;

    public override string ContentTypeText => TypeDescription;

    public override string ContentDetailText => SizeText;

    public override System.Windows.Media.Imaging.BitmapImage? ContentRegistrationIcon => RegistrationIcon;

    public override ImageSource? ContentShellIcon => ShellIcon;

    public override string ContentIconGlyph => IsDirectory ? "\uF12B" : "\uE7C3";

    /// <summary>
    /// A new brush is created on every read. A null or unlisted status gives no color.
    /// </summary>
    public override SolidColorBrush? ContentStatusColor => ConnectionStatus switch
    {
        AudioComponentStatus.Connected => new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 204, 113)),
        AudioComponentStatus.Connecting => new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 156, 18)),
        AudioComponentStatus.Disconnected => new SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 76, 60)),
        _ => null
    };

    public override string? ContentStatusText => ConnectionStatus switch
    {
        AudioComponentStatus.Connected => "Connected to HiFi Control",
        AudioComponentStatus.Connecting => "Connecting to HiFi Control…",
        AudioComponentStatus.Disconnected => "Not connected to HiFi Control",
        _ => null
    };

    /// <summary>
    /// The badge shows for any entry tied to an audio component, even while ConnectionStatus is
    /// still null; in that case the color and text are null.
    /// </summary>
    public override bool ShowContentStatusBadge => !string.IsNullOrWhiteSpace(AudioComponentId);

    public override bool IsContentStatusAnimating => ConnectionStatus == AudioComponentStatus.Connecting;

    public override bool CanOpenContent => IsDirectory;

    public override bool CanOpenInExplorer => Kind == FileBrowserEntryKind.FileSystem;

    public override bool CanPlayContent => CanPlay;

    /// <summary>
    /// Units step by powers of 1024, and the number text follows the current culture. Kilobytes
    /// round up: 1500 bytes is 1.46, shown as "2 KB", and even 1025 bytes shows as 2 KB. Megabytes
    /// and gigabytes keep one decimal: 5000000 bytes is 4.77, shown as "4.8 MB". Negative input
    /// falls into the first branch.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024L * 1024)
        {
            return $"{Math.Ceiling(bytes / 1024.0):N0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / 1048576.0:N1} MB";
        }

        return $"{bytes / 1073741824.0:N1} GB";
    }
}
