/*
 * Routed-event payload naming the dragged section header, which is also the event source, and the
 * pointer press behind the drag.
 */
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class CardDragEventArgs : RoutedEventArgs
{
    public CardDragEventArgs(RoutedEvent routedEvent, SectionHeader header, PointerPressedEventArgs? pointerEvent)
        : base(routedEvent, header) => (Header, PointerEvent) = (header, pointerEvent);

    public SectionHeader Header { get; }
    /// <summary>
    /// Nullable, so handlers must check for null before use.
    /// </summary>
    public PointerPressedEventArgs? PointerEvent { get; }
}
