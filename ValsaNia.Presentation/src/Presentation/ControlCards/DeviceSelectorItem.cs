/*
 * Describes one device selector entry, deriving the shown status text, an accessible label of
 * name, status and details, and connected and attention flags.
 */
namespace ValsaNia.Presentation.ControlCards;

public sealed record DeviceSelectorItem(string Id, string Name, string ImageData, string Details, DeviceSelectorStatus Status, bool IsSelected)
{
    public string StatusText => Status == DeviceSelectorStatus.Disconnected ? "Not connected" : Status.ToString();
    public string AccessibleName => $"{Name}, {StatusText}, {Details}";
    public bool Connected => Status == DeviceSelectorStatus.Connected;
    public bool Attention => Status is DeviceSelectorStatus.Connecting or DeviceSelectorStatus.Standby;
}
