/*
 * Polls one device every 250 ms until it is connected and either has no power-control capability
 * or reports On. The timeout comes from the action's parameters, with 30 seconds as the default.
 * One cancellation token limits both the power-state read and the delay between polls. When that
 * token expires, the action throws TimeoutException, and StopPresetOnFailure is true for this
 * action.
 */
namespace ValsaNia.Features.Presets.StandardPresetActions;

using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.Presets;

internal sealed class WaitUntilReadyPresetAction(
    IAudioComponentCapabilitiesResolver resolver,
    TimeProvider? timeProvider = null) : IAudioComponentSpecificPresetAction
{
    public const string TimeoutSecondsParameterName = "TimeoutSeconds";
    public const int DefaultSeconds = 30;

    public string Id => nameof(WaitUntilReadyPresetAction);
    public string DisplayName => "Wait Until Ready";
    public string Description => "Wait until the device is connected and on. Stop the preset if the time limit is reached.";
    public string Category => "Music Player";
    public bool AllowMultipleInstances => true;
    public bool StopPresetOnFailure => true;

    public string GetAudioComponentId(PresetActionSettings settings)
    {
        return PresetActionDevices.GetDeviceId(
            settings,
            PresetActionDevices.AudioComponentIdParameterName);
    }

    public async Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        // The timeout is parsed by DelayPresetAction's helper, with DefaultSeconds passed as the
        // fallback.
        var seconds = DelayPresetAction.ReadSeconds(settings, TimeoutSecondsParameterName, DefaultSeconds);
        // Only presence is required here, not connection, so a disconnected device is waited for
        // instead of rejected.
        if (!context.Components.TryGetValue(GetAudioComponentId(settings), out var component))
        {
            throw new InvalidOperationException("The device to wait for is unavailable.");
        }

        // The same clock drives both the timeout and the poll delay, so an injected TimeProvider
        // controls the whole wait.
        var clock = timeProvider ?? TimeProvider.System;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds), clock);

        try
        {
            while (true)
            {
                // Checking at the top of each pass stops another status check from starting once
                // time has run out.
                timeout.Token.ThrowIfCancellationRequested();
                if (component.Status == AudioComponentStatus.Connected)
                {
                    var power = resolver.GetCapabilitiesFor(component).FindCapability<IPowerControlCapability>();
                    if (power is null)
                    {
                        return;
                    }

                    try
                    {
                        // WaitAsync abandons a read that hangs past the timeout; the resulting
                        // cancellation goes to the outer handler.
                        if (await power.GetPowerState().WaitAsync(timeout.Token) == PowerState.On)
                        {
                            return;
                        }
                    }
                    catch (Exception) when (!timeout.IsCancellationRequested)
                    {
                        // A transient state read should not prevent the next poll.
                    }
                }

                // Cancelling during the delay throws, which ends the loop through the outer
                // handler.
                await Task.Delay(TimeSpan.FromMilliseconds(250), clock, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // The filter converts only the timeout's own cancellation; other exceptions propagate
            // unchanged.
            throw new TimeoutException($"The device was not ready within {seconds} seconds. The remaining preset actions were not run.");
        }
    }
}
