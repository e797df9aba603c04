/*
 * Forwards each dispatcher call to Avalonia's UI-thread dispatcher. Shared feature code can then
 * run synchronous or asynchronous work on the UI thread without referencing Avalonia.
 */
using Avalonia.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Desktop.Platform;

internal sealed class AvaloniaDispatcherService : IDispatcherService
{
    public void Invoke(Action action) => Dispatcher.UIThread.Invoke(action);
    public T Invoke<T>(Func<T> func) => Dispatcher.UIThread.Invoke(func);
    public async Task InvokeAsync(Action action) => await Dispatcher.UIThread.InvokeAsync(action);
    public async Task InvokeAsync(Func<Task> action) => await Dispatcher.UIThread.InvokeAsync(action);
    public async Task<T> InvokeAsync<T>(Func<Task<T>> action) => await Dispatcher.UIThread.InvokeAsync(action);
}
