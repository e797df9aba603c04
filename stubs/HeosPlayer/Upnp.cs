// Stand-in for a HEOS device's UPnP side (port 60006 by default, 127.0.0.1 only): the device
// description /upnp/desc/aios_device/aios_device.xml, the service descriptions, and SOAP control
// of RenderingControl (bass, treble) and the Denon ACT settings service (room name with
// configuration tokens, grouped-audio quality, daylight saving, orientation), over state it keeps.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace HeosPlayerStandIn;

public sealed class Upnp : IDisposable
{
    private const string RenderingType = "urn:schemas-upnp-org:service:RenderingControl:1";
    private const string ActType = "urn:schemas-denon-com:service:ACT:1";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Device = "urn:schemas-upnp-org:device-1-0";
    private static readonly XNamespace Service = "urn:schemas-upnp-org:service-1-0";

    private readonly int _port;
    private readonly HeosStandIn _owner;
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _pending = new();
    private string? _token;
    private int _tokens;

    public Upnp(int port, HeosStandIn owner)
    {
        _port = port;
        _owner = owner;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>Settings values by state-variable name.</summary>
    public Dictionary<string, string> Values { get; } = new()
    {
        ["Bass"] = "0", ["Treble"] = "0", ["transcode"] = "1", ["daylightSaving"] = "0", ["deviceOrientation"] = "hor",
    };

    public void Start()
    {
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        (int, XDocument) answer;
        try { answer = Route(context); }
        catch (Exception e) when (e is System.Xml.XmlException or InvalidOperationException) { answer = Fault(402, "Invalid Args"); }
        var (status, body) = answer;
        var bytes = Encoding.UTF8.GetBytes(body.Declaration + body.ToString(SaveOptions.DisableFormatting));
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=\"utf-8\"";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, XDocument) Route(HttpListenerContext context)
    {
        return context.Request.Url!.AbsolutePath switch
        {
            "/upnp/desc/aios_device/aios_device.xml" => (200, DeviceDescription()),
            "/upnp/scpd/rendering.xml" => (200, RenderingScpd()),
            "/upnp/scpd/act.xml" => (200, ActScpd()),
            "/upnp/control/rendering" or "/upnp/control/act" when context.Request.HttpMethod == "POST" => Control(context.Request),
            _ => (404, new XDocument(new XElement("error", "not found"))),
        };
    }

    private XDocument DeviceDescription()
    {
        var player = _owner.Players[0];
        // The lanMac element is a fixed value, where a real device reports its own network
        // address.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Device + "root",
            new XElement(Device + "URLBase", $"http://127.0.0.1:{_port}/"),
            new XElement(Device + "device",
                new XElement(Device + "deviceType", "urn:schemas-denon-com:device:ACT-Denon:1"),
                new XElement(Device + "friendlyName", player.Name),
                new XElement(Device + "manufacturer", "Denon"),
                new XElement(Device + "modelName", player.Model),
                new XElement(Device + "lanMac", "00:05:CD:00:00:01"),
                new XElement(Device + "serviceList",
                    ServiceEntry(RenderingType, "rendering"),
                    ServiceEntry(ActType, "act")))));
    }

    private static XElement ServiceEntry(string type, string name) => new(Device + "service",
        new XElement(Device + "serviceType", type),
        new XElement(Device + "serviceId", type.Replace(":service:", ":serviceId:")),
        new XElement(Device + "SCPDURL", $"/upnp/scpd/{name}.xml"),
        new XElement(Device + "controlURL", $"/upnp/control/{name}"));

    private static XDocument RenderingScpd() => Scpd(
        [
            Action("X_GetBass", [("InstanceID", "in", "A_ARG_TYPE_InstanceID"), ("Channel", "in", "A_ARG_TYPE_Channel"), ("CurrentBass", "out", "Bass")]),
            Action("X_SetBass", [("InstanceID", "in", "A_ARG_TYPE_InstanceID"), ("Channel", "in", "A_ARG_TYPE_Channel"), ("DesiredBass", "in", "Bass")]),
            Action("X_GetTreble", [("InstanceID", "in", "A_ARG_TYPE_InstanceID"), ("Channel", "in", "A_ARG_TYPE_Channel"), ("CurrentTreble", "out", "Treble")]),
            Action("X_SetTreble", [("InstanceID", "in", "A_ARG_TYPE_InstanceID"), ("Channel", "in", "A_ARG_TYPE_Channel"), ("DesiredTreble", "in", "Treble")]),
        ],
        [
            State("A_ARG_TYPE_InstanceID", "ui4"),
            State("A_ARG_TYPE_Channel", "string", ["Master"]),
            State("Bass", "i2", range: (-10, 10, 1)),
            State("Treble", "i2", range: (-10, 10, 1)),
        ]);

    private static XDocument ActScpd() => Scpd(
        [
            Action("GetConfigurationToken", [("configurationToken", "out", "ConfigurationToken")]),
            Action("ApplyChanges", [("configurationToken", "in", "ConfigurationToken")]),
            Action("CancelChanges", [("configurationToken", "in", "ConfigurationToken")]),
            Action("ReleaseConfigurationToken", [("configurationToken", "in", "ConfigurationToken")]),
            Action("GetFriendlyName", [("friendlyName", "out", "FriendlyName")]),
            Action("SetFriendlyName", [("configurationToken", "in", "ConfigurationToken"), ("friendlyName", "in", "FriendlyName")]),
            Action("GetTranscode", [("transcode", "out", "Transcode")]),
            Action("SetTranscode", [("transcode", "in", "Transcode")]),
            Action("GetDaylightSaving", [("daylightSaving", "out", "DaylightSaving")]),
            Action("SetDaylightSaving", [("daylightSaving", "in", "DaylightSaving")]),
            Action("GetDeviceOrientation", [("deviceOrientation", "out", "DeviceOrientation")]),
            Action("SetDeviceOrientation", [("deviceOrientation", "in", "DeviceOrientation")]),
        ],
        [
            State("ConfigurationToken", "string"),
            State("FriendlyName", "string"),
            State("Transcode", "string", ["0", "1"]),
            State("DaylightSaving", "string", ["0", "1"]),
            State("DeviceOrientation", "string", ["hor", "ver"]),
        ]);

    /// <summary>Runs one SOAP action; unknown actions and bad values answer a UPnP fault.</summary>
    private (int, XDocument) Control(HttpListenerRequest request)
    {
        var soapAction = request.Headers["SOAPACTION"]?.Trim('"') ?? "";
        var hash = soapAction.IndexOf('#');
        if (hash < 0) return Fault(401, "Invalid Action");
        var (type, action) = (soapAction[..hash], soapAction[(hash + 1)..]);
        XElement body;
        using (var reader = new StreamReader(request.InputStream))
            body = XDocument.Parse(reader.ReadToEnd()).Descendants(Soap + "Body").Single().Elements().Single();
        var args = body.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);

        lock (_lock)
        {
            switch (action)
            {
                case "X_GetBass" or "X_GetTreble" when type == RenderingType:
                    var getName = action[5..];
                    return Ok(type, action, ("Current" + getName, Values[getName]));
                case "X_SetBass" or "X_SetTreble" when type == RenderingType:
                    var setName = action[5..];
                    if (!int.TryParse(args.GetValueOrDefault("Desired" + setName), out var level) || level is < -10 or > 10)
                        return Fault(601, "Argument Value Out of Range");
                    Values[setName] = level.ToString();
                    return Ok(type, action);
                case "GetConfigurationToken" when type == ActType:
                    if (_token is not null) return Ok(type, action, ("configurationToken", ""));
                    _token = "token-" + ++_tokens;
                    return Ok(type, action, ("configurationToken", _token));
                case "ApplyChanges" or "CancelChanges" or "ReleaseConfigurationToken" when type == ActType:
                    if (args.GetValueOrDefault("configurationToken") != _token) return Fault(402, "Invalid Args");
                    if (action == "ApplyChanges" && _pending.Remove("friendlyName", out var name)) _owner.Rename(1, name);
                    if (action != "ApplyChanges") _pending.Clear();
                    if (action == "ReleaseConfigurationToken") _token = null;
                    return Ok(type, action);
                case "GetFriendlyName" when type == ActType:
                    return Ok(type, action, ("friendlyName", _owner.Players[0].Name));
                case "SetFriendlyName" when type == ActType:
                    if (_token is null || args.GetValueOrDefault("configurationToken") != _token) return Fault(402, "Invalid Args");
                    _pending["friendlyName"] = args.GetValueOrDefault("friendlyName") ?? "";
                    return Ok(type, action);
                case "GetTranscode" or "GetDaylightSaving" or "GetDeviceOrientation" when type == ActType:
                    var key = char.ToLowerInvariant(action[3]) + action[4..];
                    return Ok(type, action, (key, Values[key]));
                case "SetTranscode" or "SetDaylightSaving" or "SetDeviceOrientation" when type == ActType:
                    var setKey = char.ToLowerInvariant(action[3]) + action[4..];
                    var value = args.GetValueOrDefault(setKey);
                    var allowed = setKey == "deviceOrientation" ? new[] { "hor", "ver" } : ["0", "1"];
                    if (value is null || !allowed.Contains(value)) return Fault(600, "Argument Value Invalid");
                    Values[setKey] = value;
                    return Ok(type, action);
            }
        }
        return Fault(401, "Invalid Action");
    }

    private static (int, XDocument) Ok(string type, string action, params (string Name, string Value)[] outputs)
    {
        XNamespace u = type;
        return (200, Envelope(new XElement(u + (action + "Response"), new XAttribute(XNamespace.Xmlns + "u", type),
            outputs.Select(o => new XElement(o.Name, o.Value)))));
    }

    private static (int, XDocument) Fault(int code, string description) => (500, Envelope(new XElement(Soap + "Fault",
        new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
        new XElement("detail", new XElement(XName.Get("UPnPError", "urn:schemas-upnp-org:control-1-0"),
            new XElement(XName.Get("errorCode", "urn:schemas-upnp-org:control-1-0"), code),
            new XElement(XName.Get("errorDescription", "urn:schemas-upnp-org:control-1-0"), description))))));

    private static XDocument Envelope(XElement content) => new(new XDeclaration("1.0", "utf-8", null),
        new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(Soap + "Body", content)));

    private static XDocument Scpd(XElement[] actions, XElement[] states) => new(new XDeclaration("1.0", "utf-8", null),
        new XElement(Service + "scpd",
            new XElement(Service + "actionList", actions),
            new XElement(Service + "serviceStateTable", states)));

    private static XElement Action(string name, (string Name, string Direction, string State)[] arguments) =>
        new(Service + "action", new XElement(Service + "name", name),
            new XElement(Service + "argumentList", arguments.Select(a => new XElement(Service + "argument",
                new XElement(Service + "name", a.Name),
                new XElement(Service + "direction", a.Direction),
                new XElement(Service + "relatedStateVariable", a.State)))));

    private static XElement State(string name, string type, string[]? allowed = null, (int Min, int Max, int Step)? range = null) =>
        new(Service + "stateVariable", new XAttribute("sendEvents", "no"),
            new XElement(Service + "name", name),
            new XElement(Service + "dataType", type),
            allowed is null ? null : new XElement(Service + "allowedValueList", allowed.Select(v => new XElement(Service + "allowedValue", v))),
            range is not { } r ? null : new XElement(Service + "allowedValueRange",
                new XElement(Service + "minimum", r.Min), new XElement(Service + "maximum", r.Max), new XElement(Service + "step", r.Step)));
}
