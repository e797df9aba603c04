/*
 * Builds editable groups of device settings from the actions a UPnP settings service describes,
 * and writes changed values back to the device. The first snapshot runs Discover, which indexes
 * the service's actions and state variables; later snapshots reuse that index. Snapshot probes
 * each candidate setting only when its Get/Set signatures match exactly, then pairs each group's
 * view with a save closure bound to that snapshot's parsed values. Apply takes a fresh snapshot,
 * checks the submitted keys and values, runs the group's closure, and reads the settings again to
 * confirm the change unless the closure reports a network change. Settings whose Set action needs
 * a configuration token go through Transaction, which obtains, applies, cancels and releases that
 * token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Reads and writes the extended device settings exposed by the device's UPnP settings service.
/// </summary>
internal sealed class HeosDeviceSettingsClient : HeosUpnpClient
{
    /// <summary>
    /// Location of the device description that Discover fetches; relative service URLs resolve
    /// against it when the description has no absolute URLBase.
    /// </summary>
    private readonly Uri _descriptionUri;
    /// <summary>
    /// Matched case-insensitively by substring to decide whether the amplifier volume limit and the
    /// audio, TV and latency configuration groups are offered.
    /// </summary>
    private readonly string _model;
    /// <summary>
    /// Stays null until Discover succeeds, so the first Snapshot triggers discovery. Helpers that
    /// dereference it with ! are only reached from Snapshot or from savers it built.
    /// </summary>
    private Service? _service;
    /// <summary>
    /// Action elements from the service description keyed by action name; Has and OptionsFor read
    /// them, and an entry with a repeated name overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, XElement> _actions = new();
    /// <summary>
    /// State variable elements keyed by name; OptionsFor follows an argument's relatedStateVariable
    /// into this map to find allowed values.
    /// </summary>
    private readonly Dictionary<string, XElement> _states = new();

    /// <summary>
    /// Pairs the view shown to the caller with a saver that receives the full value map. A true
    /// result tells Apply to skip the read-back check; only network groups return true.
    /// </summary>
    private sealed record Group(
        DeviceSettingsGroup View,
        Func<IReadOnlyDictionary<string, string>, CancellationToken, Task<bool>> Save);

    /// <summary>
    /// One setting with a saver that receives just its own new value; AddEdits merges several of
    /// these into a single Group.
    /// </summary>
    private sealed record Edit(
        DeviceSetting Field,
        Func<string, CancellationToken, Task> Save);

    /// <summary>
    /// No device I/O happens here; discovery waits until the first Read or Apply.
    /// </summary>
    public HeosDeviceSettingsClient(HttpClient http, Uri descriptionUri, string model) : base(http)
    {
        _descriptionUri = descriptionUri;
        _model = model;
    }

    /// <summary>
    /// Rebuilds the snapshot on each call, so every read queries the device again for current
    /// values.
    /// </summary>
    public async Task<IReadOnlyList<DeviceSettingsGroup>> Read(CancellationToken token)
        => (await Snapshot(token).ConfigureAwait(false)).Select(group => group.View).ToArray();

    public async Task<DeviceSettingsApplyResult> Apply(string id, 
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        // A fresh snapshot means values are compared with what the device reports now, and the
        // saver closes over freshly parsed XML. SingleOrDefault throws if two groups share the
        // same id.
        var group = (await Snapshot(token).ConfigureAwait(false))
            .SingleOrDefault(candidate => candidate.View.Id == id)
            ?? throw new InvalidOperationException(
                "These settings are no longer available. Reload the device settings.");
        // Information fields are display-only, such as the network interface type. They are left
        // out, so the caller must not send them.
        var fields = group.View.Settings.Where(field => field.Kind != DeviceSettingKind.Information).ToArray();
        // The submitted keys must equal the editable ids exactly; a missing or extra key means the
        // caller's view is stale. For an editable network group that is dhcp plus whichever of IP,
        // Netmask, Gateway, DNS1 and DNS2 the device reported.
        if (!fields.Select(field => field.Id).ToHashSet().SetEquals(values.Keys))
        {
            throw new ArgumentException("Reload the settings before saving.");
        }
        foreach (var field in fields)
        {
            var value = values[field.Id];
            // Toggles accept only "true" or "false", choices must match an offered option id, and
            // text is limited to 255 characters with no control characters; any other kind passes.
            var valid = field.Kind switch
            {
                DeviceSettingKind.Toggle => value is "true" or "false",
                DeviceSettingKind.Choice => field.Options?.Any(option => option.Id == value) == true,
                DeviceSettingKind.Text => value.Length <= 255
                    && !value.Any(char.IsControl),
                _ => true
            };
            if (!valid)
            {
                throw new ArgumentException($"Enter a valid value for {field.Name}.");
            }
        }
        // Uses an ordinal string comparison with this snapshot's value, so sending "true" for a
        // toggle that already reads "true" counts as unchanged.
        var changed = fields.Where(field => values[field.Id] != field.Value).ToArray();
        // With nothing changed, no device call is made, yet the normal success message is
        // returned.
        if (changed.Length == 0)
        {
            return new DeviceSettingsApplyResult("Settings saved.", false);
        }
        // The saver gets the whole value map and filters changed fields itself. True means the
        // device may now be at another address, so reading it back here would fail.
        if (await group.Save(values, token).ConfigureAwait(false))
        {
            return new DeviceSettingsApplyResult(
                "Network settings sent. Reconnect the device at its new address, then reload its settings.", true);
        }
        // Takes another full snapshot; every changed field must come back with the submitted
        // value, otherwise this throws even though the write calls themselves succeeded.
        var confirmed = (await Read(token).ConfigureAwait(false))
            .SingleOrDefault(candidate => candidate.Id == id);
        if (changed.Any(field => confirmed?.Settings.Any(candidate =>
            candidate.Id == field.Id && candidate.Value == values[field.Id]) != true))
        {
            throw new InvalidOperationException(
                "The device did not confirm the change. Reload to see which settings were saved.");
        }
        return new DeviceSettingsApplyResult("Settings saved.", false);
    }

    private async Task<List<Group>> Snapshot(CancellationToken token)
    {
        // Discovery runs only while _service is null; once it is set, later snapshots skip
        // fetching the descriptions.
        if (_service is null && !await Discover(token).ConfigureAwait(false))
        {
            return [];
        }
        var groups = new List<Group>();
        var general = new List<Edit>();
        // SetFriendlyName takes a configurationToken, so the room name is offered only when the
        // full set of token actions exists as well.
        if (Pair("FriendlyName", "friendlyName", true) && CanTransact
            && await Optional("GetFriendlyName", "friendlyName", token).ConfigureAwait(false) is { } name)
        {
            general.Add(new Edit(new DeviceSetting("name", "Room name", DeviceSettingKind.Text, name), async (value, ct) =>
            {
                // This limit of 1–32 characters is checked inside the saver, so it applies only
                // when the name actually changed, after Apply's general 255-character text check.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
                {
                    throw new ArgumentException("Use a room name of 1–32 characters.");
                }
                await Transaction("SetFriendlyName", "friendlyName", value, ct).ConfigureAwait(false);
            }));
        }
        // The transcode value must be exactly "0" or "1"; any other reply drops the setting.
        if (Pair("Transcode", "transcode") && await Optional(
            "GetTranscode", "transcode", token).ConfigureAwait(false) is { } transcode
            && transcode is "0" or "1")
        {
            // The option ids are the device's raw values, so the chosen id is sent to SetTranscode
            // unchanged.
            general.Add(new Edit(new DeviceSetting("quality", "Grouped audio quality",
                DeviceSettingKind.Choice, transcode,
                new[]
                {
                    new DeviceSettingOption("1", "Normal (compressed)"),
                    new DeviceSettingOption("0", "High (uncompressed)")
                },
                "Normal can improve reliability on a busy wireless network."), (value, ct) =>
                    Set("SetTranscode", "transcode", value, ct)));
        }
        // Offered only on models matched by SupportsAmplifierSettings and when the reported limit
        // parses as 0–100; the options are the 101 values "0" to "100" labelled with "%".
        if (Pair("VolumeLimit", "VolumeLimit") && SupportsAmplifierSettings
            && await Optional("GetVolumeLimit", "VolumeLimit", token).ConfigureAwait(false) is { } limit
            && int.TryParse(limit, out var maxVolume) && maxVolume is >= 0 and <= 100)
        {
            general.Add(new Edit(Choice("volume-limit", "Maximum volume", limit,
                Enumerable.Range(0, 101)
                    .Select(i => new DeviceSettingOption(i.ToString(), i + "%")).ToArray()), (value, ct) =>
                        Set("SetVolumeLimit", "VolumeLimit", value, ct)));
        }
        // Options come from the allowed-value list of the state variable behind
        // SetCurrentLanguage's languageLocale argument; an empty list hides the setting.
        var languages = OptionsFor("SetCurrentLanguage", "languageLocale");
        // The current language must be one of the allowed values, otherwise Apply's choice check
        // would reject the device's own current value.
        if (Pair("CurrentLanguage", "languageLocale", true) && CanTransact && languages.Length != 0
            && await Optional("GetCurrentLanguage", "languageLocale", token).ConfigureAwait(false)
                is { } language
            && languages.Any(option => option.Id == language))
        {
            general.Add(new Edit(Choice("language", "Device language", language,
                languages.Select(option =>
                {
                    // Turns a locale id such as "en_US" into "en-US" and shows the culture's
                    // display name; an unknown culture keeps the raw id as its label. The id
                    // itself is unchanged, so the device's own value is sent back.
                    try
                    {
                        return option with
                        {
                            Name = System.Globalization.CultureInfo
                                .GetCultureInfo(option.Id.Replace('_', '-')).DisplayName
                        };
                    }
                    catch (System.Globalization.CultureNotFoundException)
                    {
                        return option;
                    }
                }).ToArray()),
                (value, ct) => Transaction("SetCurrentLanguage", "languageLocale", value, ct)));
        }
        // AddEdits skips an empty list, so no Player group appears when none of these settings
        // passed its probe.
        AddEdits(groups, "general", "Player", general);
        // The order of these calls sets the order of the groups returned by Read.
        await AddLedSettings(groups, token).ConfigureAwait(false);
        await AddConfigurationSettings(groups, token).ConfigureAwait(false);
        await AddNetworkSettings(groups, token).ConfigureAwait(false);

        var clock = new List<Edit>();
        var zones = OptionsFor("SetTimeZone", "timeZone");

        // Both the Get and Set signatures must carry timeZone and ianaName, and the current zone
        // must appear among SetTimeZone's allowed values.
        if (Has("GetTimeZone", [], ["timeZone", "ianaName"])
            && Has("SetTimeZone", ["timeZone", "ianaName"], [])
            && await Optional("GetTimeZone", "timeZone", token).ConfigureAwait(false) is { } zone
            && zones.Any(option => option.Id == zone))
        {
            // SetTimeZone takes two arguments, so this calls Invoke directly instead of the
            // one-argument Set helper.
            clock.Add(new Edit(Choice("time-zone", "Time zone (UTC offset)", zone, zones), async (value, ct) =>
                await Invoke(_service!, "SetTimeZone", new[] {
                    new XElement("timeZone", value), new XElement("ianaName", "") }, ct)
                .ConfigureAwait(false)));
        }
        if (Pair("DaylightSaving", "daylightSaving")
            && await Optional("GetDaylightSaving", "daylightSaving", token).ConfigureAwait(false)
                is { } dst && dst is "0" or "1")
        {
            // The device's "1" or "0" is shown as "true" or "false", and the saver maps it back
            // the same way.
            clock.Add(new Edit(new DeviceSetting("daylight-saving", "Daylight saving time",
                DeviceSettingKind.Toggle, dst == "1" ? "true" : "false"),
                (value, ct) => Set("SetDaylightSaving", "daylightSaving", value == "true" ? "1" : "0", ct)));
        }
        AddEdits(groups, "clock", "Clock", clock);
        return groups;
    }

    /// <summary>
    /// Turns the LEDConfig XML document into brightness and on/off fields for known lights, and
    /// adds one group whose saver sends only the changed values.
    /// </summary>
    private async Task AddLedSettings(List<Group> groups, CancellationToken token)
    {
        if (!Pair("LEDConfig", "LEDConfig")
            || await Optional("GetLEDConfig", "LEDConfig", token).ConfigureAwait(false) is not { } raw)
        {
            return;
        }
        // XElement.Parse throws on malformed XML, and that exception ends the whole snapshot.
        var config = XElement.Parse(raw);
        if (config.Name.LocalName != "LEDConfig")
        {
            return;
        }
        var fields = new List<DeviceSetting>();
        var nodes = new Dictionary<string, XElement>();
        // Only led entries with one of the listed names produce fields; any other name gets an
        // empty label and is skipped.
        foreach (var led in config.Elements().Where(e => e.Name.LocalName == "led"))
        {
            var kind = Value(led, "name");
            var label = kind switch
            {
                "NETWORK" => "Status light",
                "MODE" => "Mode light",
                "MUTED" => "Mute light",
                "REAR_STATUS" => "Rear status light",
                "TOUCH" => "Touch controls",
                _ => ""
            };
            if (label.Length == 0)
            {
                continue;
            }
            foreach (var node in led.Elements())
            {
                // The id joins the light name and the child element name, such as
                // "NETWORK:brightness". If a second node yields the same id it is skipped, so each
                // id maps to one node.
                var id = kind + ":" + node.Name.LocalName;
                if (nodes.ContainsKey(id))
                {
                    continue;
                }
                if (node.Name.LocalName == "brightness"
                    && int.TryParse(node.Value, out var brightness)
                    && brightness is >= 0 and <= 100)
                {
                    // Numbers(0, 100, "%") yields 101 options with ids "0" to "100" and labels
                    // like "50 %".
                    fields.Add(Choice(id, label + " brightness", node.Value,
                        Numbers(0, 100, "%")));
                }
                else if (node.Name.LocalName is "enable" or "feedbackSoundsEnable"
                    && node.Value is "0" or "1")
                {
                    // "enable" uses the light's own label, while "feedbackSoundsEnable" is shown
                    // as the touch feedback sound toggle.
                    fields.Add(new DeviceSetting(id,
                        node.Name.LocalName == "enable"
                            ? label : "Touch feedback sound",
                        DeviceSettingKind.Toggle,
                        node.Value == "1" ? "true" : "false"));
                }
                else
                {
                    continue;
                }
                // Only accepted nodes are recorded; the saver uses this map to find each field's
                // original element and its parent led.
                nodes.Add(id, node);
            }
        }
        if (fields.Count == 0)
        {
            return;
        }
        groups.Add(new Group(new DeviceSettingsGroup("lights", "Lights and touch controls", fields),
            async (values, ct) =>
            {
                // Builds a new root holding only the changed values. Changing NETWORK:brightness
                // to 40 yields one led element with name NETWORK and brightness 40. Returning
                // false lets Apply confirm the change by reading it back.
                var changed = new XElement(config.Name);
                foreach (var field in fields.Where(f => values[f.Id] != f.Value))
                {
                    var led = nodes[field.Id].Parent!;
                    var name = Value(led, "name");
                    // Reuses an led element already built for the same name, so two changes to one
                    // light share a single element.
                    var match = changed.Elements().FirstOrDefault(e => Value(e, "name") == name);
                    if (match is null)
                    {
                        match = new XElement(led.Name, new XElement("name", name));
                        changed.Add(match);
                    }
                    match.Add(new XElement(nodes[field.Id].Name,
                        field.Kind == DeviceSettingKind.Toggle
                            ? values[field.Id] == "true" ? "1" : "0" : values[field.Id]));
                }
                await Set("SetLEDConfig", "LEDConfig",
                    changed.ToString(SaveOptions.DisableFormatting), ct).ConfigureAwait(false);
                return false;
            }));
    }

    private async Task AddConfigurationSettings(List<Group> groups, CancellationToken token)
    {
        // Only models matched by this check get the audio, TV and latency groups.
        if (!_model.Contains("MODEL M1", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The choice options are labelled in Hz, and "0" is shown as "Off".
        await Config("AudioConfig", "speaker-setup", "Speaker and output setup",
            new[]
            {
                ("highpass", "Main speaker high-pass filter", new[] {"0", "40", "80", "100", "110", "120"}),
                ("lowpass", "Subwoofer low-pass filter", new[] {"40", "60", "80", "90", "100", "110", "120"})
            },
            new[] { ("subwooferEnable", "Subwoofer enabled") },
            groups, token).ConfigureAwait(false);
        await Config("TvConfig", "tv", "TV and remote control",
            [],
            new[]
            {
                ("autoPlay", "TV autoplay"),
                ("tvRemoteCodes", "Respond to TV remote volume commands"),
                ("irFlasherFeedback", "IR feedback light"),
                ("allowZoning", "Share TV audio with other rooms")
            },
            groups, token).ConfigureAwait(false);
        // Both enabled ("0" or "1") and delay (0–500) must be valid, or the whole latency group is
        // left out.
        if (Pair("LowLatencyConfig", "LowLatencyConfig")
            && await Optional("GetLowLatencyConfig", "LowLatencyConfig", token).ConfigureAwait(false)
                is { } raw)
        {
            var config = XElement.Parse(raw);
            if (config.Name.LocalName == "LowLatencyConfig"
                && config.Element("enabled")?.Value is "0" or "1"
                && int.TryParse(config.Element("delay")?.Value, out var delay) && delay is >= 0 and <= 500)
            {
                var fields = new[]
                {
                    new DeviceSetting("enabled", "Low-latency audio", DeviceSettingKind.Toggle,
                        config.Element("enabled")!.Value == "1" ? "true" : "false"),
                    Choice("delay", "Audio delay", delay.ToString(), Numbers(0, 500, "ms"))
                };
                // Unlike the other savers, this changes the parsed element in place and sends the
                // whole document, including any other children it holds. Both keys are present,
                // because Apply checks the key set.
                groups.Add(new Group(new DeviceSettingsGroup("latency", "Audio synchronization", fields),
                    async (values, ct) =>
                    {
                        config.Element("enabled")!.Value = values["enabled"] == "true" ? "1" : "0";
                        config.Element("delay")!.Value = values["delay"];
                        await Set("SetLowLatencyConfig", "LowLatencyConfig",
                            config.ToString(SaveOptions.DisableFormatting), ct).ConfigureAwait(false);
                        return false;
                    }));
            }
        }
    }

    /// <summary>
    /// Handles a Get/Set pair whose action names and argument all share the same suffix, and whose
    /// value is an XML document with a root of that name. Each child becomes a choice or toggle
    /// when its current value is valid.
    /// </summary>
    private async Task Config(string suffix, string id, string label,
        (string Name, string Label, string[] Choices)[] choices,
        (string Name, string Label)[] toggles, List<Group> groups, CancellationToken token)
    {
        if (!Pair(suffix, suffix)
            || await Optional("Get" + suffix, suffix, token).ConfigureAwait(false) is not { } raw)
        {
            return;
        }
        var config = XElement.Parse(raw);
        if (config.Name.LocalName != suffix)
        {
            return;
        }
        var fields = new List<DeviceSetting>();
        foreach (var choice in choices)
        {
            // A current value outside the fixed list drops the field rather than showing a choice
            // the check would reject.
            if (config.Element(choice.Name)?.Value is { } value
                && choice.Choices.Contains(value))
            {
                fields.Add(Choice(choice.Name, choice.Label, value,
                    choice.Choices.Select(option => new DeviceSettingOption(option,
                        option == "0" ? "Off" : option + " Hz")).ToArray()));
            }
        }
        foreach (var toggle in toggles)
        {
            if (config.Element(toggle.Name)?.Value is "0" or "1")
            {
                fields.Add(new DeviceSetting(toggle.Name, toggle.Label, DeviceSettingKind.Toggle,
                    config.Element(toggle.Name)!.Value == "1" ? "true" : "false"));
            }
        }
        if (fields.Count == 0)
        {
            return;
        }
        groups.Add(new Group(new DeviceSettingsGroup(id, label, fields),
            async (values, ct) =>
            {
                // Field ids equal the child element names, so only the changed children go under a
                // fresh root, with toggles turned back into "1" or "0".
                var changed = new XElement(config.Name);
                foreach (var field in fields.Where(f => values[f.Id] != f.Value))
                {
                    changed.Add(new XElement(field.Id, field.Kind == DeviceSettingKind.Toggle
                        ? values[field.Id] == "true" ? "1" : "0" : values[field.Id]));
                }
                await Set("Set" + suffix, suffix,
                    changed.ToString(SaveOptions.DisableFormatting), ct).ConfigureAwait(false);
                return false;
            }));
    }

    /// <summary>
    /// Adds one group for each enabled LAN or WLAN configuration that has an id; it is editable
    /// only when the device supports token transactions and reports a usable dhcpOn flag.
    /// </summary>
    private async Task AddNetworkSettings(List<Group> groups, CancellationToken token)
    {
        if (!Has("GetNetworkConfigurationList", [], ["networkConfigurations"])
            || await Optional("GetNetworkConfigurationList", "networkConfigurations", token).ConfigureAwait(false)
                is not { } raw)
        {
            return;
        }
        foreach (var config in XElement.Parse(raw).DescendantsAndSelf()
            .Where(e => e.Name.LocalName == "networkConfiguration"))
        {
            var id = (string?)config.Attribute("id");
            var type = Value(config, "Type");
            // Configurations without an id, of another type, or not marked enabled="true" are
            // skipped.
            if (string.IsNullOrWhiteSpace(id) || type is not ("LAN" or "WLAN")
                || (string?)config.Attribute("enabled") != "true")
            {
                continue;
            }
            // Editing needs the token actions, an exact SetNetworkConfiguration signature, and a
            // dhcpOn attribute of "0" or "1".
            var canEdit = CanTransact
                && Has("SetNetworkConfiguration",
                    ["configurationToken", "networkConfiguration"], [])
                && (string?)config.Attribute("dhcpOn") is "0" or "1";
            // Every group starts with the display-only interface field, so the later check for
            // more than one field means at least one real setting is present.
            var fields = new List<DeviceSetting>
            {
                new("interface", "Interface", DeviceSettingKind.Information, type == "LAN" ? "Ethernet" : "Wi-Fi"),
            };
            if (canEdit)
            {
                fields.Add(new DeviceSetting("dhcp", "Obtain IP address automatically",
                    DeviceSettingKind.Toggle,
                    (string?)config.Attribute("dhcpOn") == "1" ? "true" : "false"));
            }
            foreach (var (name, label) in new[]
            {
                ("IP", "IP address"), ("Netmask", "Subnet mask"), ("Gateway", "Gateway"),
                ("DNS1", "Primary DNS"), ("DNS2", "Secondary DNS")
            })
            {
                // Address elements that are present become text fields when editable, shown only
                // while dhcp is "false", and display-only otherwise; absent elements are left out.
                if (config.Element(name) is { } node)
                {
                    fields.Add(new DeviceSetting(name, label,
                        canEdit ? DeviceSettingKind.Text : DeviceSettingKind.Information, node.Value, null,
                        "", canEdit ? [new DeviceSettingCondition("dhcp", "false")] : null));
                }
            }
            if (fields.Count > 1)
            {
                // The configuration's own id goes into the group id, so each interface gets a
                // distinct group.
                groups.Add(new Group(new DeviceSettingsGroup("network-" + id, "Network — " +
                    (type == "LAN" ? "Ethernet" : "Wi-Fi"), fields,
                    canEdit ? "Saving IP settings can disconnect this device. Reconnect at the new address afterwards." : "Reported by the device."),
                    async (values, ct) =>
                    {
                        if (!canEdit)
                        {
                            throw new InvalidOperationException("This network interface is read-only.");
                        }
                        // Static addresses are validated only when DHCP is turned off; with DHCP
                        // on, only dhcpOn changes and the address elements keep their old values.
                        if (values["dhcp"] == "false")
                        {
                            ValidateNetwork(values);
                        }
                        // Changes the element captured in this snapshot and sends the whole
                        // configuration through a token transaction.
                        config.SetAttributeValue("dhcpOn", values["dhcp"] == "true" ? "1" : "0");
                        if (values["dhcp"] == "false")
                        {
                            foreach (var field in fields.Where(f => f.Kind == DeviceSettingKind.Text))
                            {
                                config.Element(field.Id)!.Value = values[field.Id];
                            }
                        }
                        await Transaction("SetNetworkConfiguration", "networkConfiguration",
                            config.ToString(SaveOptions.DisableFormatting), ct).ConfigureAwait(false);
                        // True tells Apply not to read back, since the device may now answer at a
                        // new address.
                        return true;
                    }));
            }
        }
    }

    /// <summary>
    /// Substring matches on the model string, ignoring case.
    /// </summary>
    private bool SupportsAmplifierSettings => _model.Contains("AMP", StringComparison.OrdinalIgnoreCase)
        || _model.Contains("DRIVE", StringComparison.OrdinalIgnoreCase)
        || _model.Contains("SUPER LINK", StringComparison.OrdinalIgnoreCase)
        || _model.Contains("MODEL M1", StringComparison.OrdinalIgnoreCase)
        || _model.Contains("MODEL M4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fetches the device description, picks the settings service, loads that service's
    /// description, and indexes its actions and state variables. _service is set last, so a failure
    /// leaves it null and the next snapshot tries again.
    /// </summary>
    private async Task<bool> Discover(CancellationToken token)
    {
        var document = await ReadXml(_descriptionUri, token).ConfigureAwait(false);
        var query = document.Root!.DescendantsAndSelf();
        // An absolute URLBase, when present, replaces the description URI as the base for control
        // and description URLs.
        var parsedBase = Uri.TryCreate(
            (string?)query.FirstOrDefault(e => e.Name.LocalName == "URLBase"), UriKind.Absolute, out var root);
        // Keeps services whose type has the expected prefix and whose control URL is plain HTTP on
        // port 60006. If several remain, the one whose type sorts last is used; if none remain,
        // this throws.
        var found = query.Where(e => e.Name.LocalName == "service"
            && Value(e, "serviceType").StartsWith("urn:schemas-denon-com:service:ACT:", StringComparison.Ordinal))
            .Select(e => new
            {
                Type = Value(e, "serviceType"),
                Control = new Uri(parsedBase ? root! : _descriptionUri, Value(e, "controlURL")),
                Description = new Uri(parsedBase ? root! : _descriptionUri, Value(e, "SCPDURL"))
            })
            .Where(e => e.Control.Scheme == Uri.UriSchemeHttp && e.Control.Port == 60006)
            .OrderByDescending(e => e.Type)
            .FirstOrDefault()
            ?? throw new HeosUpnpClient.SoapFaultException(
                "The device did not expose its settings service.");
        var serviceDocument = await ReadXml(found.Description, token).ConfigureAwait(false)!;
        foreach (var action in serviceDocument.Descendants().Where(e => e.Name.LocalName == "action"))
        {
            _actions[Value(action, "name")] = action;
        }
        foreach (var state in serviceDocument.Descendants().Where(e => e.Name.LocalName == "stateVariable"))
        {
            _states[Value(state, "name")] = state;
        }
        _service = new Service(found.Type, found.Control);
        return true;
    }

    /// <summary>
    /// The input and output argument names must match the given lists exactly and in order.
    /// Has("GetTranscode", [], ["transcode"]) fails if the action has any input or an extra output.
    /// </summary>
    private bool Has(string action, string[] inputs, string[] outputs)
        => _actions.TryGetValue(action, out var xml)
            && xml.Descendants().Where(e => e.Name.LocalName == "argument"
                && Value(e, "direction") == "in").Select(e => Value(e, "name"))
                    .SequenceEqual(inputs)
            && xml.Descendants().Where(e => e.Name.LocalName == "argument"
                && Value(e, "direction") == "out").Select(e => Value(e, "name"))
                    .SequenceEqual(outputs);

    /// <summary>
    /// Pair("FriendlyName", "friendlyName", true) needs GetFriendlyName with no inputs and one
    /// friendlyName output, and SetFriendlyName taking configurationToken then friendlyName with no
    /// outputs.
    /// </summary>
    private bool Pair(string suffix, string argument, bool transaction = false)
        => Has("Get" + suffix, [], [argument])
            && Has("Set" + suffix,
                transaction ? ["configurationToken", argument] : [argument], []);

    /// <summary>
    /// True only when all four token actions exist with the exact shapes Transaction calls.
    /// </summary>
    private bool CanTransact => Has("GetConfigurationToken", [], ["configurationToken"])
        && Has("ApplyChanges", ["configurationToken"], [])
        && Has("CancelChanges", ["configurationToken"], [])
        && Has("ReleaseConfigurationToken", ["configurationToken"], []);

    /// <summary>
    /// Each allowed value becomes an option whose id and label are both the raw value, keeping the
    /// first of any duplicates. It returns empty when the action, the argument or its state
    /// variable is missing.
    /// </summary>
    private DeviceSettingOption[] OptionsFor(string action, string argument)
    {
        if (!_actions.TryGetValue(action, out var xml)) return [];
        var input = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "argument"
            && Value(e, "name") == argument);
        if (input is null || !_states.TryGetValue(Value(input, "relatedStateVariable"), out var state))
        {
            return [];
        }
        return state.Descendants().Where(e => e.Name.LocalName == "allowedValue")
            .Select(e => new DeviceSettingOption(e.Value, e.Value)).DistinctBy(o => o.Id).ToArray();
    }

    /// <summary>
    /// A SOAP fault becomes null, so the caller just skips that setting; other failures, such as
    /// HTTP errors or cancellation, propagate and end the snapshot.
    /// </summary>
    private async Task<string?> Optional(string action, string output, CancellationToken token)
    {
        try
        {
            return RequiredValue(await Invoke(_service!, action, [], token).ConfigureAwait(false), output);
        }
        catch (SoapFaultException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends a one-argument action and ignores whatever it returns.
    /// </summary>
    private async Task Set(string action, string argument, string value, CancellationToken token) =>
        await Invoke(_service!, action, [new XElement(argument, value)], token).ConfigureAwait(false);

    private async Task Transaction(string action, string argument, string value, CancellationToken token)
    {
        var results = await Invoke(_service!, "GetConfigurationToken", [], token).ConfigureAwait(false);
        // A missing token becomes "", so the blank check below covers both a missing and an empty
        // token.
        var key = RequiredValue(results, "configurationToken") ?? "";
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("The device is being configured by another controller.");
        }
        // Set only after ApplyChanges returns, so a failure in either the set call or the apply
        // call leads to CancelChanges.
        var applied = false;
        try
        {
            await Invoke(_service!, action, new[]
            {
                new XElement("configurationToken", key), new XElement(argument, value)
            }, token).ConfigureAwait(false);
            await Set("ApplyChanges", "configurationToken", key, token).ConfigureAwait(false);
            applied = true;
        }
        finally
        {
            // A transaction that could not be applied must not leave the shared
            // endpoint locked. Cleanup is bounded so it cannot keep an abandoned
            // request alive; the original failure remains the reported result.
            if (!applied)
            {
                // Uses its own timeout rather than the caller's token, so cleanup is still sent
                // after the caller has cancelled.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try { await Set("CancelChanges", "configurationToken", key, cancel.Token)
                    .ConfigureAwait(false); }
                catch (Exception error) when (error is HttpRequestException
                    or SoapFaultException or OperationCanceledException) { }
            }
            // The release runs on both the success path and the failure path.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await Set("ReleaseConfigurationToken", "configurationToken", key,
                cleanup.Token).ConfigureAwait(false); }
            catch (Exception error) when (error is HttpRequestException
                or SoapFaultException or OperationCanceledException) { }
        }
    }

    private static DeviceSetting Choice(string id, string name, string value, DeviceSettingOption[] options) =>
        new(id, name, DeviceSettingKind.Choice, value, options);

    /// <summary>
    /// The range is inclusive, and ids use invariant digits. Numbers(0, 500, "ms") yields 501
    /// options labelled like "20 ms"; with no unit the label is the bare number.
    /// </summary>
    private static DeviceSettingOption[] Numbers(int min, int max, string unit = "") =>
        Enumerable.Range(min, max - min + 1).Select(i => new DeviceSettingOption(
            i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            (i + " " + unit).Trim())).ToArray();

    private static void AddEdits(List<Group> groups, string id, string name, List<Edit> edits)
    {
        if (edits.Count == 0)
        {
            return;
        }
        groups.Add(new Group(new DeviceSettingsGroup(id, name, edits.Select(e => e.Field).ToArray()),
            async (values, token) =>
            {
                // Changed edits are saved one after another in list order; if one throws, later
                // edits are not sent and earlier ones stay applied on the device.
                foreach (var edit in edits.Where(e => values[e.Field.Id] != e.Field.Value))
                {
                    await edit.Save(values[edit.Field.Id], token).ConfigureAwait(false);
                }
                return false;
            }));
    }

    private static void ValidateNetwork(IReadOnlyDictionary<string, string> values)
    {
        uint Address(string value)
        {
            if (!IPAddress.TryParse(value, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
                || value.Split('.').Length != 4)
            {
                throw new ArgumentException("Enter valid IPv4 addresses.");
            }
            return ip.GetAddressBytes().Aggregate(0u, (s, v) => (s << 8) | v);
        }
        if (!values.ContainsKey("IP") || !values.ContainsKey("Netmask") || !values.ContainsKey("Gateway"))
        {
            throw new ArgumentException("The device did not provide a complete IP configuration.");
        }
        var ip = Address(values["IP"]);
        var mask = Address(values["Netmask"]);
        var host = ~mask;
        if (mask == 0 || host == 0 || (host & (host + 1)) != 0
            || ip >> 24 is 0 or 127 or >= 224 || (ip & host) == 0 || (ip & host) == host)
        {
            throw new ArgumentException(
                "Enter a usable device IP address and a contiguous subnet mask.");
        }
        var gateway = Address(values["Gateway"]);
        if (gateway != 0 && ((gateway & mask) != (ip & mask) || gateway == ip
            || (gateway & host) == 0 || (gateway & host) == host))
        {
            throw new ArgumentException(
                "The gateway must be a different usable address in the same subnet.");
        }
        // DNS entries are only checked for IPv4 syntax, and missing keys are skipped.
        foreach (var key in new[] { "DNS1", "DNS2" })
        {
            if (values.TryGetValue(key, out var dns))
            {
                Address(dns);
            }
        }
    }
}
