using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Entitlements;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac;

#if DIRAC_WPF_PAYLOAD // older copy of ValsaNia.DiracPlugin/Core's DiracCompareActivationPayload (built)
/// <summary>
/// The capability properties are nullable because the component may not provide them.
/// </summary>
public sealed class DiracCompareActivationPayload
{
    public IDiracPresetSelectionCapability? DiracCapability { get; init; }
    public IPlaybackPositionControlCapability? PlaybackPositionCapability { get; init; }
    public INowPlayingUpdatesCapability? NowPlayingCapability { get; init; }
    public required string MusicPlayerComponentId { get; init; }
    public required IReadOnlyCollection<DiracPreset> DiracProfiles { get; init; }
    public required INotificationService NotificationService { get; init; }
    public required IDispatcherService DispatcherService { get; init; }
    public required IDevelopmentTools DevelopmentTools { get; init; }
}
#endif

public sealed class DiracCompareSecondaryMode : ISecondaryApplicationMode
{
    readonly IEntitlementService _entitlementService;
    readonly SoundControlComparisonService _soundControls;
    readonly SoundComparisonStateService _comparisonState;

    /// <summary>
    /// Loaded once, when the type is first used, and shared by every instance.
    /// </summary>
    public static ImageSource ComparisonIcon { get; } = LoadComparisonIcon();

    public DiracCompareSecondaryMode(
        IEntitlementService entitlementService,
        SoundControlComparisonService soundControls,
        SoundComparisonStateService comparisonState)
    {
        _entitlementService = entitlementService;
        _soundControls = soundControls;
        _comparisonState = comparisonState;
    }

    public string Id => "dirac-compare";

    public string DisplayName => "Sound A/B Test";

    /// <summary>
    /// The icon comes from IconSource, not from path data.
    /// </summary>
    public string IconPathData => string.Empty;

    public ImageSource? IconSource => ComparisonIcon;

    static ImageSource LoadComparisonIcon()
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri("pack://application:,,,/ValsaNia.DiracPlugin;component/Resources/sound-ab-test-logo.png");
        // OnLoad decodes the whole image at EndInit, so the resource stream isn't kept open.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Decodes at 128 px wide with the height scaled to keep the aspect ratio, which keeps the
        // cached bitmap small.
        bitmap.DecodePixelWidth = 128;
        bitmap.EndInit();
        // Freezing makes the shared static bitmap immutable, so any thread can use it.
        bitmap.Freeze();
        return bitmap;
    }

    public int Order => 0;

    /// <summary>
    /// Each call builds a new control. It gets the singleton services, so comparison state is kept
    /// when the content is recreated.
    /// </summary>
    public UIElement CreateContent(IServiceProvider services)
        => new DiracPresetCompareControl(services, _soundControls, _comparisonState);

    /// <summary>
    /// Checks that the entitlement exists before reading it. If it is missing, the result is false.
    /// </summary>
    public bool IsEntitled =>
        _entitlementService.HasEntitlement<DiracEntitlement>() &&
        _entitlementService.GetEntitlement<DiracEntitlement>().Value;
}
