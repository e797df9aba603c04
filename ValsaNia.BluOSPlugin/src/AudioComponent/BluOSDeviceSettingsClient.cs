/*
 * Turns the player's settings XML into editable setting groups and writes changes back over HTTP.
 * Parse walks each menuGroup and keeps only settings whose resolved URL path and class it can
 * edit. It pairs each shown field with a Binding that remembers the XML element, request path and
 * parameter name, and Read hands out only the views. Apply checks the submitted values against a
 * fresh snapshot, then sends one GET per changed binding, re-reading the device before each send
 * and again after it to confirm the stored value. No snapshot is kept between calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;
sealed class BluOSDeviceSettingsClient(HttpClient http, Uri endpoint) {
    /// <summary>
    /// Ties the displayed fields to the setting element they came from, the URL path to send to and
    /// the query parameter name; a dual-range setting has two fields sharing one binding.
    /// </summary>
    record Binding(XElement Element, string Path, string Parameter, DeviceSetting[] Fields);
    record Group(DeviceSettingsGroup View, Binding[] Bindings);
    readonly HttpClient httpClient = http;
    readonly Uri baseUri = endpoint;
    public async Task<IReadOnlyList<DeviceSettingsGroup>> Read(CancellationToken token)
        => (await Snapshot(token).ConfigureAwait(false)).Select(g => g.View).ToArray();

    public async Task<DeviceSettingsApplyResult> Apply(string groupId, IReadOnlyDictionary<string, string> values, CancellationToken token) {
        Group current = (await Snapshot(token).ConfigureAwait(false)).SingleOrDefault(g => g.View.Id == groupId)
            ?? throw new InvalidOperationException("These settings are no longer available. Reload the device settings.");
        // The submitted keys must match the group's editable fields exactly, no more and no fewer;
        // link entries are not bindings, so they are not expected here.
        if (!current.Bindings.SelectMany(b => b.Fields).Select(f => f.Id).ToHashSet().SetEquals(values.Keys))
            throw new ArgumentException("The settings have changed. Reload before saving.");
        foreach (Binding binding in current.Bindings) Validate(binding, values);
        // Only bindings with at least one changed field are sent, and a dual-range binding is sent
        // whole even if only one end changed.
        var pending = current.Bindings.Where(b => b.Fields.Any(f => values[f.Id] != f.Value)).ToList();
        foreach (DeviceSetting field in pending.SelectMany(b => b.Fields))
            if (!Enabled(field, values)) throw new ArgumentException($"{field.Name} is disabled by another setting.");
        // Each pass re-reads the device, because saving one setting can enable or disable others,
        // so the order of sends follows what the device currently allows.
        while (pending.Count > 0) {
            Group? latest = (await Snapshot(token).ConfigureAwait(false)).SingleOrDefault(g => g.View.Id == groupId);
            // If the group has vanished, the empty map leaves no binding selectable, and the next
            // line throws.
            var actual = latest?.View.Settings.ToDictionary(f => f.Id, f => f.Value) ?? [];
            // A pending binding qualifies only if the device still lists the same parameter and
            // path and all its fields are enabled under the device's actual values.
            Binding next = pending.FirstOrDefault(b => latest?.Bindings.Any(c => c.Parameter == b.Parameter && c.Path == b.Path && c.Fields.All(f => Enabled(f, actual))) == true)
                ?? throw new InvalidOperationException("The device disabled a setting before it could be saved. Reload and try again.");
            // Re-validates against the freshly read element, so a changed pattern or minRange on
            // the device is honoured.
            Validate(latest!.Bindings.Single(b => b.Parameter == next.Parameter), values);
            // Dual-range values go as "min,max", for example "-40,-10"; toggles go back as ON or
            // OFF; other values are sent as stored.
            string encoded = next.Fields.Length == 2 ? string.Join(',', next.Fields.Select(f => values[f.Id]))
                : next.Fields[0].Kind == DeviceSettingKind.Toggle ? values[next.Fields[0].Id] == "true" ? "ON" : "OFF"
                : values[next.Fields[0].Id];
            var uri = new UriBuilder(baseUri) { Path = next.Path, Query = $"{Uri.EscapeDataString(next.Parameter)}={Uri.EscapeDataString(encoded)}" }.Uri;
            using HttpResponseMessage response = await httpClient.GetAsync(uri, token).ConfigureAwait(false);
            await BluOSSettingsTransport.EnsureSuccess(response, "save device settings", token).ConfigureAwait(false);
            // Confirmation reads every group and compares each sent field with what the device now
            // reports.
            var confirmed = (await Read(token).ConfigureAwait(false)).SelectMany(g => g.Settings).ToDictionary(f => f.Id, f => f.Value);
            if (next.Fields.Any(f => !confirmed.TryGetValue(f.Id, out var value) || value != values[f.Id]))
                throw new InvalidOperationException("The device did not confirm the change. Reload to see which settings were saved.");
            pending.Remove(next);
        }
        return new DeviceSettingsApplyResult("Settings saved.", false);
    }

    /// <summary>
    /// Toggle values must be "true" or "false" and choice values one of the offered option ids.
    /// Text is checked only when it changed, so an unchanged value the device already holds is
    /// accepted.
    /// </summary>
    static void Validate(Binding binding, IReadOnlyDictionary<string, string> values) {
        foreach (DeviceSetting field in binding.Fields) {
            string value = values[field.Id];
            if (field.Kind == DeviceSettingKind.Toggle ? value is not ("true" or "false")
                : field.Kind == DeviceSettingKind.Choice && field.Options?.Any(o => o.Id == value) != true)
                throw new ArgumentException($"Choose a valid value for {field.Name}.");
            if (field.Kind == DeviceSettingKind.Text && value != field.Value) {
                string pattern = Attr(binding.Element, "pattern");
                // The pattern is wrapped in \A(?:…)\z so it must match the whole value, and the
                // 100 ms timeout bounds a slow pattern.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 255 || value.Any(char.IsControl)
                    || pattern.Length > 0 && !Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                    throw new ArgumentException($"Enter a valid value for {field.Name} (up to 255 characters).");
            }
        }
        // Both ends were already checked against the range options, which are formatted invariant
        // numbers, so Parse succeeds. For example, min -20, max -10 and minRange 15 fail because
        // 10 is less than 15.
        if (binding.Fields.Length == 2) {
            double min = double.Parse(values[binding.Fields[0].Id], CultureInfo.InvariantCulture);
            double max = double.Parse(values[binding.Fields[1].Id], CultureInfo.InvariantCulture);
            double margin = double.TryParse(Attr(binding.Element.Element("value"), "minRange"), CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            if (max <= min || max - min < margin) throw new ArgumentException($"The volume limits must be at least {margin} dB apart.");
        }
    }
    /// <summary>
    /// Builds a new transport on the shared HttpClient each time and parses with the endpoint, so
    /// link entries are included.
    /// </summary>
    async Task<Group[]> Snapshot(CancellationToken token) => Parse(await new BluOSSettingsTransport(httpClient).Read(baseUri, token).ConfigureAwait(false), baseUri);
    /// <summary>
    /// Without an endpoint, no webview link entries are produced.
    /// </summary>
    internal static IReadOnlyList<DeviceSettingsGroup> ParseSettings(string xml) => Parse(xml).Select(g => g.View).ToArray();
    static Group[] Parse(string xml, Uri? endpoint = null) {
        XDocument document = XDocument.Parse(xml);
        if (document.Root?.Name != "settings") throw new InvalidOperationException("Invalid BluOS settings response.");
        var groups = new List<Group>();
        // Nested menuGroups are visited too, but each one takes only its direct setting children.
        foreach (XElement menuGroup in document.Descendants("menuGroup")) {
            var bindings = new List<Binding>(); var links = new List<DeviceSetting>();
            foreach (XElement setting in menuGroup.Elements("setting")) {
                var conditions = new List<DeviceSettingCondition>(); bool enabled = true; string raw;
                string id = Attr(setting, "id"), name = Attr(setting, "name");
                // A webview URL is resolved against the endpoint and kept only if it stays on the
                // same host.
                Uri? linkUri = endpoint is not null && setting.Element("webview")?.Attribute("url")?.Value is { } target && Uri.TryCreate(endpoint, target, out Uri? linked) && linked.Host == endpoint.Host
                    ? linked
                    : null;
                // Link entries are added before the skip checks below, so a setting can appear as
                // a link even when it is not editable.
                if (linkUri is { Scheme: "http" or "https", UserInfo.Length: 0, AbsolutePath: "/wificfg" or "/sharecfg" })
                    links.Add(new DeviceSetting("link:" + id, Attr(setting, "displayName"), DeviceSettingKind.Link, linkUri.AbsoluteUri, null, "Configure this feature in the player's own browser page.", null, IsEnabled: true));
                // The request path is the nearest non-empty url attribute on the setting or any
                // ancestor.
                string? path = setting.AncestorsAndSelf().Select(e => Attr(e, "url")).FirstOrDefault(p => p.Length > 0);
                if (id.Length == 0 || name != id || SoundIds.Contains(id) || path is not ("/setting" or "/alsa_setting" or "/audiomodes" or "/Name")
                    || path == "/Name" && id != "nodename") continue;
                string label = Attr(setting, "displayName"); if (label.Length == 0) label = id;
                raw = Attr(setting, "value");
                string type = Attr(setting, "class");
                enabled = Attr(setting, "disabled") is not ("1" or "true");
                foreach (XElement dependency in setting.Elements("dependsOn")) {
                    XElement? source = document.Descendants("setting").FirstOrDefault(s => Attr(s, "name") == Attr(dependency, "name"));
                    string[] values = dependency.Attribute("value") is { } one ? [one.Value]
                        : dependency.Elements("value").Select(e => e.Value).ToArray();
                    // A source outside this menuGroup, a sound setting, or a missing source
                    // becomes a fixed enabled flag from its value at parse time; otherwise the
                    // dependency becomes a live condition.
                    if (source?.Parent != menuGroup || SoundIds.Contains(Attr(source, "id")))
                        enabled &= source is not null && values.Contains(Attr(source, "value"));
                    else {
                        // A boolean source's ON maps to "true" and every other value to "false",
                        // matching how toggles are shown.
                        if (Attr(source, "class") == "boolean")
                            values = values.Select(v => v == "ON" ? "true" : "false").ToArray();
                        if (values.Length > 0) conditions.Add(new(Attr(source, "id"), values[0], values.Skip(1).ToArray()));
                        else enabled = false;
                    }
                }
                // Every field of this setting shares the same condition list and enabled flag.
                DeviceSetting Field(string key, string text, DeviceSettingKind kind, string current, DeviceSettingOption[]? choices = null)
                    => new(key, text, kind, current, choices, Attr(setting, "explanation"), conditions, enabled);
                DeviceSetting[] fields;
                // A boolean whose value is neither ON nor OFF falls through every branch and is
                // skipped.
                if (type == "boolean" && raw is "ON" or "OFF") fields = [Field(id, label, DeviceSettingKind.Toggle, raw == "ON" ? "true" : "false")];
                else if (type == "text") fields = [Field(id, label, DeviceSettingKind.Text, raw)];
                else if (type is "list" or "iconlist") {
                    var options = setting.Elements("value").Select(v => { string value = Attr(v, "name"), display = Attr(v, "displayName"); return new DeviceSettingOption(value, display is { Length: > 0 } ? display : IconName(Attr(v, "name"))); })
                        .DistinctBy(o => o.Id).ToArray();
                    // A list whose current value is not one of its options is skipped.
                    if (!options.Any(o => o.Id == raw)) continue;
                    fields = [Field(id, label, DeviceSettingKind.Choice, raw, options)];
                }
                else if (type is "range" or "dual-range") {
                    XElement? range = setting.Element("value");
                    if (range is null || !TryNumber(Attr(range, "min"), out double min) || !TryNumber(Attr(range, "max"), out double max)) continue;
                    // Step defaults to 1, and ranges with more than 1000 steps are dropped.
                    if (!TryNumber(range.Attribute("step")?.Value ?? "1", out double step) || min >= max || step <= 0 || (max - min) / step > 1000) continue;
                    // For example, min -60, max 0 and step 0.5 give floor(120)+1 = 121 options,
                    // from "-60" through "-59.5" to "0".
                    var options = Enumerable.Range(0, (int)Math.Floor((max - min) / step) + 1).Select(i => {
                        // Eight decimal places absorb floating-point drift, so 0.1*3 is shown as
                        // "0.3".
                        string v = (min + i * step).ToString("0.########", CultureInfo.InvariantCulture);
                        return new DeviceSettingOption(v, (v + " " + Attr(range, "units")).Trim()); }).ToArray();
                    string[] parts = raw.Split(',');
                    // The current value must split into one part, or two for dual-range, and each
                    // part must be an offered option.
                    if (parts.Length != (type == "dual-range" ? 2 : 1) || parts.Any(p => !options.Any(o => o.Id == p))) continue;
                    fields = type == "dual-range"
                        ? [Field(id + ":min", label + " — minimum", DeviceSettingKind.Choice, parts[0], options),
                           Field(id + ":max", label + " — maximum", DeviceSettingKind.Choice, parts[1], options)]
                        : [Field(id, label, DeviceSettingKind.Choice, raw, options)];
                }
                else continue;
                bindings.Add(new Binding(setting, path, name, fields));
            }
            if (bindings.Count == 0 && links.Count == 0) continue;
            // Joins the ids from the outermost menuGroup inward, so "eq" inside "audio" becomes
            // "audio/eq".
            string groupId = string.Join('/', menuGroup.AncestorsAndSelf("menuGroup").Reverse().Select(m => Attr(m, "id")));
            groups.Add(new Group(new DeviceSettingsGroup(groupId, Attr(menuGroup, "displayName"), [.. bindings.SelectMany(b => b.Fields), .. links], ""), [.. bindings]));
        }
        return [.. groups];
    }
    /// <summary>
    /// A field with no conditions depends only on IsEnabled. Otherwise each condition's field must
    /// be present and equal its value or one of the alternatives.
    /// </summary>
    static bool Enabled(DeviceSetting field, IReadOnlyDictionary<string, string> values) => field.IsEnabled
        && field.Conditions?.All(c => values.TryGetValue(c.FieldId, out string? value) && (value == c.Value || c.AlternativeValues?.Contains(value) == true)) != false;
    /// <summary>
    /// Turns a capture icon path into a readable label by dropping ".png", turning underscores into
    /// spaces and title-casing; other values are returned unchanged.
    /// </summary>
    static string IconName(string value) => value.StartsWith("/images/capture/ic_", StringComparison.Ordinal)
        ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value[18..].Replace(".png", "").Replace('_', ' '))
        : value;
    /// <summary>
    /// A missing element or attribute yields an empty string, which the callers treat as absent.
    /// </summary>
    static string Attr(XElement? element, string name) => (string?)element?.Attribute(name) ?? "";
    /// <summary>
    /// Rejects NaN and infinities as well as unparsable text.
    /// </summary>
    static bool TryNumber(string value, out double number) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    /// <summary>
    /// These sound settings are never offered here, and dependencies on them are fixed at parse
    /// time.
    /// </summary>
    static readonly HashSet<string> SoundIds = ["eq-switch", "eq-bass", "eq-treble", "balance", "eq-dirac"];
}
