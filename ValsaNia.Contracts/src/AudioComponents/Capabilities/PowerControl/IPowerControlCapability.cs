/*
 * Power control: read the PowerState, switch on, go to standby or toggle, each action returning an
 * OperationResult.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;

public interface IPowerControlCapability : ICapability
{
    Task<PowerState> GetPowerState();
    Task<OperationResult> PowerOn();
    Task<OperationResult> Standby();
    Task<OperationResult> TogglePower();
}
