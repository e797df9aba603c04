using ValsaNia.Contracts.Features.Telemetry;

namespace ValsaNia.Features.Telemetry;

/// <summary>
/// The usage events that set the baseline for pricing (trial, activation, setup, discovery), all
/// filed under one feature name.
/// </summary>
internal static class PricingTelemetry
{
    public static void TrackBaseline(IUsageTelemetry telemetry, string action, string source, string? result = null) =>
        telemetry.Track("pricing", action, source: source, result: result);
}
