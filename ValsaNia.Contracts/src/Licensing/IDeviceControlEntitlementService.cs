namespace ValsaNia.Contracts.Features.Licensing;

public interface IDeviceControlEntitlementService
{
    /// <summary>
    /// The maximum number of devices this installation may keep in control.
    /// </summary>
    int MaxControllableDevices { get; }

    /// <summary>
    /// Checked per component, separately from the aggregate CanStoreAdditionalDevice limit.
    /// </summary>
    bool CanControl(string componentId);

    /// <summary>
    /// Pre-flight check the favorites editor uses before adding a fresh device.
    /// </summary>
    bool CanStoreAdditionalDevice { get; }
}
