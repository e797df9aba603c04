/*
 * Sends SOAP control requests and fetches XML descriptions over one HttpClient, exposing protected
 * helpers for subclasses. Invoke builds an envelope whose action element lives in the service-type
 * namespace, posts it to the control URI and raises SoapFaultException on a SOAP Fault. It then
 * checks the HTTP status and returns the matching Response element. DeviceUri resolves service
 * paths against the device origin. Value and RequiredValue read child elements by local name,
 * ignoring namespaces.
 */
namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

using System.Net.Http;
using System.Text;
using System.Xml.Linq;

internal class HeosUpnpClient(HttpClient http)
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly HttpClient http = http;

    protected async Task<XElement> Invoke(
        Service service,
        string action,
        IEnumerable<XElement> arguments,
        CancellationToken token)
    {
        var envelope = new XElement(
            Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(
                Soap + "Body",
                new XElement(
                    XName.Get(action, service.Type),
                    new XAttribute(XNamespace.Xmlns + "u", service.Type),
                    arguments)));

        using var request = new HttpRequestMessage(HttpMethod.Post, service.ControlUri);
        // The header value is the quoted service type, then '#', then the action name, which SOAP
        // 1.1 uses to select the operation.
        request.Headers.Add("SOAPACTION", $"\"{service.Type}#{action}\"");
        request.Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        using var response = await this.http.SendAsync(request, token).ConfigureAwait(false);
        // The body is parsed before the status check so that a fault returned with an error status
        // still surfaces its description. This requires a body that parses as XML.
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        var fault = document.Descendants(Soap + "Fault").FirstOrDefault();
        if (fault is not null)
        {
            // errorDescription is searched at any depth inside the Fault, and a generic message is
            // used when none is present.
            throw new SoapFaultException(fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value
                ?? "HEOS rejected the request.");
        }

        response.EnsureSuccessStatusCode();
        // SingleOrDefault throws if several Response elements match; no match falls through to the
        // explicit exception.
        return document.Descendants(XName.Get(action + "Response", service.Type)).SingleOrDefault()
            ?? throw new InvalidOperationException("The HEOS response did not match the requested action.");
    }

    protected async Task<XDocument> ReadXml(Uri uri, CancellationToken token)
    {
        using var response = await this.http.GetAsync(uri, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
    }

    protected static Uri DeviceUri(Uri origin, string path)
    {
        // Resolving against origin means a relative path stays on the device. An absolute path
        // naming another host, or a different scheme or port, or carrying user info, is rejected.
        if (string.IsNullOrWhiteSpace(path) ||
            !Uri.TryCreate(origin, path, out var uri) ||
            uri.Scheme != origin.Scheme ||
            uri.Host != origin.Host ||
            uri.Port != origin.Port ||
            uri.UserInfo.Length > 0)
        {
            throw new InvalidOperationException("The HEOS service URL must belong to the same device.");
        }

        return uri;
    }

    protected sealed record Service(string Type, Uri ControlUri);
    protected sealed class SoapFaultException(string message) : InvalidOperationException(message);

    protected static string Value(XElement element, string name)
    {
        // Trimmed text of the first match, or an empty string when the element is missing.
        return element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
    }

    protected static string RequiredValue(XElement element, string name)
    {
        // Unlike Value, this is untrimmed and throws when the element is absent; more than one
        // match also throws from SingleOrDefault.
        return element.Elements().SingleOrDefault(e => e.Name.LocalName == name)?.Value
            ?? throw new InvalidOperationException("The HEOS response is missing " + name + ".");
    }
}
