/*
 * One read-only row in the up-next list; Duration is preformatted text, and HasSourceName is true
 * only when SourceName is non-empty.
 */
namespace ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public class UpNextTrackItemViewModel
{
    public int Position { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Duration { get; init; } = string.Empty;
    public bool IsNextUp { get; init; }
    public string SourceName { get; init; } = string.Empty;
    public bool HasSourceName => !string.IsNullOrEmpty(SourceName);
}
