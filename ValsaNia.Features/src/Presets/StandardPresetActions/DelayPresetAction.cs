/*
 * Preset step that waits a set number of seconds before the next action; ReadSeconds parses and
 * range-checks the setting and Execute turns it into a delay on the injected clock.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal sealed partial class DelayPresetAction(TimeProvider? timeProvider = null) : IPresetAction
{
    public const string DurationSecondsParameterName = "DurationSeconds";
    /// <summary>
    /// Inclusive upper bound used by ReadSeconds and quoted in its error message.
    /// </summary>
    public const int MaximumSeconds = 300;
    public string Id => "DelayPresetAction";
    public string DisplayName => "Delay";
    public string Description => "Wait for a fixed number of seconds before the next action.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;
    /// <summary>
    /// A supplied TimeProvider lets a test clock decide when the delay ends; otherwise the system
    /// clock is used. A missing setting gives 5 seconds.
    /// </summary>
    public Task Execute(PresetExecutionContext context, PresetActionSettings settings) =>
        Task.Delay(TimeSpan.FromSeconds(ReadSeconds(settings, DurationSecondsParameterName, 5)), timeProvider ?? TimeProvider.System);

    /// <summary>
    /// An absent parameter returns defaultSeconds unchecked; a present one must be an
    /// invariant-culture integer from 1 to MaximumSeconds, so "30" gives 30 while "0", "301" or
    /// "abc" throw.
    /// </summary>
    internal static int ReadSeconds(PresetActionSettings settings, string parameterName, int defaultSeconds)
    {
        if (!settings.Parameters.TryGetValue(parameterName, out var raw)) return defaultSeconds;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds is < 1 or > MaximumSeconds)
            throw new InvalidOperationException($"Choose a duration between 1 and {MaximumSeconds} seconds.");
        return seconds;
    }
}
