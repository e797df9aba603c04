/*
 * Holds a client id, access and refresh tokens, and the access expiry time.
 */
namespace ValsaNia.Features.Spotify.Services;


public class SpotifyTokens
{
  public string ClientId { get; set; } = "";

  public string AccessToken { get; set; } = "";

  public string RefreshToken { get; set; } = "";

  public DateTime ExpiresAt { get; set; }
}
