using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features.Commands;
using ModifierKeys = ValsaNia.Contracts.Features.Commands.ModifierKeys;

namespace ValsaNia.Features.Scenes.Controls.Settings;

public partial class SceneSettingsPanel : UserControl
{
    private Point _dragStartPoint;
    private bool _isDragging;

    public SceneSettingsPanel()
    {
        InitializeComponent();
    }

    private void HotkeyDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Start recording mode, then show and focus the capture box
        if (DataContext is SceneSettingsViewModel viewModel)
        {
            // The handler is attached on each click and removes itself on the first raise;
            // clicking twice before recording starts attaches it twice.
            viewModel.HotkeyRecordingStarted += OnHotkeyRecordingStarted;
            viewModel.StartRecordHotkeyCommand.Execute(null);
        }
    }

    private void OnHotkeyRecordingStarted(object? sender, EventArgs e)
    {
        // Unsubscribe from the event
        if (DataContext is SceneSettingsViewModel viewModel)
        {
            // Removing the handler here makes each subscription fire once.
            viewModel.HotkeyRecordingStarted -= OnHotkeyRecordingStarted;
        }
        
        // Defer showing and focusing the capture box to the dispatcher queue.
        Dispatcher.InvokeAsync(() =>
        {
            HotkeyRecordingCapture.Visibility = Visibility.Visible;
            // The capture box is declared non-focusable in XAML and becomes focusable only here,
            // so it cannot take focus while hidden.
            HotkeyRecordingCapture.Focusable = true;
            HotkeyRecordingCapture.Focus();
        });
    }

    private void HotkeyRecordingCapture_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview stage so the TextBox never types the key or moves focus on Tab.
        HotkeyRecordingCapture_KeyDown(sender, e);
        e.Handled = true;
    }

    private void HotkeyRecordingCapture_KeyDown(object sender, KeyEventArgs e)
    {
        // Called from the preview handler, because a key handled in the preview stage does not
        // reach this handler through the KeyDown event.
        e.Handled = true;
        
        if (DataContext is not SceneSettingsViewModel viewModel)
            return;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without this,
        // every Alt combination would read as Key.System.
        Key actualKey = e.Key == Key.System ? e.SystemKey : e.Key;

        // Check modifier state at the time of this key press
        ModifierKeys modifiers = GetCurrentModifiers();

        // Show any held modifiers immediately in the display
        viewModel.UpdateRecordingModifiers(modifiers);

        // Modifier-only presses have no actionable key yet — just wait for the actual key
        if (IsModifierKey(actualKey))
            return;

        // Convert actualKey to VK equivalent and check for multimedia keys
        uint vk = KeyToVirtualKey(actualKey);
        bool isMultimedia = IsMultimediaKey(actualKey);

        // Proceed if the key maps to a virtual key and either:
        // - modifiers are held, OR
        // - it's a multimedia key (allowed standalone without modifiers)
        if ((modifiers == ModifierKeys.None && !isMultimedia) || vk == 0)
            return; // No modifiers on a non-multimedia key, or unmapped key — ignore (don't clear)

        viewModel.OnRecordKey(modifiers, vk);
    }

    private void HotkeyRecordingCapture_KeyUp(object sender, KeyEventArgs e)
    {
        e.Handled = true;

        if (DataContext is SceneSettingsViewModel viewModel)
        {
            // Modifiers are read again on release so the display drops a modifier as soon as it is
            // let go.
            viewModel.UpdateRecordingModifiers(GetCurrentModifiers());
        }
    }

    /// <summary>
    /// Reads raw hardware key state to build a ModifierKeys flags value.
    /// Used instead of Keyboard.Modifiers because a non-modifier key never
    /// includes modifier bits in e.KeyboardDevice.Modifiers.
    /// </summary>
    private static ModifierKeys GetCurrentModifiers()
    {
        ModifierKeys modifiers = ModifierKeys.None;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) modifiers |= ModifierKeys.Control;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) modifiers |= ModifierKeys.Alt;
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) modifiers |= ModifierKeys.Shift;
        return modifiers;
    }

    private static bool IsModifierKey(Key key) =>
        key == Key.LeftCtrl || key == Key.RightCtrl ||
        key == Key.LeftAlt  || key == Key.RightAlt  ||
        key == Key.LeftShift || key == Key.RightShift ||
        key == Key.LWin || key == Key.RWin;

    private static bool IsMultimediaKey(Key key) =>
        key == Key.MediaPlayPause || key == Key.MediaStop ||
        key == Key.MediaNextTrack || key == Key.MediaPreviousTrack ||
        key == Key.VolumeMute || key == Key.VolumeDown || key == Key.VolumeUp;

    /// <summary>
    /// Converts a single WPF Key to its Windows virtual key code.
    /// Modifier bits are intentionally excluded — modifiers are stored separately.
    /// </summary>
    private static uint KeyToVirtualKey(Key key)
    {
        // A–Z: WPF Key.A=44 … Key.Z=69,  VK_A=0x41 … VK_Z=0x5A
        if (key >= Key.A && key <= Key.Z)   return (uint)(0x41 + (key - Key.A));
        // 0–9: WPF Key.D0=34 … Key.D9=43,  VK_0=0x30 … VK_9=0x39
        if (key >= Key.D0 && key <= Key.D9) return (uint)(0x30 + (key - Key.D0));
        // NumPad 0–9: WPF Key.NumPad0=74 … Key.NumPad9=83, VK_NUMPAD0=0x60 … VK_NUMPAD9=0x69
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return (uint)(0x60 + (key - Key.NumPad0));
        // F1–F12: WPF Key.F1=90 … Key.F12=101, VK_F1=0x70 … VK_F12=0x7B
        if (key >= Key.F1 && key <= Key.F12) return (uint)(0x70 + (key - Key.F1));
        // Other common keys
        return key switch
        {
            Key.Space          => 0x20,
            Key.Return         => 0x0D,
            Key.Escape         => 0x1B,
            Key.Tab            => 0x09,
            Key.Back           => 0x08,
            Key.Delete         => 0x2E,
            Key.Home           => 0x24,
            Key.End            => 0x23,
            Key.PageUp         => 0x21,
            Key.PageDown       => 0x22,
            Key.Left           => 0x25,
            Key.Up             => 0x26,
            Key.Right          => 0x27,
            Key.Down           => 0x28,
            Key.Add            => 0x6B,
            Key.Subtract       => 0x6D,
            Key.OemPlus        => 0xBB,
            Key.OemMinus       => 0xBD,
            // Multimedia keys
            Key.MediaPlayPause => 0xB3,
            Key.MediaStop      => 0xB2,
            Key.MediaNextTrack => 0xB0,
            Key.MediaPreviousTrack => 0xB1,
            Key.VolumeMute     => 0xAD,
            Key.VolumeDown     => 0xAE,
            Key.VolumeUp       => 0xAF,
            _                  => 0
        };
    }

    // Drag and drop handlers

    private void ActionItem_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        Point currentPosition = e.GetPosition(this);

        // The first move with the button pressed only records the start point; a drag can begin
        // only on a later move.
        if (!_isDragging)
        {
            _dragStartPoint = currentPosition;
            _isDragging = true;
            return;
        }

        // Check if mouse has moved enough to start drag
        if (Math.Abs(currentPosition.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is not FrameworkElement element || element.Tag is not SceneActionItem actionItem)
            return;

        // Cleared before DoDragDrop, which blocks until the drop ends, so the next press starts a
        // fresh measurement.
        _isDragging = false;

        // Create data object with the action item
        var dataObject = new DataObject(typeof(SceneActionItem), actionItem);

        // Start drag and drop
        DragDrop.DoDragDrop(sender as DependencyObject ?? this, dataObject, DragDropEffects.Move);
    }

    private void ActionsItemsControl_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(SceneActionItem)))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Only SceneActionItem data is accepted, and only as a move.
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void ActionsItemsControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(SceneActionItem)))
            return;

        if (DataContext is not SceneSettingsViewModel viewModel)
            return;

        var droppedItem = (SceneActionItem)e.Data.GetData(typeof(SceneActionItem))!;
        int targetIndex = GetDropTargetIndex(e);
        
        viewModel.MoveActionToIndex(droppedItem, targetIndex);
        e.Handled = true;
        // Also cleared here in case the drop lands while the flag is still set.
        _isDragging = false;
    }

    private int GetDropTargetIndex(DragEventArgs e)
    {
        if (DataContext is not SceneSettingsViewModel viewModel)
            return 0;

        Point dropPosition = e.GetPosition(ActionsItemsControl);
        int count = viewModel.SceneActions.Count;
        
        if (count == 0)
            return 0;

        // Find which item the drop position is over
        for (int i = 0; i < count; i++)
        {
            var container = ActionsItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
            // Items without a generated container are skipped, so the index can only land on an
            // item that has one.
            if (container == null)
                continue;
            
            // Each item's top is taken in ActionsItemsControl coordinates, matching dropPosition,
            // so the midpoint test compares like with like.
            Point itemPosition = container.TranslatePoint(new Point(0, 0), ActionsItemsControl);
            double itemHeight = container.ActualHeight / 2;
            double threshold = itemPosition.Y + itemHeight;

            // The first item whose vertical midpoint lies below the cursor wins. Example: items 30
            // high at Y 0 and 30, a drop at Y 20 passes item 0's midpoint of 15 and falls under
            // item 1's midpoint of 45, giving index 1.
            if (dropPosition.Y < threshold)
                return i;
        }

        // A drop below the midpoint of the last item moves the action to the last index, so "after
        // the last" and "onto the last" give the same result.
        return count - 1;
    }
}
