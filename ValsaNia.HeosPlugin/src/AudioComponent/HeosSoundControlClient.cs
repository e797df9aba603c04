/*
 * Finds which tone, balance, subwoofer and orientation settings a UPnP device exposes, then reads
 * and writes them through SOAP actions. GetControls runs Discover once, lazily. Discover reads the
 * device description and the SCPD of each RenderingControl or ACT service. It keeps a Binding only
 * when a get/set action pair, their argument lists, a shared state variable and its allowed values
 * all match. Later calls reuse those bindings to fetch live values. SetValue reads the controls,
 * writes one value and reads them again to confirm it.
 */
using System.Globalization;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal sealed class HeosSoundControlClient(HttpClient http, Uri descriptionUri) : HeosUpnpClient(http)
{
    internal const string DescriptionPath = "/upnp/desc/aios_device/aios_device.xml";
    /// <summary>
    /// Suffix forms the X_Get/X_Set action names. Output and Input are the argument names those
    /// actions must carry. CommonType is null for the subwoofer.
    /// </summary>
    private sealed record ControlSpec(
        string Id, string Name, string Suffix, string Output, string Input,
        SoundControlCommonType? CommonType);
    /// <summary>
    /// Every entry is tried against every RenderingControl service found. An entry whose actions or
    /// state variable do not match is skipped, not reported.
    /// </summary>
    private static readonly ControlSpec[] Specs =
    [
        new("bass", "Bass", "Bass", "CurrentBass", "DesiredBass", SoundControlCommonType.Bass),
        new("treble", "Treble", "Treble", "CurrentTreble", "DesiredTreble", SoundControlCommonType.Treble),
        new("balance", "Balance", "Balance", "CurrentBalance", "DesiredBalance", SoundControlCommonType.Balance),
        new("subwoofer", "Subwoofer", "Subwoofer", "CurrentLevel", "DesiredLevel", null)
    ];
    /// <summary>
    /// Offset is subtracted from the device's number to get the exposed value and added back when
    /// writing. HasChannel marks actions that take InstanceID and Channel inputs.
    /// </summary>
    private sealed record Binding(
        Service Service, string GetAction, string SetAction, string OutputArgument,
        string InputArgument, SoundControl Control, double Offset, bool HasChannel)
    {
        /// <summary>
        /// Gives the leading inputs for both reading and writing, because SetValue appends its
        /// value after these. The orientation actions take no channel inputs, so they get an empty
        /// sequence.
        /// </summary>
        public IEnumerable<XElement> ReadArguments() => HasChannel ?
            [new XElement("InstanceID", 0), new XElement("Channel", "Master")] : [];
    }
    private Uri _descriptionUri = descriptionUri;
    /// <summary>
    /// Stays null until Discover completes and is never cleared, so the device is described only
    /// once per client.
    /// </summary>
    private List<Binding>? _bindings;
    /// <summary>
    /// Holds the ACT service whose GetAudioConfig has no inputs and only an AudioConfig output. It
    /// stays null if no service offers that.
    /// </summary>
    private Service? _audioConfigService;
    public async Task<IReadOnlyList<SoundControl>> GetControls(CancellationToken token)
    {
        if (_bindings == null) await Discover(token).ConfigureAwait(false);
        var subwooferEnabled = false;
        // The subwoofer is shown only when the audio configuration enables it; a SOAP fault leaves
        // it hidden.
        if (_audioConfigService != null && _bindings!.Any(b => b.Control.Id == "subwoofer"))
        {
            try
            {
                // The AudioConfig output is itself XML text, so it is parsed again. Any element
                // named subwooferEnable with text "1", at any depth, enables the subwoofer.
                var config = XDocument.Parse(RequiredValue(
                    await Invoke(_audioConfigService, "GetAudioConfig", [], token).ConfigureAwait(false),
                    "AudioConfig"));
                subwooferEnabled = config.Descendants().Any(
                    e => e.Name.LocalName == "subwooferEnable" && e.Value == "1");
            }
            catch (SoapFaultException) { }
        }
        var controls = new List<SoundControl>();
        foreach (var binding in _bindings!)
        {
            // A disabled subwoofer is skipped before any request is sent for it.
            if (binding.Control.Id == "subwoofer" && !subwooferEnabled) continue;
            try
            {
                var output = RequiredValue(await Invoke(binding.Service, binding.GetAction,
                    binding.ReadArguments(), token).ConfigureAwait(false), binding.OutputArgument);
                double value;
                // Only "hor" or "ver" are accepted, as 0 and 1; any other reply drops the toggle
                // from the result.
                if (binding.Control.Kind == SoundControlKind.Toggle)
                {
                    if (output != "hor" && output != "ver") continue;
                    value = output == "ver" ? 1 : 0;
                }
                else if (!double.TryParse(output, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value)) continue;
                else value -= binding.Offset;
                // Values off the range or the step grid are dropped silently, as are parse
                // failures and SOAP faults.
                if (IsValidValue(binding.Control, value))
                    controls.Add(binding.Control with { Value = value });
            }
            catch (SoapFaultException) { }
        }
        return controls;
    }
    public async Task<IReadOnlyList<SoundControl>> SetValue(string id, double value,
        CancellationToken token)
    {
        // Fresh state is read first, so an id that is hidden right now, such as a disabled
        // subwoofer, throws.
        var current = await GetControls(token).ConfigureAwait(false);
        var target = current.SingleOrDefault(c => c.Id == id) ??
            throw new InvalidOperationException("This sound control is not available on the HEOS device.");
        if (!IsValidValue(target, value))
            throw new ArgumentOutOfRangeException(nameof(value), "The value must match the device's range and step size.");
        // An unchanged value returns the current list without sending any set action.
        if (value == target.Value) return current;
        var binding = _bindings!.Single(b => b.Control.Id == id);
        // With offset 6, an exposed value of 4 is sent as "10". The format gives up to eight
        // decimals with a dot and no exponent.
        var text = target.Kind == SoundControlKind.Toggle ?
            value == 1 ? "ver" : "hor" : (value + binding.Offset).ToString("0.########", CultureInfo.InvariantCulture);
        // Input order must match the order HasArguments required of the set action: InstanceID,
        // Channel, then the value.
        var arguments = binding.ReadArguments().Append(new XElement(binding.InputArgument, text));
        await Invoke(binding.Service, binding.SetAction, arguments, token).ConfigureAwait(false);
        var confirmed = await GetControls(token).ConfigureAwait(false);
        var control = confirmed.SingleOrDefault(c => c.Id == id);
        // Confirmation rereads every control and allows a difference below 1e-7; a missing control
        // also counts as unconfirmed.
        if (control == null || Math.Abs(control.Value - value) > 0.0000001)
            throw new InvalidOperationException("The HEOS device did not confirm the requested sound setting.");
        return confirmed;
    }
    private async Task Discover(CancellationToken token)
    {
        var description = await ReadXml(_descriptionUri, token).ConfigureAwait(false);
        // Only a URLBase directly under the root is used. Without one, service URLs resolve
        // against the description URI.
        var urlBase = description.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value;
        var baseUri = string.IsNullOrWhiteSpace(urlBase) ? _descriptionUri : DeviceUri(_descriptionUri, urlBase);
        var specs = new List<Binding>();
        Service? audioConfig = null;
        // Descendants is used, so services of embedded devices are found as well.
        foreach (var service in description.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var type = Value(service, "serviceType");
            var rendering = type.StartsWith("urn:schemas-upnp-org:service:RenderingControl:", StringComparison.Ordinal);
            var denon = type.StartsWith("urn:schemas-denon-com:service:ACT:", StringComparison.Ordinal);
            if (!rendering && !denon) continue;
            var hostedService = new Service(type, DeviceUri(baseUri, Value(service, "controlURL")));
            var scpd = await ReadXml(DeviceUri(baseUri, Value(service, "SCPDURL")), token).ConfigureAwait(false);
            // ToDictionary throws ArgumentException on duplicate action or state names, which
            // aborts discovery.
            var actions = scpd.Descendants().Where(e => e.Name.LocalName == "action")
                .ToDictionary(e => Value(e, "name"));
            var states = scpd.Descendants().Where(e => e.Name.LocalName == "stateVariable")
                .ToDictionary(e => Value(e, "name"));
            if (rendering)
            {
                foreach (var specification in Specs)
                {
                    var getActionName = "X_Get" + specification.Suffix;
                    var setActionName = "X_Set" + specification.Suffix;
                    // Order matters here: ArgumentState uses Single and would throw if
                    // HasArguments had not first proven that the argument exists. Get and set must
                    // share one state variable, its Channel variable must allow Master, and it
                    // needs a valid range.
                    if (!actions.TryGetValue(getActionName, out var get) ||
                        !actions.TryGetValue(setActionName, out var set) ||
                        !HasArguments(get, ["InstanceID", "Channel"], [specification.Output]) ||
                        !HasArguments(set, ["InstanceID", "Channel", specification.Input], []) ||
                        ArgumentState(set, specification.Input) != ArgumentState(get, specification.Output) ||
                        !states.TryGetValue(ArgumentState(set, specification.Input), out var state) ||
                        !SupportsMasterChannel(get, states) ||
                        !TryRange(state, out var minimum, out var maximum, out var step)) continue;
                    // Ranges reaching below zero are recentred. For minimum -6 and maximum 18, the
                    // offset is 6 and the exposed range is -12 to 12. A range of 0 to 10 keeps
                    // offset 0.
                    var offset = minimum < 0 ? (minimum + maximum) / 2 : 0;
                    var control = new SoundControl(specification.Id, specification.Name,
                        SoundControlKind.Range, 0, minimum - offset, maximum - offset, step, "", true,
                        specification.CommonType);
                    specs.Add(new Binding(hostedService, getActionName, setActionName,
                        specification.Output, specification.Input, control, offset, true));
                }
            }
            if (denon)
            {
                // When several ACT services match, the last one found supplies the audio
                // configuration.
                if (actions.TryGetValue("GetAudioConfig", out var audioConfigGet) &&
                    HasArguments(audioConfigGet, [], ["AudioConfig"])) audioConfig = hostedService;
                // The orientation state must allow exactly the values "hor" and "ver", no more and
                // no fewer.
                if (actions.TryGetValue("GetDeviceOrientation", out var orientationGet) &&
                    actions.TryGetValue("SetDeviceOrientation", out var orientationSet) &&
                    HasArguments(orientationGet, [], ["deviceOrientation"]) &&
                    HasArguments(orientationSet, ["deviceOrientation"], []) &&
                    ArgumentState(orientationGet, "deviceOrientation") ==
                        ArgumentState(orientationSet, "deviceOrientation") &&
                    states.TryGetValue(ArgumentState(orientationSet, "deviceOrientation"), out var orientationState) &&
                    orientationState.Descendants().Where(e => e.Name.LocalName == "allowedValue")
                        .Select(e => e.Value).ToHashSet()
                        .SetEquals(["hor", "ver"]))
                {
                    var orientation = new SoundControl("vertical-placement", "Vertical placement",
                        SoundControlKind.Toggle, 0, 0, 1, 1, "", true);
                    specs.Add(new Binding(hostedService, "GetDeviceOrientation", "SetDeviceOrientation",
                        "deviceOrientation", "deviceOrientation", orientation, 0, false));
                }
            }
        }
        // DistinctBy keeps the first binding for each id, in description order, so a later service
        // cannot replace it.
        _bindings = specs.DistinctBy(b => b.Control.Id).ToList();
        _audioConfigService = audioConfig;
    }
    private static IEnumerable<XElement> Arguments(XElement action) =>
        action.Descendants().Where(e => e.Name.LocalName == "argument");
    private static string ArgumentState(XElement action, string name) =>
        Value(Arguments(action).Single(e => Value(e, "name") == name), "relatedStateVariable");
    /// <summary>
    /// Both directions must match exactly and in order; an extra or reordered argument makes the
    /// check fail.
    /// </summary>
    private static bool HasArguments(XElement action, string[] inputs, string[] outputs) =>
        Arguments(action).Where(e => Value(e, "direction") == "in").Select(e => Value(e, "name"))
            .SequenceEqual(inputs) &&
        Arguments(action).Where(e => Value(e, "direction") == "out").Select(e => Value(e, "name"))
            .SequenceEqual(outputs);
    /// <summary>
    /// Only the get action's Channel variable is checked for a Master allowed value.
    /// </summary>
    private static bool SupportsMasterChannel(XElement get, Dictionary<string, XElement> states) =>
        states.TryGetValue(ArgumentState(get, "Channel"), out var state) &&
            state.Descendants().Any(e => e.Name.LocalName == "allowedValue" && e.Value == "Master");
    /// <summary>
    /// Only a direct allowedValueRange child counts. It needs minimum below maximum and a positive
    /// step no wider than the span, so 0 to 10 with step 20 fails.
    /// </summary>
    private static bool TryRange(XElement state, out double minimum, out double maximum, out double step)
    {
        var range = state.Elements().FirstOrDefault(e => e.Name.LocalName == "allowedValueRange");
        minimum = maximum = step = 0;
        return range != null &&
            TryNumber(Value(range, "minimum"), out minimum) &&
            TryNumber(Value(range, "maximum"), out maximum) &&
            TryNumber(Value(range, "step"), out step) &&
            maximum > minimum && step > 0 && step <= maximum - minimum;
    }
    /// <summary>
    /// Text that parses to NaN or infinity is rejected along with unparsable text.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    /// <summary>
    /// The step grid starts at Minimum. With minimum -12 and step 1, the value 3 gives 15 steps and
    /// passes, while 3.5 gives 15.5 and fails.
    /// </summary>
    private static bool IsValidValue(SoundControl control, double value) =>
        double.IsFinite(value) && value >= control.Minimum && value <= control.Maximum &&
        Math.Abs((value - control.Minimum) / control.Step -
            Math.Round((value - control.Minimum) / control.Step)) < 0.0000001;
}
