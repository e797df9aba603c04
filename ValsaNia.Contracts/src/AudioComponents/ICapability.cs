/*
 * Capability tied to one component id and type; it is enabled by default.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface ICapability
{
    public bool CapabilityEnabled => true;
    
    string AudioComponentId { get; }
    
    AudioComponentType ComponentType { get; }
}
