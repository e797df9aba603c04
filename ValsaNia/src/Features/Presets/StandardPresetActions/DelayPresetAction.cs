/*
 * Waits a configured number of whole seconds as a preset step. Execute gets the duration from
 * ReadSeconds, which is internal static so other code can reuse it, and then delays on the
 * injected clock or on the system clock.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

/// <summary>Preset action that waits before the next action.</summary>
internal sealed partial class DelayPresetAction : IPresetAction
{
    /// <summary>
    /// Null means the real system clock is used; a supplied TimeProvider lets a caller substitute
    /// another clock for the wait.
    /// </summary>
    private readonly TimeProvider? _timeProvider;

    public DelayPresetAction(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider;
    }

    public string Id => "DelayPresetAction";
    public string DisplayName => "Delay";
    public string Description => "Wait for a fixed number of seconds before the next action.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;

    public Task Execute(PresetExecutionContext context, PresetActionSettings settings)
    {
        // A missing duration parameter gives 5 seconds, but a value that is present and invalid
        // throws instead of falling back to the default.
        var seconds = ReadSeconds(settings, DurationSecondsParameterName, 5);
        return Task.Delay(TimeSpan.FromSeconds(seconds), _timeProvider ?? TimeProvider.System, CancellationToken.None);
    }

    internal static int ReadSeconds(PresetActionSettings settings, string parameterName, int defaultSeconds)
    {
        if (!settings.Parameters.TryGetValue(parameterName, out var value))
        {
            return defaultSeconds;
        }
        // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 7 " gives
        // 7, while "-3" and "0" parse but fail the range check and throw.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ||
            seconds < 1 || seconds > MaximumSeconds)
        {
            throw new InvalidOperationException($"Choose a duration between 1 and {MaximumSeconds} seconds.");
        }
        return seconds;
    }
}
