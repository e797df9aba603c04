using System.Windows;
using System.Windows.Controls;
using ValsaNia.Controls;
using static ValsaNia.Features.SetupWizard.WizardUi;

namespace ValsaNia.Features.FavoriteDevices.Controls.Settings;

/// <summary>The favourite-devices settings card when the licence allows several devices.</summary>
internal sealed class FavoriteDeviceSettingsCardViewModel : BaseViewModel
{
    public string Title => "Favorite devices";
    public string Description => "The devices HiFi Control controls. Add a device found on your network, or remove one.";
}

/// <summary>The favourite-devices settings card when the licence allows one device.</summary>
internal sealed class SingleFavoriteDeviceSettingsCardViewModel : BaseViewModel
{
    public string Title => "Favorite device";
    public string Description => "Your license allows one device. Adding a device replaces the saved one.";
}

/// <summary>
/// The favourite-devices settings card: title and description (its view model), the saved devices with Remove
/// (DeviceSettingsViewModel), and Add, which opens the add-device window.
/// </summary>
internal class FavoriteDeviceSettingsCard : UserControl
{
    private readonly StackPanel _devices;
    private AddFavoriteDeviceDialogViewModel? _addDeviceDialogViewModel;

    public FavoriteDeviceSettingsCard()
    {
        var list = Bind(new ListBox { DisplayMemberPath = "DisplayName", MinHeight = 80 }, ItemsControl.ItemsSourceProperty, "Devices");
        var remove = Button("Remove", "RemoveDeviceCommand");
        remove.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandParameterProperty, new System.Windows.Data.Binding(nameof(ListBox.SelectedItem)) { Source = list });
        _devices = Stack(list, remove);
        var add = new Button { Content = "Add device", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 0, 0) };
        add.Click += (_, _) => new AddFavoriteDeviceDialog(_addDeviceDialogViewModel!) { Owner = Window.GetWindow(this) }.ShowDialog();
        Content = Stack(Text("Title", 16), Text("Description"), _devices, add);
    }

    public virtual void SetAddDeviceDialogViewModel(AddFavoriteDeviceDialogViewModel viewModel) => _addDeviceDialogViewModel = viewModel;

    public void SetDeviceSettingsViewModel(DeviceSettingsViewModel viewModel) => _devices.DataContext = viewModel;
}

internal sealed class SingleFavoriteDeviceSettingsCard : FavoriteDeviceSettingsCard
{
    public override void SetAddDeviceDialogViewModel(AddFavoriteDeviceDialogViewModel viewModel)
    {
        viewModel.ReplacesSavedDevice = true;
        base.SetAddDeviceDialogViewModel(viewModel);
    }
}
