/*
 * Records one key combination in a modal dialog. Every key down or key up recomputes the held
 * Ctrl, Alt and Shift keys from the keyboard state and shows them as a live prompt. The dialog
 * closes with `DialogResult` true when either of two things happens. One is a non-modifier key
 * that maps to a virtual-key code, pressed with at least one modifier held. The other is a volume
 * or media key pressed alone. `AcceptSpecialInputKey` closes it with an external code and no
 * modifiers, and Cancel closes it with false. The caller reads `RecordedModifiers` and
 * `RecordedKey` after `ShowDialog` returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Utilities;
using ModifierKeys = ValsaNia.Contracts.Features.Commands.ModifierKeys;

namespace ValsaNia.Features.Hotkeys.Controls;

public partial class HotkeyRecordingDialog
{
    /// <summary>
    /// Holds the modifiers down at the most recent key event. It is used for the prompt and copied
    /// into `RecordedModifiers` when a key is accepted.
    /// </summary>
    private ModifierKeys _currentModifiers;

    public string ActionDisplayName
    {
        get => RecordingActionName.Text;
        // Reading the property returns the prefixed text, not the value that was set.
        set => RecordingActionName.Text = "Recording hotkey for: " + value;
    }

    public ModifierKeys RecordedModifiers { get; private set; }
    public uint RecordedKey { get; private set; }

    public HotkeyRecordingDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Centers the dialog on its owner. For example, an owner at Left 100 and 800 wide with a
    /// 400-wide dialog gives 100 + (800 - 400) / 2 = 300.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var useDarkMode = TryFindResource("UseDarkTitleBar") is bool b && b;
        this.SetTitleBarDarkMode(useDarkMode);

        if (Owner != null)
        {
            Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
            Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The window takes focus so that the preview key handlers receive presses.
        Focusable = true;
        Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marks every key handled, so keys like Tab, Enter or Escape don't act on the dialog's
        // controls.
        e.Handled = true;

        // Alt combinations arrive as `Key.System`, with the real key in `SystemKey`.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        _currentModifiers = ModifierKeys.None;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            _currentModifiers |= ModifierKeys.Control;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            _currentModifiers |= ModifierKeys.Alt;
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            _currentModifiers |= ModifierKeys.Shift;

        UpdateRecordingDisplay();

        // Modifiers alone only update the prompt and never end recording.
        if (IsModifierKey(key)) return;

        var virtualKey = KeyToVirtualKey(key);
        var isConsumerKey = IsMultimediaKey(key);

        // Rejects unmapped keys, and non-media keys pressed without a modifier. For example, plain
        // K is ignored, Ctrl+Shift+K records Control|Shift with 0x4B, and VolumeUp alone records
        // 0xAF.
        if ((_currentModifiers == ModifierKeys.None && !isConsumerKey) || virtualKey == 0)
        {
            return;
        }

        RecordedModifiers = _currentModifiers;
        RecordedKey = virtualKey;
        // Setting `DialogResult` closes the modal window, and `ShowDialog` then returns true.
        DialogResult = true;
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Key up never accepts a key. Releasing a modifier only refreshes the prompt.
        e.Handled = true;

        _currentModifiers = ModifierKeys.None;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            _currentModifiers |= ModifierKeys.Control;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            _currentModifiers |= ModifierKeys.Alt;
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            _currentModifiers |= ModifierKeys.Shift;

        UpdateRecordingDisplay();
    }

    /// <summary>
    /// Takes the code as given, with no mapping or modifier check.
    /// </summary>
    public void AcceptSpecialInputKey(uint virtualKeyCode)
    {
        RecordedModifiers = ModifierKeys.None;
        RecordedKey = virtualKeyCode;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Shows only the held modifiers, always in Ctrl, Alt, Shift order. For example, Shift and Ctrl
    /// show "Ctrl + Shift + ...".
    /// </summary>
    private void UpdateRecordingDisplay()
    {
        if (_currentModifiers == ModifierKeys.None)
        {
            RecordingCurrentKeys.Text = "Press a key combination...";
            return;
        }

        var parts = new List<string>();
        if (_currentModifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (_currentModifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (_currentModifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        RecordingCurrentKeys.Text = string.Join(" + ", parts) + " + ...";
    }

    /// <summary>
    /// Counts the Windows keys here so that pressing them does not end recording. They are never
    /// added to `_currentModifiers`.
    /// </summary>
    private static bool IsModifierKey(Key key)
    {
        return key is Key.LWin or Key.RWin
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift;
    }

    private static bool IsMultimediaKey(Key key)
    {
        return key is Key.VolumeMute or Key.VolumeDown or Key.VolumeUp
            or Key.MediaNextTrack or Key.MediaPreviousTrack or Key.MediaStop or Key.MediaPlayPause;
    }

    /// <summary>
    /// Relies on A–Z, D0–D9, NumPad0–9 and F1–F12 each being contiguous in the WPF Key enum. For
    /// example, Key.C gives 0x41 + 2 = 0x43, and F5 gives 0x70 + 4 = 0x74. Any key outside these
    /// ranges and the table returns 0, which the key-down handler rejects.
    /// </summary>
    private static uint KeyToVirtualKey(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
            return (uint)(0x41 + (key - Key.A));

        if (key >= Key.D0 && key <= Key.D9)
            return (uint)(0x30 + (key - Key.D0));

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
            return (uint)(0x60 + (key - Key.NumPad0));

        if (key >= Key.F1 && key <= Key.F12)
            return (uint)(0x70 + (key - Key.F1));

        return key switch
        {
            Key.Space => 0x20,
            Key.Enter => 0x0D,
            Key.Escape => 0x1B,
            Key.Tab => 0x09,
            Key.Back => 0x08,
            Key.Delete => 0x2E,
            Key.Home => 0x24,
            Key.End => 0x23,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,

            Key.Add => 0x6B,
            Key.Subtract => 0x6D,

            Key.VolumeMute => 0xAD,
            Key.VolumeDown => 0xAE,
            Key.VolumeUp => 0xAF,
            Key.MediaNextTrack => 0xB0,
            Key.MediaPreviousTrack => 0xB1,
            Key.MediaStop => 0xB2,
            Key.MediaPlayPause => 0xB3,

            Key.OemPlus => 0xBB,
            Key.OemMinus => 0xBD,

            _ => 0
        };
    }
}
