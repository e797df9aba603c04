using System;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Presets.Controls.Settings;

public partial class AddPresetTriggerDialog : Window
{
	/// <summary>
	/// Gets the trigger selected by the user.
	/// </summary>
	internal AvailablePresetTrigger? SelectedTrigger { get; private set; }

	public AddPresetTriggerDialog()
	{
		InitializeComponent();

		// Positioning is done manually once the window source is initialized
		WindowStartupLocation = WindowStartupLocation.Manual;
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);

		// Apply dark title bar based on app theme
		bool useDarkMode = TryFindResource("UseDarkTitleBar") is true;
		this.SetTitleBarDarkMode(useDarkMode);

		// Center on owner
		if (Owner is not null)
		{
			// The owner's Left and Top are used as offsets for centring. With no owner, the window
			// keeps its default position.
			Left = Owner.Left + ((Owner.ActualWidth - ActualWidth) / 2);
			Top = Owner.Top + ((Owner.ActualHeight - ActualHeight) / 2);
		}
	}

	private void TriggerItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (sender is FrameworkElement element && element.DataContext is AvailablePresetTrigger trigger)
		{
			// Items already added stay listed but cannot be picked. The dialog stays open.
			if (trigger.IsAlreadyAdded)
			{
				MessageBox.Show(
					$"The trigger \"{trigger.DisplayName}\" has already been added to this Preset.",
					"Trigger Already Added",
					MessageBoxButton.OK,
					MessageBoxImage.Information);
				return;
			}

			SelectedTrigger = trigger;
			DialogResult = true;
			Close();
		}
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}
}
