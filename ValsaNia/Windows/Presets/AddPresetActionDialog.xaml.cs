using System.Windows;
using System.Windows.Input;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Presets.Controls.Settings;

/// <summary>
/// Lists the actions a preset can add (AddPresetActionDialogViewModel), grouped as general and per device; picking one
/// closes the dialog with <see cref="SelectedAction"/> set (as AddPresetTriggerDialog does for triggers).
/// </summary>
public partial class AddPresetActionDialog : Window
{
	internal AvailablePresetAction? SelectedAction { get; private set; }

	public AddPresetActionDialog()
	{
		InitializeComponent();
		WindowStartupLocation = WindowStartupLocation.Manual;
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		this.SetTitleBarDarkMode(TryFindResource("UseDarkTitleBar") is true);

		if (Owner is not null)
		{
			Left = Owner.Left + ((Owner.ActualWidth - ActualWidth) / 2);
			Top = Owner.Top + ((Owner.ActualHeight - ActualHeight) / 2);
		}
	}

	private void ActionItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (sender is not FrameworkElement { DataContext: AvailablePresetAction action })
			return;

		if (action.IsAlreadyAdded)
		{
			MessageBox.Show(
				$"The action \"{action.DisplayName}\" has already been added to this Preset.",
				"Action Already Added",
				MessageBoxButton.OK,
				MessageBoxImage.Information);
			return;
		}

		SelectedAction = action;
		DialogResult = true;
		Close();
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}
}
