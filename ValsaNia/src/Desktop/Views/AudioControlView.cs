/*
 * Lays out the audio page's amplifier and player cards, switching them between a side-by-side and
 * a stacked layout as the view or its scroll page resizes, and hooks up a card reorder controller
 * that reads both card collections from the view model and saves new orders back to it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard;
using ValsaNia.Mac.Controls.ControlCards;

namespace ValsaNia.Desktop.Views
{
    public partial class AudioControlView : UserControl
    {
        private readonly CardReorderController _reorder;

        public AudioControlView()
        {
            InitializeComponent();
            // With no DesktopViewModel as context, the getter returns no collections and saving
            // does nothing.
            _reorder = new CardReorderController(
                this,
                DragGhostLayer,
                AudioPage,
                () => DataContext is DesktopViewModel viewModel
                    ? [viewModel.AmplifierControlViews, viewModel.PlayerControlViews]
                    : [],
                views => (DataContext as DesktopViewModel)?.ControlCards?.SaveOrder(views));

            DataContextChanged += (_, _) => _reorder.Cancel();
            SizeChanged += (_, _) => ArrangeCards();
            AudioPage.SizeChanged += (_, _) => ArrangeCards();
        }

        private void ArrangeCards()
        {
            var compact = Bounds.Width < 772;
            AudioCards.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,*");
            AudioCards.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "*");
            AudioPage.VerticalScrollBarVisibility = compact
                ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
            PageScrollPill.IsVisible = compact;
            // At 700 wide with a 600-high page, each card is max(480, 594) = 594; NaN in the wide
            // layout lets the grid size the cards.
            var cardHeight = compact ? System.Math.Max(480, AudioPage.Bounds.Height - 6) : double.NaN;
            AmplifierCard.Height = cardHeight;
            PlayerCard.Height = cardHeight;
            Grid.SetColumn(PlayerCard, compact ? 0 : 1);
            Grid.SetRow(PlayerCard, compact ? 1 : 0);
        }
    }
}
