using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Secrets;

namespace ValsaNia.Features.Telemetry;

/// <summary>
/// The state of TelemetryFeature that its other part uses: the services, the start of this session and the
/// name of the stored session statistics (as in TelemetryFeature.3.cs).
/// </summary>
internal partial class TelemetryFeature
{
    private const string ApplicationStatisticsSecretName = "as";

    private readonly ISecretService _secretService;
    private readonly IGeneralUserSettings _generalUserSettings;
    private readonly ILogger<TelemetryFeature> _logger;
    private DateTime? _sessionStartedAt;
}
