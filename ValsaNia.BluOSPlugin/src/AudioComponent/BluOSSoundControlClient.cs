/*
 * Reads the device's settings XML through BluOSSettingsTransport and keeps at most four known
 * audio-group controls whose attributes pass consistency checks. Each becomes a SoundControl
 * paired with the path and parameter used to write it. GetControls only parses. SetValue reads a
 * fresh tree, validates the requested value against the control's current range and step, and
 * writes it as a query on the setting's path. It then reads the tree again and reports success
 * only if the re-read value matches within 0.000001. Each read creates a new transport over the
 * shared HttpClient, so nothing is cached between calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Reads and writes the device's settings tree and converts only explicitly bounded controls.
/// Unrecognised controls are not exposed; disabled controls are exposed as disabled.
/// </summary>
internal sealed class BluOSSoundControlClient
{
    private readonly HttpClient _httpClient;

    public BluOSSoundControlClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<SoundControl>> GetControls(Uri endpoint, CancellationToken token)
    {
        var settings = await ReadSettings(endpoint, token).ConfigureAwait(false);
        return settings.Select(s => s.Control).ToArray();
    }

    public async Task<IReadOnlyList<SoundControl>> SetValue(Uri endpoint, string id, double value, CancellationToken token)
    {
        var current = await ReadSettings(endpoint, token).ConfigureAwait(false);
        // The lookup runs against the freshly read tree, so a control that disappeared since the
        // caller's last read fails here instead of being written through a stale path.
        var setting = current.FirstOrDefault(s => s.Control.Id == id)
            ?? throw new InvalidOperationException("This sound control is no longer available.");

        var control = setting.Control;
        // Disabled controls are refused before the range check. The value must then be finite,
        // inside the bounds and a whole number of steps from Minimum. With minimum -10 and step
        // 0.5, a value of 3.5 gives 13.5/0.5 = 27 and passes, while 3.2 gives 26.4 and is
        // rejected.
        if (!control.IsEnabled)
            throw new InvalidOperationException("This sound control is currently disabled on the device.");
        // The authenticated device remains authoritative, but invalid input is rejected before any write.
        if (!double.IsFinite(value) || value < control.Minimum || value > control.Maximum ||
            Math.Abs((value - control.Minimum) / control.Step - Math.Round((value - control.Minimum) / control.Step)) > 0.000001d)
            throw new ArgumentOutOfRangeException(nameof(value), "The value must match the device's range and step.");

        // The toggle is parsed from ON/OFF, so it is written the same way. Range values use the
        // invariant culture so a comma decimal separator is never sent.
        var representation = control.Kind == SoundControlKind.Toggle
            ? (value == 1 ? "ON" : "OFF")
            : value.ToString(CultureInfo.InvariantCulture);
        // The write replaces any path and query on the endpoint with the setting's own url
        // attribute and uses its name attribute as the query key.
        var uri = new UriBuilder(endpoint)
        {
            Path = setting.Path,
            Query = $"{Uri.EscapeDataString(setting.Parameter)}={Uri.EscapeDataString(representation)}"
        }.Uri;

        using var response = await _httpClient.GetAsync(uri, token).ConfigureAwait(false);
        await BluOSSettingsTransport.EnsureSuccess(response, $"write '{control.Name}' via {setting.Path}", token).ConfigureAwait(false);

        // Success is based only on the settings tree observed afterwards.
        var verified = await ReadSettings(endpoint, token).ConfigureAwait(false);
        var verifiedControl = verified.FirstOrDefault(s => s.Control.Id == id)?.Control;
        // A control that vanished after the write also counts as rejected. For a toggle the
        // re-read ON/OFF becomes 1/0, so a request of 0 or 1 compares exactly.
        if (verifiedControl is null || Math.Abs(verifiedControl.Value - value) > 0.000001d)
            throw new InvalidOperationException("The device did not accept the sound-control change.");

        // Returns every control as now reported by the device, not only the changed one.
        return verified.Select(s => s.Control).ToArray();
    }

    private async Task<IReadOnlyList<Setting>> ReadSettings(Uri endpoint, CancellationToken token)
    {
        var transport = new BluOSSettingsTransport(_httpClient);
        return ParseSettings(await transport.Read(endpoint, token).ConfigureAwait(false));
    }

    internal static IReadOnlyList<Setting> ParseSettings(string xml)
    {
        var document = XDocument.Parse(xml);
        // A well-formed document with another root is rejected here; malformed XML already throws
        // inside XDocument.Parse.
        if (document.Root?.Name != "settings")
            throw new InvalidOperationException("The device returned an invalid sound-settings response.");

        // Only the audio group is used for these controls.
        var settings = document.Descendants("menuGroup")
            .Where(e => (string?)e.Attribute("id") == "audio")
            .SelectMany(e => e.Elements("setting"))
            .ToArray();
        var result = new List<Setting>();
        // Iterating ControlIds rather than the XML fixes the output order to eq-switch, eq-bass,
        // eq-treble, balance. If an id appears twice in the XML, only the first match is used.
        foreach (var id in ControlIds)
        {
            var node = settings.FirstOrDefault(e => (string?)e.Attribute("id") == id);
            if (node is null) continue;

            var name = (string?)node.Attribute("name");
            var url = (string?)node.Attribute("url");
            // The name must equal the id because it becomes the write query key, and the url must
            // be one of the two write paths accepted here.
            if (name != id || url is not ("/setting" or "/alsa_setting")) continue;

            var displayName = (string?)node.Attribute("displayName") ?? id;
            var raw = (string?)node.Attribute("value");
            // With no dependsOn children, All returns true, so only the disabled attribute
            // matters.
            var isEnabled = (string?)node.Attribute("disabled") is not ("true" or "1") &&
                            node.Elements("dependsOn").All(dependency => DependencySatisfied(dependency, settings));

            SoundControl control;
            // eq-switch is accepted only as a boolean and the other ids only as ranges; a
            // mismatched class drops the control.
            if ((string?)node.Attribute("class") == "boolean" && id == "eq-switch")
            {
                if (raw is not ("ON" or "OFF")) continue;
                // Modelling the toggle as 0..1 with step 1 lets SetValue's range and step check
                // accept exactly 0 and 1.
                control = new SoundControl(id, displayName, SoundControlKind.Toggle, raw == "ON" ? 1 : 0, 0, 1, 1, "", isEnabled);
            }
            else if ((string?)node.Attribute("class") == "range" && id != "eq-switch")
            {
                var bounds = node.Element("value");
                if (bounds is null || !TryNumber(raw, out var currentValue) ||
                    !TryNumber((string?)bounds.Attribute("min"), out var minimum) ||
                    !TryNumber((string?)bounds.Attribute("max"), out var maximum)) continue;
                // A missing step defaults to 1. Inverted bounds, a step wider than the whole span,
                // or a current value outside the bounds drop the control; for example, min -12,
                // max 12, step 30 is dropped because 30 > 24.
                if (!TryNumber((string?)bounds.Attribute("step") ?? "1", out var step) ||
                    minimum >= maximum || step <= 0 || step > maximum - minimum || currentValue < minimum || currentValue > maximum) continue;
                control = new SoundControl(id, displayName, SoundControlKind.Range, currentValue, minimum, maximum, step, (string?)bounds.Attribute("units") ?? "", isEnabled);
            }
            else continue;

            // Tags each recognised id with a shared meaning so callers can find tone, bass, treble
            // and balance without matching device ids.
            var withCommonType = control with
            {
                CommonType = id switch
                {
                    "eq-switch" => SoundControlCommonType.ToneControls,
                    "eq-bass" => SoundControlCommonType.Bass,
                    "eq-treble" => SoundControlCommonType.Treble,
                    "balance" => SoundControlCommonType.Balance,
                    _ => null
                }
            };
            result.Add(new Setting(withCommonType, url, name));
        }
        return result;
    }

    private static bool DependencySatisfied(XElement dependency, XElement[] settings)
    {
        // The parent is found by name within the audio group only; a missing parent or one without
        // a value leaves the dependency unsatisfied and the child disabled.
        var parent = settings.FirstOrDefault(s => (string?)s.Attribute("name") == (string?)dependency.Attribute("name"));
        var current = (string?)parent?.Attribute("value");
        if (current is null) return false;
        var required = (string?)dependency.Attribute("value");
        // The required value comes either from the value attribute or from a list of value child
        // elements, any of which may match.
        return required is null
            ? dependency.Elements("value").Any(v => v.Value == current)
            : current == required;
    }

    /// <summary>
    /// NumberStyles.Float allows exponents, and the IsFinite check rejects the infinity and NaN
    /// symbols that TryParse would otherwise accept.
    /// </summary>
    private static bool TryNumber(string? raw, out double value) =>
        double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    // The recognised controls: EQ switch, bass, treble and balance.
    // Unknown device controls are ignored, not guessed or converted.
    private static readonly string[] ControlIds = ["eq-switch", "eq-bass", "eq-treble", "balance"];

    /// <summary>
    /// Path holds the setting's url attribute and Parameter its name attribute; SetValue combines
    /// them into the write request.
    /// </summary>
    internal sealed record Setting(SoundControl Control, string Path, string Parameter);
}
