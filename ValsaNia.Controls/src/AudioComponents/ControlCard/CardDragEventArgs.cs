/*
 * Routed-event arguments for a card drag, exposing the dragged SectionHeader, which is also the
 * event source.
 */
using System.Windows;

namespace ValsaNia.Controls.AudioComponents.ControlCard;

public class CardDragEventArgs : RoutedEventArgs
{
    public SectionHeader Header { get; }

    public CardDragEventArgs(RoutedEvent routedEvent, SectionHeader header) : base(routedEvent, header)
    {
        Header = header;
    }
}
