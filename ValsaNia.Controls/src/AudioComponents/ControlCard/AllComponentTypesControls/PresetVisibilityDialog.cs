/*
 * Binds the given preset items to a list and shows an empty-state text only when there are none.
 * Save sets DialogResult to true and Cancel to false, and both then close the window. Once the
 * native window exists, the title bar's dark mode follows the UseDarkTitleBar resource.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

public partial class PresetVisibilityDialog : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public PresetVisibilityDialog(IReadOnlyList<PresetVisibilityItem> items)
    {
        InitializeComponent();
        Items = items;
        PresetItemsControl.ItemsSource = items;
        EmptyStateText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public IReadOnlyList<PresetVisibilityItem> Items { get; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // A missing or non-bool resource counts as false, so the title bar stays light.
        var useDarkTitleBar = TryFindResource("UseDarkTitleBar") is bool isDark && isDark;
        var handle = new WindowInteropHelper(this).Handle;
        // The handle is zero when there is no native window, so there is nothing to set.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var value = useDarkTitleBar ? 1 : 0;
        // The returned code is discarded.
        _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
}
