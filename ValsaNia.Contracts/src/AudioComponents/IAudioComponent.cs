/*
 * Disposable audio component with id, brand, model and Status; StartConnecting takes a
 * cancellation token, and ShowSettings pairs with HasSettings.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponent: IDisposable
{
    string Id { get; }
    string Brand { get; }
    string Model { get; }
    AudioComponentStatus Status { get; }
    bool HasSettings { get; }

    Task StartConnecting(CancellationToken token);

    Task ShowSettings();
}
