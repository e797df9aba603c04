/*
 * A list box item that carries a fixed integer weight.
 */
using System.Windows.Controls;

namespace ValsaNia.Features.Settings.Controls;
internal class WeightedListBoxItem : ListBoxItem
{
    public WeightedListBoxItem(int weight)
    {
        Weight = weight;
    }

    public int Weight { get; }
}
