/*
 * Queues a startup dialog under a string id as an async callback that shows it.
 */
namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public interface IStartupDialogQueue
{
    void Enqueue(string id, Func<Task> showDialogAsync);
}
