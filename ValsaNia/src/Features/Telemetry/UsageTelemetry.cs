/*
 * Writes feature usage events as single structured log lines at Information level, passing every
 * value through Clean first.
 */
using ValsaNia.Contracts.Features.Telemetry;
using Microsoft.Extensions.Logging;
using System;

namespace ValsaNia.Features.Telemetry;
internal sealed class UsageTelemetry : IUsageTelemetry
{
    private readonly ILogger<UsageTelemetry> _logger;

    public UsageTelemetry(ILogger<UsageTelemetry> logger)
    {
        _logger = logger;
    }

    public void Track(
        string feature,
        string action,
        string? detail = null,
        string? source = null,
        string? result = null)
    {
        _logger.LogInformation(
            "Usage event - Feature: '{Feature}', Action: '{Action}', Detail: '{Detail}', Source: '{Source}', Result: '{Result}'",
            Clean(feature),
            Clean(action),
            Clean(detail),
            Clean(source),
            Clean(result)
        );
    }

    /// <summary>
    /// Blank or null gives "unknown"; otherwise trims, drops single quotes and turns CR and LF into
    /// spaces, keeping each value inside its quoted slot on one line.
    /// </summary>
    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "unknown";

        var s = value.Trim().Replace("'", string.Empty, StringComparison.Ordinal).Replace("\r", " ",
            StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        // Caps the result at 120 characters; shorter strings stay whole.
        return s[..Math.Min(s.Length, 120)];
    }
}
