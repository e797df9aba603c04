using System.Windows.Controls;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// Shows the cards of <see cref="AudioControlPaneViewModel"/> (AudioComponentControlCard, whose controls can be
/// reordered by dragging) one below the other, scrolling when they do not fit.
/// </summary>
internal sealed class AudioControlPaneView : UserControl
{
    public AudioControlPaneView(AudioControlPaneViewModel viewModel)
    {
        DataContext = viewModel;
        var cards = new StackPanel();
        foreach (var card in viewModel.Cards)
            cards.Children.Add(new AudioComponentControlCard { DataContext = card });
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cards };
        _ = viewModel.RebuildAsync();
    }
}
