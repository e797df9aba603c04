/*
 * Builds the core service set in four groups: notifications, stream playback and audio component
 * infrastructure; command execution; feature management; and entitlements. AddCoreServices runs
 * all four, and each group can also be called alone. Where one class serves several interfaces,
 * the concrete type is registered once and each interface is mapped to it by a factory, so all of
 * them share that object's state.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Commands.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.Ecosystems;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Features.FeatureManagement.Services;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Infrastructure.Notifications;

namespace ValsaNia.Core;

public static class CoreServices
{
	public static void AddCoreServices(this IServiceCollection services)
	{
		services.AddCoreDevices();
		services.AddCoreCommands();
		services.AddCoreFeatures();
		services.AddCoreEntitlements();
	}

	public static void AddCoreDevices(this IServiceCollection services)
	{
		services.AddSingletonWithPluginForwarding<
			INotificationService,
			NotificationService>();

		// The registry is registered once as itself; both interfaces below resolve to it, so code
		// using either interface works on one shared registry.
		services.AddSingleton<ValsaNiaStreamPlaybackRegistry>();
		services.AddSingletonWithPluginForwarding<
			IValsaNiaStreamPlaybackRegistry>(
				sp => sp.GetRequiredService<ValsaNiaStreamPlaybackRegistry>());
		services.AddSingletonWithPluginForwarding<
			IValsaNiaStreamPlaybackSessions>(
				sp => sp.GetRequiredService<ValsaNiaStreamPlaybackRegistry>());

		services.AddSingletonWithPluginForwarding<
			IAudioComponentFactory,
			AudioComponentFactory>();

		services.AddSingletonWithPluginForwarding<
			IAudioComponentManager,
			AudioComponentManager>();

		services.AddSingletonWithPluginForwarding<IAudioComponentRegistry, AudioComponentRegistry>();

		services.AddSingletonWithPluginForwarding<
			IAudioComponentCapabilitiesResolver,
			AudioComponentCapabilitiesResolver>();

		services.AddSingletonWithPluginForwarding<
			IEcosystemRegistry,
			EcosystemRegistry>();
	}

	public static void AddCoreCommands(this IServiceCollection services)
	{
		// Added only if absent, so a clock registered by another group or by a test stays in
		// place.
		services.TryAddSingleton(TimeProvider.System);
		services.AddSingleton<CommandExecutionDurationTracker>();
		services.AddSingleton<CommandHandlerResolver>();
		services.AddSingletonWithPluginForwarding<
			ICommandService,
			CommandService>();
		services.AddSingletonWithPluginForwarding<
			ICommandRegistry,
			CommandRegistry>();
		// The registrar interface resolves to the CommandHandlerResolver singleton registered
		// above, so anything registered through it is held by that same instance.
		services.AddSingletonWithPluginForwarding<
			ICommandHandlerRegistrar>(sp =>
				sp.GetRequiredService<CommandHandlerResolver>());
	}

	public static void AddCoreFeatures(this IServiceCollection services)
	{
		services.AddSingletonWithPluginForwarding<
			IFeatureManager,
			FeatureManager>();
	}

	public static void AddCoreEntitlements(this IServiceCollection services)
	{
		// One InternalEntitlementService backs both entitlement interfaces; the internal interface
		// uses plain AddSingleton, while the public one goes through plugin forwarding.
		services.AddSingleton<InternalEntitlementService>();
		services.AddSingleton<IInternalEntitlementService>(sp =>
			sp.GetRequiredService<InternalEntitlementService>());
		services.AddSingletonWithPluginForwarding<IEntitlementService>(
			sp => sp.GetRequiredService<InternalEntitlementService>());
		services.AddSingletonWithPluginForwarding<
			IDeviceControlEntitlementService,
			DeviceControlEntitlementService>();
	}
}
