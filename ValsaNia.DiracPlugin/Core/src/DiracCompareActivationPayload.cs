/*
 * Carries optional inputs for opening a Dirac preset comparison with a component and preset list
 * already chosen. The three capability properties may be left null, while the rest must be set at
 * initialization. DiracComparisonFactory only uses DiracProfiles when DiracCapability's
 * AudioComponentId equals the amplifier it finds itself.
 */
using System.Collections.Generic;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac;

namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// Optional payload for launching a compare with a pre-selected Dirac component and preset list.
/// </summary>
public sealed class DiracCompareActivationPayload
{
    /// <summary>
    /// Only its AudioComponentId is read by DiracComparisonFactory, which compares it with the
    /// amplifier's Id to decide whether DiracProfiles apply.
    /// </summary>
    public IDiracPresetSelectionCapability? DiracCapability { get; init; }

    public IPlaybackPositionControlCapability? PlaybackPositionCapability { get; init; }

    public INowPlayingUpdatesCapability? NowPlayingCapability { get; init; }

    public required string MusicPlayerComponentId { get; init; }

    /// <summary>
    /// DiracComparisonFactory passes this list on only when the component check succeeds; otherwise
    /// it passes an empty list.
    /// </summary>
    public required IReadOnlyCollection<DiracPreset> DiracProfiles { get; init; }

    public required INotificationService NotificationService { get; init; }

    public required IDispatcherService DispatcherService { get; init; }

    public required IDevelopmentTools DevelopmentTools { get; init; }
}
