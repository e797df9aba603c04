using System.Windows.Controls;

namespace ValsaNia.Features.AudioComponents.Controls;

/// <summary>
/// Shows the controls of <see cref="AudioControlPaneViewModel"/> one below the other, scrolling when they do not fit.
/// </summary>
internal sealed class AudioControlPaneView : UserControl
{
    public AudioControlPaneView(AudioControlPaneViewModel viewModel)
    {
        DataContext = viewModel;
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new ItemsControl { ItemsSource = viewModel.Controls },
        };
        _ = viewModel.RebuildAsync();
    }
}
