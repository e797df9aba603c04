using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValsaNia.Features.Presets.Controls.Settings;

public partial class PresetSettingsPanel : UserControl
{
    #region Fields

    /// <summary>
    /// Position relative to this panel where the press began, used to measure the drag threshold.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Handle that was pressed and holds capture until a drag starts or the press ends.
    /// </summary>
    private FrameworkElement? _pendingDragHandle;
    /// <summary>
    /// Set from the moment the threshold is crossed until the queued drag finishes, blocking a
    /// second drag from starting.
    /// </summary>
    private bool _isDragging;

    #endregion

    #region Constructor

    public PresetSettingsPanel() => InitializeComponent();

    #endregion

    #region Event Handlers

    private void HotkeyDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ShowHotkeyRecordingDialog();
    }

    private void SetHotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHotkeyRecordingDialog();
    }

    private void ShowHotkeyRecordingDialog()
    {
        if (DataContext is not PresetSettingsViewModel viewModel)
        {
            return;
        }

        var dialog = new Features.Hotkeys.Controls.HotkeyRecordingDialog
        {
            ActionDisplayName = viewModel.Name,
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            viewModel.OnRecordKey(dialog.RecordedModifiers, dialog.RecordedKey);
        }
    }

    private void ActionItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Don't start pending drag if already dragging
        if (_isDragging)
        {
            return;
        }

        if (sender is not FrameworkElement handle || handle.Tag is not PresetActionItem)
        {
            return;
        }

        // Store the drag start point and which handle started it
        _dragStartPoint = e.GetPosition(this);
        _pendingDragHandle = handle;

        // Capture the mouse to this handle so we get events even outside the element
        if (!handle.CaptureMouse())
        {
            // Without capture the move events are not reliable, so no pending drag is kept.
            _pendingDragHandle = null;
        }

        e.Handled = true;
    }

    private void ActionItem_MouseMove(object sender, MouseEventArgs e)
    {
        // Check if we have a pending drag
        if (_isDragging || _pendingDragHandle is not FrameworkElement handle || handle.Tag is not PresetActionItem item)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // False alarm
            EndPendingDrag();
            return;
        }

        var currentPos = e.GetPosition(this);
        var diff = currentPos - _dragStartPoint;

        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Threshold reached - schedule the actual drag to start AFTER the current
        // mouse event handling completes. This prevents WPF from treating the drop
        // as coming from within the pointer-capturing element's context.
        _isDragging = true;
        // Capture is released before the drag, since DoDragDrop does its own mouse tracking.
        EndPendingDrag();

        e.Handled = true;

        // Input priority runs the drag after this handler returns but before later input is
        // processed.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                try
                {
                    // Only start the drag if the mouse button is still down and element is still valid
                    if (Mouse.LeftButton != MouseButtonState.Pressed || !IsLoaded || !handle.IsVisible)
                    {
                        return;
                    }

                    // Make sure the item being dragged is still part of the actions
                    if (DataContext is not PresetSettingsViewModel viewModelRef ||
                        !viewModelRef.PresetActions.Contains(item))
                    {
                        return;
                    }

                    var dataObject = new DataObject(typeof(PresetActionItem), item);
                    DragDrop.DoDragDrop(handle, dataObject, DragDropEffects.Move);
                }
                finally
                {
                    // Cleared in every case, including early returns and exceptions, so later
                    // drags are not blocked for good.
                    _isDragging = false;
                }
            }));
    }

    private void ActionItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Just end pending drag, the click is handled by the button
        EndPendingDrag();
    }

    private void ActionItem_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be lost elsewhere, for example by a dialog opening; dropping the handle ends
        // the pending drag.
        _pendingDragHandle = null;
    }

    private void EndPendingDrag()
    {
        var handle = _pendingDragHandle;
        _pendingDragHandle = null;

        // Only releases capture this handle still holds, so it does not disturb capture taken by
        // another element.
        if (handle?.IsMouseCaptured == true)
        {
            handle.ReleaseMouseCapture();
        }
    }

    private void ActionsItemsControl_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(PresetActionItem)))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void ActionsItemsControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(PresetActionItem)))
        {
            return;
        }

        if (DataContext is not PresetSettingsViewModel viewModel)
        {
            return;
        }

        // GetDataPresent above makes the cast safe to assume non-null here.
        var droppedItem = (PresetActionItem)e.Data.GetData(typeof(PresetActionItem))!;
        var dropIndex = GetDropTargetIndex(e);

        // Use MoveActionToIndex for more precise drag-and-drop
        viewModel.MoveActionToIndex(droppedItem, dropIndex);

        e.Handled = true;
    }

    /// <summary>
    /// Returns the index of the first row whose vertical middle is below the drop point; unrealised
    /// rows are skipped.
    /// </summary>
    private int GetDropTargetIndex(DragEventArgs e)
    {
        if (DataContext is not PresetSettingsViewModel viewModel)
        {
            return 0;
        }

        // Get the position of the drop relative to the items container
        var dropPosition = e.GetPosition(ActionsItemsControl);

        // Get the actions count
        var actionsCount = viewModel.PresetActions.Count;
        if (actionsCount == 0)
        {
            return 0;
        }

        // Find which container the drop position is over and determine if it should be
        // inserted before or after based on vertical center of each container
        for (var index = 0; index < actionsCount; index++)
        {
            var container = ActionsItemsControl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (container is not null)
            {
                var containerTopLeft = container.TranslatePoint(new Point(0, 0), ActionsItemsControl);
                var containerCenterY = containerTopLeft.Y + (container.ActualHeight / 2);

                if (dropPosition.Y < containerCenterY)
                {
                    // Drop in the upper half of this container - insert at this position
                    return index;
                }
            }
        }

        // Drop is below all containers - insert at the end
        return actionsCount - 1;
    }

    #endregion
}
