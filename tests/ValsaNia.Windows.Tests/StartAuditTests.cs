/*
 * Registers the audio-components services and the core commands, then activates CommandsFeature to
 * fill the registry. It reads the hotkey bindings to check the mute command's default key and that
 * a handler is registered for that command's concrete type. The test class supplies
 * HotkeyConfigurationService's other dependencies through explicit members. Its settings return
 * null for every value and an empty key list, entitlements are empty, and notifications and
 * telemetry do nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Core;
using ValsaNia.Features.AudioComponents.Infrastructure;
using ValsaNia.Features.Commands;
using ValsaNia.Features.Hotkeys.Services;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// The start's audio registration (AudioComponentsServiceRegistration) puts the hotkey commands into the command
/// registry through CommandsFeature, each with its handler: the hotkey list offers them with their default keys.
/// </summary>
public class StartAuditTests : INotificationService, IEntitlementService, IUsageTelemetry, IUserSettings
{
    [Fact]
    public async Task HotkeyCommandsAreListedWithTheirHandlers()
    {
        var services = new ServiceCollection();
        services.AddCoreCommands();
        new AudioComponentsServiceRegistration().AddServices(services);
        var provider = services.BuildServiceProvider();
        var registry = provider.GetRequiredService<ICommandRegistry>();
        // Awaited, so the registry is filled before GetBindings reads it.
        await new CommandsFeature(registry, provider.GetServices<ICommand>()).ActivateAsync();

        // Single throws if the mute command is missing from the bindings or listed twice.
        var mute = new HotkeyConfigurationService(this, registry, this, this, this).GetBindings()
            .Single(binding => binding.Command.Id == StandardCommandIds.MuteAmpCommand);

        // With every setting read back as null, the binding holds the command's default key code,
        // 0x6E.
        Assert.Equal(0x6Eu, mute.Key);
        // Closes ICommandHandler<> over the command's runtime type and asks
        // IServiceProviderIsService, which checks the registration without resolving the handler.
        Assert.True(provider.GetRequiredService<IServiceProviderIsService>()
            .IsService(typeof(ICommandHandler<>).MakeGenericType(mute.Command.GetType())));
    }

    void INotificationService.RegisterListener(INotificationListner listener, bool distpatchOnMainThread) { }
    void INotificationService.UnregisterListener(INotificationListner listener) { }
    Task INotificationService.Notify(INotification notification) => Task.CompletedTask;
    Contracts.Features.Entitlement.Entitlement[] IEntitlementService.GetEntitlementsOfCurrentUser() => [];
    bool IEntitlementService.HasEntitlement<T>() => false;
    T IEntitlementService.GetEntitlement<T>() => throw new NotSupportedException();
    void IUsageTelemetry.Track(string feature, string action, string detail, string source, string result) { }
    event UserSettingChangedEvent? IUserSettings.OnUserSettingChanged { add { } remove { } }
    /// <summary>
    /// Every lookup returns null, so no saved hotkey overrides a default.
    /// </summary>
    string IUserSettings.GetValue(string path, string name) => null!;
    string IUserSettings.GetValue(string name) => null!;
    void IUserSettings.SetValue(string path, string name, string value) { }
    void IUserSettings.SetValue(string name, string value) { }
    string[] IUserSettings.GetKeys(string path) => [];
    void IUserSettings.DeleteKey(string path, string name) { }
}
