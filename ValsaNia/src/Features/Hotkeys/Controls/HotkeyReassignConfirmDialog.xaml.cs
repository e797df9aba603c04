/*
 * Confirmation window for moving a hotkey from one action to another: callers set the three text
 * properties before showing it modally, and each button sets DialogResult, which closes the
 * dialog.
 */
using System.Windows;

using ValsaNia.Utilities;

namespace ValsaNia.Features.Hotkeys.Controls;

public partial class HotkeyReassignConfirmDialog : Window
{
	public HotkeyReassignConfirmDialog()
	{
		InitializeComponent();
	}

	public string HotkeyDisplayString
	{
		get => HotkeyNameRun.Text;
		set => HotkeyNameRun.Text = value;
	}

	public string CurrentAction
	{
		get => CurrentActionText.Text;
		set => CurrentActionText.Text = value;
	}

	public string NewAction
	{
		get => NewActionText.Text;
		set => NewActionText.Text = value;
	}

	protected override void OnSourceInitialized(System.EventArgs e)
	{
		base.OnSourceInitialized(e);
		var useDarkTitleBar = TryFindResource("UseDarkTitleBar") is true;
		this.SetTitleBarDarkMode(useDarkTitleBar);

		if (Owner != null)
		{
			// Centers over the owner, e.g. owner width 800 and dialog width 400 give Left =
			// owner.Left + 200.
			Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
			Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
		}
	}

	void ReassignButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
	}

	void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
	}
}
