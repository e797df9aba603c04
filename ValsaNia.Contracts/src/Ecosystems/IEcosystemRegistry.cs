using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Ecosystems;

/// <summary>
/// Maps an <see cref="IAudioComponent"/>'s <see cref="IAudioComponent.Brand"/> to the
/// <see cref="EcosystemInfo"/> that owns it. Ecosystem plugins register themselves
/// (e.g. the Denon HEOS plugin registers the "Denon" brand).
/// </summary>
public interface IEcosystemRegistry
{
    /// <summary>
    /// ResolveByBrand relies on what plugins have registered, so a brand is resolvable only after
    /// its ecosystem plugin has called Register.
    /// </summary>
    void Register(EcosystemInfo ecosystem);
    EcosystemInfo ResolveByBrand(string brand);
    IReadOnlyList<EcosystemInfo> GetAll();
}
