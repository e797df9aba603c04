using Avalonia.Input;
using Avalonia.Interactivity;
using ValsaNia.Presentation.ViewModels;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class CardDragEventArgs : RoutedEventArgs
{
    public SectionHeader Header { get; }
    /// <summary>
    /// Nullable, so handlers must allow a drag without its starting press.
    /// </summary>
    public PointerPressedEventArgs? PointerEvent { get; }
}
