using System.Windows;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

/// <summary>
/// Delegates secondary mode activation requests to the application mode registry.
/// </summary>
internal sealed class SecondaryModeActivationService : Contracts.Features.ApplicationFeatures.ISecondaryModeActivationService
{
	private readonly IApplicationModeRegistry _registry;

	public SecondaryModeActivationService(IApplicationModeRegistry registry)
	{
		_registry = registry;
	}

	/// <summary>
	/// Unknown ids are ignored by the registry, so activating an unregistered mode does nothing.
	/// </summary>
	public void Activate(string modeId, object? payload = null) => _registry.Activate(modeId, payload);
}
