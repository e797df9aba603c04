/*
 * Discovers BluOS players on the network and reports each one as an audio component registration.
 * Endpoint URIs arrive from BluEnvironment. Each new host is connected to, its brand and model are
 * read, and a registration is built that carries the BluOSSupport feature taken from the service
 * provider. The method waits for the endpoint stream to end, then for every connection attempt it
 * started, and only then calls onCompleted.
 */
using Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;

internal class BlueOSDiscoveryService : IAudioComponentDiscoveryService
{
    private readonly IServiceProvider serviceProvider;

    public BlueOSDiscoveryService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task StartNewDiscoveryAsync(
        Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound,
        Action<IAudioComponentDiscoveryService> onCompleted,
        CancellationToken ct
    )
    {
        var tcs = new TaskCompletionSource<bool>();
        // Hosts already handled: an endpoint whose host is in this list is skipped, so a player
        // reported twice yields only one registration.
        var resolvedHostNames = new List<string>();
        var pendingConnections = new List<Task>();
        var bluOSSupport = serviceProvider.GetRequiredService<BluOSSupport>();

        BluEnvironment
            .ResolveEndpoints(TimeSpan.FromSeconds(5))
            .Subscribe(
                async uri =>
                {
                    if (resolvedHostNames.Contains(uri.Host))
                    {
                        return;
                    }

                    resolvedHostNames.Add(uri.Host);

                    // This is added before the first await, so the task is in pendingConnections
                    // by the time the stream's completion lets the method reach WhenAll.
                    var connectionDone = new TaskCompletionSource<bool>();
                    pendingConnections.Add(connectionDone.Task);

                    try
                    {
                        var playerConnection = await BluPlayer.Connect(uri, CultureInfo.InvariantCulture);

                        var brand = playerConnection.Brand.Trim();

                        var modelName = playerConnection.Name.Trim();

                        // Strips a leading brand from the player name, ignoring case. For example,
                        // brand "Abc" and name "ABC Mini" give the model "Mini".
                        if (modelName.StartsWith(brand, StringComparison.InvariantCultureIgnoreCase))
                        {
                            modelName = modelName.Substring(brand.Length, modelName.Length - brand.Length).Trim();
                        }

                        var bluOSAudioComponentRegistration = new BluOSAudioComponentRegistration(
                            Guid.NewGuid().ToString(),
                            bluOSSupport,
                            brand,
                            modelName,
                            uri.Host,
                            playerConnection.MacAddress,
                            BrandAndModelPrinter.Print(brand, modelName),
                            null
                        );

                        onComponentFound(this, bluOSAudioComponentRegistration);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Runs whether the connection succeeded or threw, so a player that fails
                        // is dropped without a report and never blocks the WhenAll below.
                        connectionDone.SetResult(true);
                    }
                },
                ex => { tcs.SetException(ex); },
                () => { tcs.SetResult(true); }
            );

        // Completes when endpoint resolution ends. If resolution reports an error, that exception
        // is thrown here and onCompleted is not called.
        await tcs.Task;

        await Task.WhenAll(pendingConnections);

        onCompleted(this);
    }
}
