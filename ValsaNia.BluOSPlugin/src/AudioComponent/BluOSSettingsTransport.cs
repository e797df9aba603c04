/*
 * Reads a BluOS device's expanded settings document over HTTP, following a bounded number of
 * redirects that must stay on the device's own host. Missing-settings statuses yield an empty
 * settings element, and other failures become an HttpRequestException carrying the status code and
 * a shortened device response. EnsureSuccess is internal static, so other callers can reuse its
 * error formatting.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Owns BluOS' settings protocol semantics above the discovered HTTP connection.
/// </summary>
internal sealed class BluOSSettingsTransport(HttpClient httpClient)
{
    private readonly HttpClient _httpClient = httpClient;

    public async Task<string> Read(Uri endpoint, CancellationToken token)
    {
        var url = new Uri(endpoint, "/Settings?expand=1");

        for (var redirects = 0; ; redirects++)
        {
            // Each response is disposed at the end of its iteration, before the redirect target is
            // requested.
            using var response = await _httpClient.GetAsync(url, token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.MovedPermanently
                or HttpStatusCode.Found or HttpStatusCode.SeeOther
                or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var target = response.Headers.Location;

                // Redirects are followed while the counter is 0 to 4, so five are allowed and a
                // sixth throws. A relative Location resolves against the current URL, but the host
                // must still match the original endpoint, with an http or https scheme and no user
                // info.
                if (redirects >= 5
                    || target is null
                    || !Uri.TryCreate(url, target, out var redirectUri)
                    || !string.Equals(redirectUri.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase)
                    || redirectUri.Scheme is not ("http" or "https")
                    || redirectUri.UserInfo.Length != 0)
                {
                    throw new HttpRequestException(
                        "The device returned an invalid or excessive sound-settings redirect.",
                        null, response.StatusCode);
                }

                url = redirectUri;
                continue;
            }

            // A 404 or 501 counts as a device without settings rather than an error.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
            {
                return "<settings/>";
            }

            await EnsureSuccess(response, "read Settings", token).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }
    }

    internal static async Task EnsureSuccess(HttpResponseMessage response, string operation,
        CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Splitting on null splits on whitespace, so "Bad\n   request" becomes "Bad request"; the
        // result is then cut to 300 characters plus "...".
        var compact = string.Join(" ", body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (compact.Length > 300)
        {
            compact = compact[..300] + "...";
        }

        throw new HttpRequestException(
            $"BluOS could not {operation}: HTTP {(int)response.StatusCode}" +
            $" ({response.ReasonPhrase}).{(compact.Length > 0 ? " Device response: " + compact : "")}",
            null, response.StatusCode);
    }
}
