// Stand-in for the Lemon Squeezy licence API (POST .../v1/licenses/validate, /activate, /deactivate).
// It runs inside the process as the HttpClient's handler, so no request leaves the machine, and it
// always refuses: every key is answered as an unknown key, the way the real API answers one.
using System.Net;
using System.Text;

namespace ValsaNia.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : HttpMessageHandler
{
    /// <summary>How many licence requests were answered.</summary>
    public int RequestCount { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        RequestCount++;
        var form = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        // Each operation answers with its own flag set to false.
        var flag = request.RequestUri?.Segments[^1] switch
        {
            "validate" => "valid",
            "activate" => "activated",
            "deactivate" => "deactivated",
            _ => null
        };
        if (flag is null || request.Method != HttpMethod.Post)
            return Json(HttpStatusCode.NotFound, """{"message":"Not found."}""");
        var error = form.Contains("license_key=", StringComparison.Ordinal)
            ? "license_key not found."
            : "The license key field is required.";
        return Json(HttpStatusCode.NotFound,
            $$"""{"{{flag}}":false,"error":"{{error}}","license_key":null,"instance":null,"meta":null}""");
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}
