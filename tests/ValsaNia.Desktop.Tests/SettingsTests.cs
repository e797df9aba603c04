using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Desktop.Settings;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public class SettingsTests
{
    [Fact]
    public void ARefreshedDeviceRowTellsTheViewThatEverythingChanged()
    {
        FavoriteDevice Device(string name) => new("a", "BluOSFeature", name, [AudioComponentType.Amplifier], "Bluesound", "NODE", "", "90:56:82:00:00:01", "127.0.0.1", 0);
        var row = new SavedDeviceRow(Device("Study"), _ => { }, _ => { }, _ => { });
        var raised = new List<string?>();
        row.PropertyChanged += (_, args) => raised.Add(args.PropertyName);

        row.Refresh(Device("Kitchen"));

        Assert.Equal([null], raised);
        Assert.Equal("Kitchen", row.Name);
    }
}
