/*
 * Turns Surface Dial input into application actions. Rotation reports move a signed counter, and
 * each net eight reports in one direction run one of two commands. A click is published as a
 * special-input key press notification. Both paths do nothing when the EnableSurfaceDial setting
 * reads "False". ActivateAsync adds a settings tab, and DeactivateAsync removes it by the same
 * key.
 */
using System;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Settings.Services;
using ValsaNia.MicrosoftSurfaceDialPlugin.Controls;
using ValsaNia.MicrosoftSurfaceDialPlugin.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.MicrosoftSurfaceDialPlugin;

public class MicrosoftSurfaceDialFeature : IEntitlementGatedFeature
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICommandService _commandService;
    private readonly IUserSettings _userSettings;
    private readonly INotificationService _notificationService;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly ILogger<MicrosoftSurfaceDialFeature> _logger;
    /// <summary>
    /// Net rotation reports not yet turned into a command; changed only under _rotationLock, and
    /// always between -7 and 7 after an update.
    /// </summary>
    private int _pendingRotationReports;

    internal const int RotationReportsPerVolumeStep = 8;
    public const uint SurfaceDialClickVirtualKey = 0x100;
    public const string SurfaceDialClickDisplayName = "Surface Dial Click";

    public string DisplayName => "Microsoft Surface Dial";

    public MicrosoftSurfaceDialFeature(IServiceProvider serviceProvider, ICommandService commandService, IUserSettings userSettings, INotificationService notificationService, ISettingsTabRegistry settingsTabRegistry, ILogger<MicrosoftSurfaceDialFeature> logger)
    {
        _serviceProvider = serviceProvider;
        _commandService = commandService;
        _userSettings = userSettings;
        _notificationService = notificationService;
        _settingsTabRegistry = settingsTabRegistry;
        _logger = logger;

        var service = serviceProvider.GetRequiredService<IMicrosoftSurfaceDialService>();
        service.DialRotated += OnDialRotated;
        service.DialClicked += OnDialClicked;
    }

    private readonly object _rotationLock = new();

    private async void OnDialRotated(object? sender, DialRotatedEventArgs args)
    {
        try
        {
            await ProcessDialRotationAsync(args.RotationDelta);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Microsoft Surface Dial volume command failed");
        }
    }

    internal async Task ProcessDialRotationAsync(int rotationDelta)
    {
        if (!IsEnabled())
        {
            return;
        }

        if (rotationDelta == 0)
        {
            return;
        }

        int reportCount;
        lock (_rotationLock)
        {
            // Each report counts as one step in its direction whatever its magnitude, so deltas of
            // 5 and 1 both add 1.
            _pendingRotationReports += Math.Sign(rotationDelta);
            // Integer division truncates toward zero, so the result is -1, 0 or 1. Example: seven
            // clockwise reports leave 7 and give 0; the eighth makes 8, gives 1 and resets to 0.
            // Reversing from 5 counts back to 4, 3 and so on, so a pending count must be undone
            // before the other command fires.
            reportCount = _pendingRotationReports / RotationReportsPerVolumeStep;
            _pendingRotationReports -= reportCount * RotationReportsPerVolumeStep;
        }

        if (reportCount == 0)
        {
            return;
        }

        string commandId = reportCount > 0
            ? "EFBEB741-46C5-4164-AE6C-CDE244BA9B72"
            : "9D612C1E-A033-4CFB-BB75-95F32BE8C28B";

        await _commandService.ExecuteCommand(commandId, CommandInvocationSource.SpecialInput);
    }

    private void OnDialClicked(object? sender, EventArgs args)
    {
        if (!IsEnabled())
        {
            return;
        }

        _notificationService.Notify(new SpecialInputDevicePressed
        {
            DeviceName = "Surface Dial",
            VirtualKeyCode = SurfaceDialClickVirtualKey,
            DisplayName = SurfaceDialClickDisplayName
        });
    }

    private bool IsEnabled()
    {
        // Enabled unless the value is exactly "False"; a null result or different casing such as
        // "false" leaves the dial enabled.
        return _userSettings.GetValue("EnableSurfaceDial") != "False";
    }

    public Task ActivateAsync()
    {
        var viewModel = _serviceProvider.GetRequiredService<MicrosoftSurfaceDialSettingsCardViewModel>();
        var settingsCard = new MicrosoftSurfaceDialSettingsCard()
        {
            DataContext = viewModel
        };

        var iconImage = new System.Windows.Media.Imaging.BitmapImage( new Uri( "pack://application:,,,/ValsaNia.MicrosoftSurfaceDialPlugin;component/Resources/microsoft-surface-dial-icon.png" ) );
        // "SurfaceDial" is the key DeactivateAsync must pass to remove this same tab.
        _settingsTabRegistry.RegisterTab( iconImage, "Surface Dial", "SurfaceDial", 600, settingsCard );
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab( "SurfaceDial" );
        return Task.CompletedTask;
    }

    public bool IsEntitled(IEntitlementService entitlementService)
    {
        // HasEntitlement is checked first, so GetEntitlement runs only when the entitlement
        // exists; absent or false means not entitled.
        return entitlementService.HasEntitlement<MicrosoftSurfaceDialEntitlement>() &&
               entitlementService.GetEntitlement<MicrosoftSurfaceDialEntitlement>().Value;
    }
}
