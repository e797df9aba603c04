using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;

/// <summary>
/// Finds source components in three passes: live discovery, stored registrations, then favourites.
/// Each id is reported at most once across all passes.
/// </summary>
internal sealed class MusicPlayerDetector : INodeDetector
{
    private readonly IFeatureManager _featureManager;
    private readonly IFavoriteDevicesService _favorites;
    private readonly IAudioComponentRegistry _registry;

    public AudioComponentType[] SupportedTypes => [AudioComponentType.MusicPlayer];

    public string DisplayName => "Music players & streamers";
    public TimeSpan EstimatedDuration => TimeSpan.FromSeconds(6);

    public MusicPlayerDetector(
        IFeatureManager featureManager,
        IFavoriteDevicesService favorites,
        IAudioComponentRegistry registry)
    {
        _featureManager = featureManager;
        _favorites = favorites;
        _registry = registry;
    }

    public async Task DetectAsync(Action<AudioComponentRegistration> onFound, CancellationToken ct)
    {
        // Shared by every pass, so a component found live is not reported again from the registry
        // or favourites.
        var seen = new HashSet<string>();

        var liveServices = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideDiscoveryServices>()
            .SelectMany(f => f.GetAllAudioComponentDiscoveryServices())
            .ToArray();

        if (liveServices.Length > 0)
        {
            // All discovery services run at once and this waits for every one to finish, so the
            // total time follows the slowest service.
            await Task.WhenAll(liveServices.Select(svc => svc.StartNewDiscoveryAsync(
                (_, reg) =>
                {
                    // Only components declaring the Source type are reported; other types are
                    // dropped before touching the seen set.
                    if (!reg.ComponentTypes.Contains(AudioComponentType.MusicPlayer)) return;
                    // Live results that already have a stored registration are skipped here; the
                    // registry pass below reports them instead.
                    if (_registry.FindRegistrationById(reg.Id) is not null) return;
                    if (!seen.Add(reg.Id)) return;
                    onFound(reg);
                },
                _ => { },
                ct)));
        }

        // Audio (source) component registrations are the immediate fallback population.
        foreach (var reg in _registry.GetAllRegistrations(AudioComponentType.MusicPlayer))
        {
            // Cancellation stops the fallback loops early, but whatever was already reported stays
            // reported.
            if (ct.IsCancellationRequested) break;
            if (seen.Add(reg.Id))
                onFound(reg);
        }

        // Favorite device registrations are the last fallback.
        var providers = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .ToDictionary(p => p.ProviderId);

        // A favourite is turned into a registration only when its provider is currently active;
        // favourites from inactive providers are skipped.
        foreach (var device in _favorites.GetFavoriteDevices())
        {
            if (ct.IsCancellationRequested) break;
            if (!device.ComponentTypes.Contains(AudioComponentType.MusicPlayer)) continue;
            if (seen.Contains(device.Id)) continue;
            if (_registry.FindRegistrationById(device.Id) is not null) continue;

            if (providers.TryGetValue(device.Provider, out var provider))
            {
                var reg = provider.CreateDeviceRegistration(device);
                // The created registration's id is checked again, since it may differ from the
                // favourite's id.
                if (seen.Add(reg.Id)) onFound(reg);
            }
        }
    }
}
