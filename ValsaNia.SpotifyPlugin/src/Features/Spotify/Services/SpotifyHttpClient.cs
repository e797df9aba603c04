/*
 * Wraps another SpotifyAPI HTTP client and sends every request through a Polly pipeline: a
 * 30-second overall timeout, up to two retries, and a 10-second timeout per attempt. Requests
 * count as repeatable if they are GET, HEAD, or a form post carrying a refresh-token grant. Only
 * repeatable requests are retried after network errors, timeouts, 408 or 5xx, but any request is
 * retried on 429. The body is read once up front and copied for each attempt, and retry delays
 * follow the Retry-After header when the server sends one.
 */
using Polly;
using Polly.Retry;
using Polly.Timeout;
using SpotifyAPI.Web.Http;
using System.Globalization;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Services;

internal sealed class SpotifyHttpClient : IHTTPClient
{
  private readonly IHTTPClient _inner;
  private readonly ResiliencePipeline<IResponse> _readPipeline;
  private readonly ResiliencePipeline<IResponse> _commandPipeline;

  public SpotifyHttpClient()
    : this( new NetHttpClient() )
  {
  }

  internal SpotifyHttpClient(
    IHTTPClient inner,
    TimeSpan? retryDelay = null,
    TimeSpan? attemptTimeout = null,
    TimeSpan? totalTimeout = null
  )
  {
    _inner = inner;
    _readPipeline = CreatePipeline( true, retryDelay, attemptTimeout, totalTimeout );
    _commandPipeline = CreatePipeline( false, retryDelay, attemptTimeout, totalTimeout );
  }

  public async Task<IResponse> DoRequest( IRequest request, CancellationToken cancel )
  {
    byte[]? bodyBytes = null;
    // The original content is disposed only when the method returns, after all attempts, because
    // each attempt sends its own copy.
    using var bodyContent = request.Body as HttpContent;
    if ( bodyContent is not null )
      bodyBytes = await bodyContent.ReadAsByteArrayAsync( cancel ).ConfigureAwait( false );
    var idempotent =
      request.Method == HttpMethod.Get ||
      request.Method == HttpMethod.Head;
    // A token refresh sent as form data counts as repeatable. For example,
    // "grant_type=refresh_token&refresh_token=x" splits into two pairs and the first matches
    // exactly. Any other form body makes the request non-repeatable, even if it is a GET.
    if ( bodyContent is FormUrlEncodedContent && bodyBytes is not null )
      idempotent = System.Text.Encoding.UTF8.GetString( bodyBytes ).Split( '&' ).Contains(
        "grant_type=refresh_token"
      );
    return await ( idempotent ? _readPipeline : _commandPipeline ).ExecuteAsync(
        async token =>
        {
          // A fresh Request with copied header and parameter dictionaries is built per attempt, so
          // changes made during one attempt do not carry into the next.
          var retry = new Request( request.BaseAddress, request.Endpoint, request.Method,
            new Dictionary<string, string>( request.Headers ),
            new Dictionary<string, string>( request.Parameters ) ) {
            Body = request.Body
          };
          ByteArrayContent? clone = bodyBytes is null ? null : new( bodyBytes );
          try
          {
            if ( clone is not null )
            {
              // A new ByteArrayContent starts without content headers such as Content-Type, so the
              // original body's headers are copied onto it.
              foreach ( var header in bodyContent!.Headers )
                clone.Headers.TryAddWithoutValidation( header.Key, header.Value );
              retry.Body = clone;
            }
            return await _inner.DoRequest( retry, token ).ConfigureAwait( false );
          }
          finally
          {
            // The copy is disposed after each attempt, whether that attempt succeeded or threw.
            clone?.Dispose();
          }
        }, cancel ).ConfigureAwait( false );
  }

  /// <summary>
  /// The outer timeout wraps the retries and their delays, while the inner timeout limits each
  /// single attempt. Two retries mean at most three attempts, waiting about 1 s and then 2 s.
  /// Jitter is used only when no fixed retryDelay is supplied.
  /// </summary>
  private static ResiliencePipeline<IResponse> CreatePipeline(
    bool canRetry,
    TimeSpan? retryDelay,
    TimeSpan? attemptTimeout,
    TimeSpan? totalTimeout
  ) => new ResiliencePipelineBuilder<IResponse>()
      .AddTimeout( totalTimeout ?? TimeSpan.FromSeconds( 30 ) )
      .AddRetry( new RetryStrategyOptions<IResponse>
      {
        MaxRetryAttempts = 2,
        Delay = retryDelay ?? TimeSpan.FromSeconds( 1 ),
        BackoffType = DelayBackoffType.Exponential,
        UseJitter = retryDelay == null,
        ShouldHandle = args =>
          new ValueTask<bool>(
            ShouldRetry( args.Outcome, canRetry, args.Context.CancellationToken )
          ),
        DelayGenerator = args =>
          new ValueTask<TimeSpan?>( GetRetryAfter( args.Outcome.Result ) ),
      } )
      .AddTimeout( attemptTimeout ?? TimeSpan.FromSeconds( 10 ) )
      .Build();

  /// <summary>
  /// Cancellation is checked first, so a cancelled call never retries. A 429 is retried even when
  /// canRetry is false. A missing status code makes the final comparison false.
  /// </summary>
  private static bool ShouldRetry(
    Outcome<IResponse> outcome,
    bool canRetry,
    CancellationToken cancel
  )
  {
    if ( cancel.IsCancellationRequested )
      return false;
    if ( outcome.Result?.StatusCode == System.Net.HttpStatusCode.TooManyRequests )
      return true;
    if ( !canRetry )
      return false;
    if ( outcome.Exception is System.Net.Http.HttpRequestException or TimeoutRejectedException
        or TaskCanceledException )
      return true;
    var statusCode = (int?)outcome.Result?.StatusCode;
    return statusCode == 408 || statusCode >= 500;
  }

  /// <summary>
  /// Retry-After may be a count of seconds or a date. NumberStyles.None accepts plain digits only,
  /// so "120" gives 120 s, while "1.5" or "-1" fall through to date parsing. A past date gives
  /// zero, and an unreadable value gives null, which leaves Polly's computed backoff in place.
  /// </summary>
  private static TimeSpan? GetRetryAfter( IResponse? response )
  {
    var value = response?.Headers?.FirstOrDefault(
      header => header.Key.Equals( "Retry-After", StringComparison.OrdinalIgnoreCase )
    ).Value;
    if ( double.TryParse(
      value,
      NumberStyles.None,
      CultureInfo.InvariantCulture,
      out var seconds
    ) && seconds >= 0 && seconds <= TimeSpan.MaxValue.TotalSeconds )
      return TimeSpan.FromSeconds( seconds );
    return DateTimeOffset.TryParse(
      value,
      CultureInfo.InvariantCulture,
      DateTimeStyles.AssumeUniversal,
      out var date
    ) ? date > DateTimeOffset.UtcNow ? date - DateTimeOffset.UtcNow : TimeSpan.Zero : null;
  }

  public void SetRequestTimeout( TimeSpan timeout ) => _inner.SetRequestTimeout( timeout );

  /// <summary>
  /// Disposing this wrapper disposes the wrapped client.
  /// </summary>
  public void Dispose() => _inner.Dispose();
}
