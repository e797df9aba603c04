using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.ApplicationFeatures.Services;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// The host's startup-dialog queue behind the Stream Deck plug-in's update notice (IStartupDialogQueue forwarded to
/// plug-ins): a dialog queued during the start shows only once App has started the queue, and once per id.
/// </summary>
public class PluginAuditTests : IDispatcherService
{
    [Fact]
    public async Task QueuedDialogShowsOnceTheStartStartsTheQueue()
    {
        var queue = new StartupDialogQueue(this, NullLogger<StartupDialogQueue>.Instance);
        var shown = 0;
        queue.Enqueue("StreamDeck.PluginUpdate", () => { shown++; return Task.CompletedTask; });
        queue.Enqueue("StreamDeck.PluginUpdate", () => { shown++; return Task.CompletedTask; });
        Assert.Equal(0, shown);

        await queue.StartAsync(() => Task.CompletedTask);

        Assert.Equal(1, shown);
    }

    public void Invoke(Action action) => action();
    public T Invoke<T>(Func<T> func) => func();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public Task InvokeAsync(Func<Task> asyncAction) => asyncAction();
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => asyncFunc();
}
