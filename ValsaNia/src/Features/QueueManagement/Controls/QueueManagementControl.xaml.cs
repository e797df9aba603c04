/*
 * Hosts the track queue as mode content and lets editable rows be reordered by dragging.
 * Mouse-down picks a candidate row, mouse-move starts a drag past the system threshold, and drop
 * sends the dragged and target rows' positions to the view model's move command; activation
 * reloads the same view model.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValsaNia.Features.QueueManagement.Controls
{
    public partial class QueueManagementControl : UserControl, Contracts.Features.ApplicationFeatures.ISecondaryModeContentInitializer, ApplicationFeatures.Modes.IModeContentInitializer
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Set on mouse-down and read on mouse-move; a null item means no drag may start.
        /// </summary>
        private Point _dragStartPoint;
        private QueueTrackItemViewModel? _draggedItem;

        public QueueManagementControl(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            InitializeComponent();
            DataContext = new QueueManagementWindowViewModel(serviceProvider);
        }

        /// <summary>
        /// The reload task is discarded, so activation does not wait for it; the payload is unused.
        /// </summary>
        public void OnActivated(object? payload)
        {
            // The content is kept between activations, so each opening reloads the controlled player's queue.
            _ = (DataContext as QueueManagementWindowViewModel)?.RefreshAsync();
        }

        private void TrackRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _draggedItem = null;
            // Clearing first keeps a press on a read-only row from reusing an earlier candidate.
            if (sender is FrameworkElement fe && fe.DataContext is QueueTrackItemViewModel item && item.CanEdit)
            {
                _draggedItem = item;
            }
        }

        private void TrackRow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_draggedItem == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(null);
            var diff = _dragStartPoint - position;

            // With a 4-pixel threshold, a 3-pixel nudge stays a click while 5 pixels on either
            // axis starts a drag.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var dragData = new DataObject("QueueTrackItem", _draggedItem);
                DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
                // DoDragDrop returns only after the drop ends; clearing here stops the same press
                // from starting a second drag.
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

            // Drops on a non-track element or on the dragged row itself are ignored.
            if (targetItem == null || targetItem == draggedItem)
            {
                return;
            }

            var viewModel = DataContext as QueueManagementWindowViewModel;
            // Dragging the row at position 2 onto the one at 5 sends From 2, To 5.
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
            // Marking the event handled keeps outer elements from overriding the chosen effect.
            e.Handled = true;
        }

    }
}
