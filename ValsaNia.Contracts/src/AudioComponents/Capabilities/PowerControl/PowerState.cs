/*
 * Power state of a component; Unknown is zero, so it is the default.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;

public enum PowerState
{
    Unknown,
    On,
    Standby
}
