/*
 * Handles a playback-device combo box, turning left clicks on list items, Enter while the list is
 * open, and plain Up/Down while it is closed into one selection path. Each path ends in
 * SelectDevice, which needs the DataContext to be the devices view model and its select command to
 * accept the item.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;

public partial class MusicPlayerPlaybackDevicesControl : UserControl
{
    public MusicPlayerPlaybackDevicesControl()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before the combo box's own bubbling key handling, so
        // Enter and the arrows can be claimed first.
        DevicesComboBox.AddHandler(KeyDownEvent, OnDeviceKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnDevicePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left presses inside a ComboBoxItem whose DataContext is a device item count.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed ||
            sender is not Control control ||
            control.DataContext is not PlaybackDeviceItemViewModel item ||
            !control.GetVisualAncestors().OfType<ComboBoxItem>().Any())
        {
            return;
        }

        SelectDevice(item);
        e.Handled = true;
    }

    private void OnDeviceKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MusicPlayerPlaybackDevicesControlViewModel viewModel)
        {
            return;
        }

        if (DevicesComboBox.IsDropDownOpen &&
            e.Key == Key.Enter)
        {
            if (DevicesComboBox.SelectedItem is PlaybackDeviceItemViewModel selectedItem)
            {
                SelectDevice(selectedItem);
            }

            e.Handled = true;
            return;
        }

        // Arrows with modifiers, or pressed while the list is open, are left to the combo box.
        if (DevicesComboBox.IsDropDownOpen ||
            e.Key is not (Key.Up or Key.Down) ||
            e.KeyModifiers != KeyModifiers.None ||
            viewModel.PlaybackDevices.Count == 0)
        {
            return;
        }

        var currentIndex = DevicesComboBox.SelectedIndex;
        var offset = e.Key == Key.Up ? -1 : 1;
        // Clamping holds the ends: index 0 with Up gives -1, clamped to 0, and no selection (-1)
        // with Down gives 0.
        var nextIndex = Math.Clamp(currentIndex + offset, 0, viewModel.PlaybackDevices.Count - 1);
        SelectDevice(viewModel.PlaybackDevices[nextIndex]);
        e.Handled = true;
    }

    private void SelectDevice(PlaybackDeviceItemViewModel item)
    {
        if (DataContext is not MusicPlayerPlaybackDevicesControlViewModel viewModel ||
            !viewModel.SelectPlaybackDeviceCommand.CanExecute(item))
        {
            return;
        }

        // The combo box is updated and closed before the command runs; a rejected CanExecute
        // leaves both unchanged.
        DevicesComboBox.SelectedItem = item;
        DevicesComboBox.IsDropDownOpen = false;
        viewModel.SelectPlaybackDeviceCommand.Execute(item);
    }
}
