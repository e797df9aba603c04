/*
 * Provides the inline dispatcher and fresh temporary paths the desktop tests share. The tests
 * check startup behaviour: the trial starts once, licence keys are checked, a second instance
 * signals the first, a damaged settings file is set aside and an altered secret file is refused.
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Stubs.LicenseServer;
using Xunit;

namespace ValsaNia.Desktop.Tests;

/// <summary>
/// Runs on the calling thread; enough for services that only post to the UI.
/// </summary>
internal sealed class InlineDispatcher : IDispatcherService
{
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    /// <summary>
    /// Runs the action before returning, so any exception is thrown to the caller instead of being
    /// stored in the task.
    /// </summary>
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> action) => action();
    public Task<T> InvokeAsync<T>(Func<Task<T>> action) => action();
}

internal static class TestPaths
{
    public static DesktopPaths Create()
    {
        // Each call makes a new temporary directory, so no test sees another test's data.
        var root = Directory.CreateTempSubdirectory("vn-desktop-").FullName;
        return new DesktopPaths(Path.Combine(root, "Data"), Path.Combine(root, "Logs"));
    }
}

public class StartupTests
{
    [Fact]
    public async Task ANewUserStartsTheTrialOnceAndGetsALicence()
    {
        await using var services = await DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher());
        var license = services.GetRequiredService<DesktopLicenseProvider>();
        // If this fails, the message shows why the trial is unavailable.
        Assert.True(license.CanStartTrial, license.TrialDisabledReason + " | " + license.Status + " | " + license.Message);

        await license.StartTrialAsync();

        Assert.Equal("Essentials trial", license.Status);
        // A started trial can't be started again.
        Assert.False(license.CanStartTrial);
    }

    [Fact]
    public async Task AnEmptyKeyIsAskedForAndAKeyIsRefused()
    {
        // The licence HTTP calls go through RefusingLicenseServer as the message handler.
        await using var services = await DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher(),
            licenseHttpOverride: new HttpClient(new RefusingLicenseServer()));
        var license = services.GetRequiredService<DesktopLicenseProvider>();

        await license.ActivateAsync("  ");
        Assert.Equal("Enter your licence key.", license.Message);

        await license.ActivateAsync("AAAA-BBBB-CCCC-DDDD");
        Assert.False(license.HasActivation);
        Assert.StartsWith("Licence validation failed.", license.Message);
    }

    [Fact]
    public async Task ASecondLaunchAsksTheRunningCopyToShowItself()
    {
        var folder = Directory.CreateTempSubdirectory("vn-instance-").FullName;
        // Both coordinators use the same folder; the first one takes the instance.
        using var running = new SingleInstanceCoordinator(folder);
        var activated = new TaskCompletionSource();
        running.ActivationRequested += () => activated.TrySetResult();
        Assert.True(running.TryAcquire());

        using var second = new SingleInstanceCoordinator(folder);
        Assert.False(second.TryAcquire());
        await second.ActivateExistingAsync();

        // Fails with a timeout if the running copy's ActivationRequested does not fire within 5
        // seconds.
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ADamagedSettingsFileIsKeptAndReported()
    {
        var paths = TestPaths.Create();
        paths.EnsureDirectories();
        // Text that is not JSON makes the settings file damaged.
        File.WriteAllText(paths.SettingsFile, "{ not json");

        var settings = new JsonUserSettings(paths.SettingsFile);
        settings.SetValue("FavoriteDevices/a", "Name", "Amp");
        // This nested key lies under a, so GetKeys on FavoriteDevices still lists only a.
        settings.SetValue("FavoriteDevices/a/Inputs/1", "Name", "CD");

        Assert.NotNull(settings.RecoveryMessage);
        // The damaged file is kept once, under a settings.json.damaged- prefix.
        Assert.Single(Directory.GetFiles(paths.DataDirectory, "settings.json.damaged-*"));
        // A new instance reads the file written by the SetValue calls.
        Assert.Equal(["a"], new JsonUserSettings(paths.SettingsFile).GetKeys("FavoriteDevices"));
        settings.DeleteKey("FavoriteDevices", "a");
        Assert.Empty(new JsonUserSettings(paths.SettingsFile).GetKeys("FavoriteDevices"));
    }

    [Fact]
    public void AChangedSecretFileIsRefused()
    {
        var folder = Directory.CreateTempSubdirectory("vn-secrets-").FullName;
        var secrets = new LocalEncryptedSecretService(folder);
        secrets.Set("hfc.uid", "abc");
        Assert.Equal("abc", new LocalEncryptedSecretService(folder).Get<string>("hfc.uid"));

        var file = Directory.GetFiles(folder, "*.secret").Single();
        var data = File.ReadAllBytes(file);
        // Flips the lowest bit of the last byte of the stored file.
        data[^1] ^= 1;
        File.WriteAllBytes(file, data);

        // Even the instance that wrote the value throws, so its Get checks the file on disk.
        Assert.Throws<ValsaNia.Contracts.Features.Secrets.SecretStorageException>(() => secrets.Get<string>("hfc.uid"));
    }
}
