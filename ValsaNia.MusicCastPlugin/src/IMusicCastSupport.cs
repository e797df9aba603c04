using ValsaNia.Contracts.Features;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport;

/// <summary>
/// The MusicCast feature: turns favourites into components, offers discovery and supplies each
/// component's capabilities.
/// </summary>
internal interface IMusicCastSupport : IProvideAudioComponents, IProvideDiscoveryServices, IProvideAudioComponentCapabilities;
