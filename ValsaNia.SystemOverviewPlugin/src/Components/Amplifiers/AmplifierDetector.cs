/*
 * Finds amplifier components that are not yet registered. It first runs every active discovery
 * service concurrently, then turns favorite devices into registrations through their providers.
 * Both phases fill one shared set of ids, so each id reaches onFound at most once, and any id
 * already in the component registry is skipped.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;

internal sealed class AmplifierDetector : INodeDetector
{
    private readonly IFeatureManager _featureManager;
    private readonly IFavoriteDevicesService _favorites;
    private readonly IAudioComponentRegistry _registry;

    public AudioComponentType[] SupportedTypes => [AudioComponentType.Amplifier];
    public string DisplayName => "Amplifiers";
    public TimeSpan EstimatedDuration => TimeSpan.FromSeconds(6);

    public AmplifierDetector(IFeatureManager featureManager, IFavoriteDevicesService favorites, IAudioComponentRegistry registry)
    {
        _featureManager = featureManager;
        _favorites = favorites;
        _registry = registry;
    }

    public async Task DetectAsync(Action<AudioComponentRegistration> onFound, CancellationToken ct)
    {
        // Shared by the discovery callbacks and the favorites loop. An id reported by discovery
        // therefore keeps the same favorite from being reported again.
        var seen = new HashSet<string>();

        var services = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideDiscoveryServices>()
            .SelectMany(f => f.GetAllAudioComponentDiscoveryServices())
            .ToArray();

        if (services.Length > 0)
            await Task.WhenAll(services.Select(svc => svc.StartNewDiscoveryAsync(
                (_, reg) =>
                {
                    if (!reg.ComponentTypes.Contains(AudioComponentType.Amplifier)) return;
                    // Add returns false for an id already in the set, so a component reported by
                    // two services is passed on only once.
                    if (!seen.Add(reg.Id)) return;
                    if (_registry.FindRegistrationById(reg.Id) is not null) return;
                    onFound(reg);
                },
                _ => { },
                ct)));

        // Keyed by ProviderId, so two active features with the same ProviderId make ToDictionary
        // throw.
        var providers = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .ToDictionary(p => p.ProviderId);

        foreach (var favorite in _favorites.GetFavoriteDevices())
        {
            // Cancellation ends the loop without throwing, and devices already passed to onFound
            // stay reported.
            if (ct.IsCancellationRequested) break;
            if (!favorite.ComponentTypes.Contains(AudioComponentType.Amplifier)) continue;
            if (seen.Contains(favorite.Id)) continue;
            if (_registry.FindRegistrationById(favorite.Id) is not null) continue;
            if (!providers.TryGetValue(favorite.Provider, out var provider)) continue;
            var registration = provider.CreateDeviceRegistration(favorite);
            // The created registration's id is never compared with favorite.Id, so it is checked
            // again here and a duplicate is dropped.
            if (seen.Add(registration.Id)) onFound(registration);
        }
    }
}
