using System.Diagnostics;
using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Ends or restarts the Windows program (licence release, setup wizard). A restart hands the single-instance
/// guard to the new process before this one shuts down.
/// </summary>
internal sealed class ApplicationLifetimeService(IDispatcherService dispatcher) : IApplicationLifetimeService
{
    public void Shutdown() => dispatcher.InvokeAsync(() => Application.Current.Shutdown());

    public void Restart()
    {
        SingleInstanceGuard.Release();
        Process.Start(Environment.ProcessPath!);
        Shutdown();
    }
}
