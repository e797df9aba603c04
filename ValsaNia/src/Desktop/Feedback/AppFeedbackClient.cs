using System.Net.Http.Json;

namespace ValsaNia.Features.UserFeedback.Services;

/// <summary>
/// Sends the text of the feedback dialog, with the app version and platform, to the feedback
/// service.
/// </summary>
internal sealed class AppFeedbackClient(HttpClient http, TimeProvider time, string platform, Uri? endpoint = null)
{
    private readonly Uri endpoint = endpoint ?? new Uri("https://api.vendor.example/v1/feedback");

    public async Task SendAsync(string text, string version, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(endpoint,
            new { text, version, platform, sentAt = time.GetUtcNow() }, token);
        response.EnsureSuccessStatusCode();
    }
}
