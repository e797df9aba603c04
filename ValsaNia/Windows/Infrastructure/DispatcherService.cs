using System.Windows.Threading;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Runs work on the WPF UI thread (the Dispatcher registered by ServicesConfigurator).
/// </summary>
internal sealed class DispatcherService(Dispatcher dispatcher) : IDispatcherService
{
    public void Invoke(Action action) => dispatcher.Invoke(action);

    public T Invoke<T>(Func<T> func) => dispatcher.Invoke(func);

    public Task InvokeAsync(Action action) => dispatcher.InvokeAsync(action).Task;

    public Task InvokeAsync(Func<Task> asyncAction) => dispatcher.InvokeAsync(asyncAction).Task.Unwrap();

    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc) => dispatcher.InvokeAsync(asyncFunc).Task.Unwrap();
}
