/*
 * Builds one service provider per test instance, holding null loggers, the core commands, the
 * queue registration and the test class itself as ISecondaryModeActivationService. It then
 * activates CommandsFeature to fill the command registry. The class also implements the
 * notification, entitlement and telemetry interfaces with empty members, so it can be passed to
 * HotkeyConfigurationService. Activate records mode ids in _activated, which is how the Open Queue
 * test sees the command's effect.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Commands;
using ValsaNia.Core;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.QueueManagement;
using ValsaNia.Infrastructure;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// Neutral logic of the Windows program's queue, hotkeys and operation-failures jobs: the Open Queue command as the
/// program registers it (QueueManagementServiceRegistration, CommandsFeature, ValsaNia.Features's command service), special-input
/// bindings by command id (BindableCommandService over HotkeyConfigurationService) and the failures tracker behind
/// the issues badge and window.
/// </summary>
public class QueueHotkeysAndFailuresTests : ISecondaryModeActivationService, INotificationService, IEntitlementService, IUsageTelemetry
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this list starts empty in every test.
    /// </summary>
    private readonly List<string> _activated = [];
    private readonly ServiceProvider _services;

    public QueueHotkeysAndFailuresTests()
    {
        var services = new ServiceCollection();
        // Maps the open generic ILogger<> to NullLogger<>, so any ILogger<T> the registrations ask
        // for resolves.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddCoreCommands();
        services.AddSingleton<ISecondaryModeActivationService>(this);
        new QueueManagementServiceRegistration().AddServices(services);
        _services = services.BuildServiceProvider();
        // Activation takes every registered ICommand into the registry; ExecuteCommand and the
        // hotkey service look commands up there.
        new CommandsFeature(_services.GetRequiredService<ICommandRegistry>(), _services.GetServices<ICommand>()).ActivateAsync();
    }

    [Fact]
    public async Task OpenQueueCommandRunByIdActivatesTheQueueMode()
    {
        // ExecuteCommand must return true, and exactly one mode id, "queue-management", must be
        // recorded.
        Assert.True(await _services.GetRequiredService<ICommandService>().ExecuteCommand(StandardCommandIds.OpenQueueCommand));
        Assert.Equal(["queue-management"], _activated);
    }

    [Fact]
    public void SpecialInputIsBoundByCommandIdAndStoredUnderTheCommandKey()
    {
        var settings = new Settings();
        // The test class fills the three interface-typed constructor arguments it implements.
        var hotkeys = new HotkeyConfigurationService(settings, _services.GetRequiredService<ICommandRegistry>(), this, this, this);
        var bindable = new BindableCommandService(_services.GetRequiredService<ICommandRegistry>(), hotkeys);

        bindable.SetSpecialInputBinding(300, StandardCommandIds.OpenQueueCommand);

        Assert.Equal(StandardCommandIds.OpenQueueCommand, bindable.GetSpecialInputBinding(300));
        // The binding is stored under the command's hotkey key in the "Hotkeys" path, in the form
        // "0|300".
        Assert.Equal("0|300", settings.GetValue("Hotkeys", "Hotkey_OpenQueueHotKey"));
    }

    [Fact]
    public void FailuresAreListedNewestFirstAndCountedUntilSeen()
    {
        var tracker = new OperationFailureTracker();
        tracker.ReportFailure("first");
        tracker.ReportFailure("second");
        // Newest first: after "first" then "second", RecentFailures[0] is "second" and both count
        // as unseen.
        Assert.Equal((2, "second"), (tracker.UnseenCount, tracker.RecentFailures[0].Description));

        tracker.MarkAllSeen();
        // MarkAllSeen clears the unseen count but keeps both entries in the list.
        Assert.Equal((0, 2), (tracker.UnseenCount, tracker.RecentFailures.Count));
    }

    void ISecondaryModeActivationService.Activate(string modeId, object payload) => _activated.Add(modeId);
    void INotificationService.RegisterListener(INotificationListner listener, bool distpatchOnMainThread) { }
    void INotificationService.UnregisterListener(INotificationListner listener) { }
    Task INotificationService.Notify(INotification notification) => Task.CompletedTask;
    Contracts.Features.Entitlement.Entitlement[] IEntitlementService.GetEntitlementsOfCurrentUser() => [];
    bool IEntitlementService.HasEntitlement<T>() => false;
    /// <summary>
    /// Throws, so any test path that asks for an entitlement value fails loudly.
    /// </summary>
    T IEntitlementService.GetEntitlement<T>() => throw new NotSupportedException();
    void IUsageTelemetry.Track(string feature, string action, string detail, string source, string result) { }

    /// <summary>
    /// An in-memory store keyed by (path, name). GetValue returns null for a missing key, the
    /// change event is never raised, and GetKeys and DeleteKey throw.
    /// </summary>
    private sealed class Settings : IUserSettings
    {
        private readonly Dictionary<(string, string), string> _values = [];
        public event UserSettingChangedEvent? OnUserSettingChanged;
        public string GetValue(string path, string name) => _values.GetValueOrDefault((path, name))!;
        /// <summary>
        /// The name-only overloads use the empty path.
        /// </summary>
        public string GetValue(string name) => GetValue("", name);
        public void SetValue(string path, string name, string value) => _values[(path, name)] = value;
        public void SetValue(string name, string value) => SetValue("", name, value);
        public string[] GetKeys(string path) => throw new NotSupportedException();
        public void DeleteKey(string path, string name) => throw new NotSupportedException();
    }
}
