/*
 * Offers a Telnet utility for any audio component that is an INetworkedAudioComponent, passing its
 * Hostname and the service provider into a new TelnetDiagnosticUtility; any other component yields
 * an empty sequence.
 */
namespace ValsaNia.Features.Diagnostics.Services;
using System;
using System.Threading.Tasks;

using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Provides network diagnostics functionality for audio components.
/// Offers Telnet access for troubleshooting and direct device communication.
/// </summary>
internal class NetworkDiagnosticsFeature(IServiceProvider serviceProvider) : IFeature, IProvideAudioComponentUtilities
{
    public string DisplayName => "Network Diagnostics";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// This is an iterator, so the type test runs only when the result is enumerated, and each
    /// enumeration yields a new utility instance.
    /// </summary>
    public System.Collections.Generic.IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        if (audioComponent is INetworkedAudioComponent networkedComponent)
        {
            yield return new TelnetDiagnosticUtility(networkedComponent.Hostname, serviceProvider);
        }
    }
}
