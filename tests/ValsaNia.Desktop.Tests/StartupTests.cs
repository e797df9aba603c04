using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using Xunit;

namespace ValsaNia.Desktop.Tests;

/// <summary>
/// Runs on the calling thread; enough for services that only post to the UI.
/// </summary>
internal sealed class InlineDispatcher : IDispatcherService
{
    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> action) => action();
    public Task<T> InvokeAsync<T>(Func<Task<T>> action) => action();
}

internal static class TestPaths
{
    public static DesktopPaths Create()
    {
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
        Assert.True(license.CanStartTrial, license.TrialDisabledReason + " | " + license.Status + " | " + license.Message);

        await license.StartTrialAsync();

        Assert.Equal("Essentials trial", license.Status);
        Assert.False(license.CanStartTrial);
    }
}
