/*
 * Writes each usage event as one structured information log, normalizing every field first.
 */
using ValsaNia.Contracts.Features.Telemetry;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.Telemetry;

internal sealed class UsageTelemetry(ILogger<UsageTelemetry> logger) : IUsageTelemetry
{
    public void Track(string feature, string action, string? detail = null, string? source = null, string? result = null) =>
        logger.LogInformation("Usage event - Feature: '{Feature}', Action: '{Action}', Detail: '{Detail}', Source: '{Source}', Result: '{Result}'", Clean(feature), Clean(action), Clean(detail), Clean(source), Clean(result));

    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        // Single quotes are removed so a value cannot close the quotes the template puts around
        // it, and line breaks become spaces; for example, " it's" plus a line break plus "ok "
        // becomes "its ok", and anything past 120 characters is then cut off.
        var cleaned = value.Trim().Replace("'", string.Empty, StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        return cleaned[..Math.Min(cleaned.Length, 120)];
    }
}
