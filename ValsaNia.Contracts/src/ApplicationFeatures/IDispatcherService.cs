/*
 * Runs delegates through a dispatcher, either blocking or awaited, returning the delegate's result
 * where there is one.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface IDispatcherService
{
    void Invoke(Action action);
    T Invoke<T>(Func<T> func);
    Task InvokeAsync(Action action);
    Task InvokeAsync(Func<Task> asyncAction);
    Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc);
}
