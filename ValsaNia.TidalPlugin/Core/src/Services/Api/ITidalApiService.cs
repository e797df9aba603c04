/*
 * Abstracts the Tidal API session: signing in, restoring and clearing it, reporting its state, and
 * fetching JSON by relative path, which may yield null. TidalServiceStatus names three link
 * states.
 */
using Newtonsoft.Json.Linq;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

interface ITidalApiService
{
    bool IsAuthenticated { get; }
    TidalServiceStatus Status { get; }
    string? CurrentUserId { get; }
    string? CountryCode { get; }
    void ClearTokens();
    Task<bool> TryRestoreSessionAsync();
    Task StartLoginAsync();
    event EventHandler<bool>? AuthenticationChanged;

    Task<JObject?> GetJsonAsync(string relativePath, CancellationToken cancellationToken);
}

enum TidalServiceStatus
{
    NotLinked,
    NotConnected,
    Connected
}
