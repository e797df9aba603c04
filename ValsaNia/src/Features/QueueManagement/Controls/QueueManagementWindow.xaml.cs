/*
 * Shows the track queue in its own window, matching the title bar to the theme once loaded, and
 * supports reordering by drag. A left press remembers an editable row, moving beyond the system
 * drag distance begins a move drag with that row as data, and dropping on another row executes the
 * view model's move command with both positions.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Utilities;

namespace ValsaNia.Features.QueueManagement.Controls
{
    public partial class QueueManagementWindow : Window
    {
        private Point _dragStartPoint;
        /// <summary>
        /// Remains null unless the last press landed on an editable row, which gates starting a
        /// drag.
        /// </summary>
        private QueueTrackItemViewModel? _draggedItem;

        public QueueManagementWindow(IServiceProvider serviceProvider)
        {
            InitializeComponent();
            DataContext = new QueueManagementWindowViewModel(serviceProvider);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Apply dark title bar to native window
            var useDarkTitleBar = TryFindResource("UseDarkTitleBar") is true;
            // The pattern match yields true only for a boxed true resource; a missing or non-bool
            // resource passes false.
            this.SetTitleBarDarkMode(useDarkTitleBar);
        }

        private void TrackRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _draggedItem = null;
            if (sender is FrameworkElement fe && fe.DataContext is QueueTrackItemViewModel item && item.CanEdit)
            {
                _draggedItem = item;
            }
        }

        private void TrackRow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves without a held left button, or after a press off an editable row, never start
            // a drag.
            if (_draggedItem == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(null);
            var diff = _dragStartPoint - position;

            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // The format name must match what Drop and DragOver look for; data from other drag
                // sources lacks it and is ignored.
                var dragData = new DataObject("QueueTrackItem", _draggedItem);
                DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
                // DoDragDrop blocks until drop or cancel, so the candidate is cleared only after
                // the drag completes.
                _draggedItem = null;
            }
        }

        private void TrackRow_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("QueueTrackItem"))
            {
                return;
            }

            var draggedItem = e.Data.GetData("QueueTrackItem") as QueueTrackItemViewModel;
            if (draggedItem == null)
            {
                return;
            }

            QueueTrackItemViewModel? targetItem = null;
            if (sender is FrameworkElement fe)
            {
                targetItem = fe.DataContext as QueueTrackItemViewModel;
            }

            // Dropping a row onto itself would be a no-op move, so no command is sent.
            if (targetItem == null || targetItem == draggedItem)
            {
                return;
            }

            var viewModel = DataContext as QueueManagementWindowViewModel;
            viewModel?.MoveTrackCommand.Execute(new MoveTrackParams { FromPosition = draggedItem.Position, ToPosition = targetItem.Position });
        }

        private void TrackRow_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("QueueTrackItem"))
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                e.Effects = DragDropEffects.Move;
            }
            e.Handled = true;
        }
    }
}
