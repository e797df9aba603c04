/*
 * An empty content frame that only wraps its content.
 */
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.General;

public sealed class CardFrame : ContentControl
{
    public CardFrame()
    {
    }
}
