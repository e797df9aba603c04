namespace ValsaNia.MusicCastClient;

/// <summary>
/// The device answered a request with a non-zero response_code (3 invalid request, 4 invalid
/// parameter, 5 guarded, ...).
/// </summary>
public class MusicCastApiException(string endpoint, int responseCode)
    : Exception($"MusicCast device returned response_code {responseCode} for '{endpoint}'.")
{
    public string Endpoint { get; } = endpoint;
    public int ResponseCode { get; } = responseCode;
}
