/*
 * Builds settings groups for a MusicCast receiver from its JSON replies and writes edited groups
 * back through the client. Read queries system features, function status, network standby, network
 * status and system info. It adds a setting only when the feature list names it and the matching
 * reply carries a value for it. Apply runs Read again to get the current group and checks the
 * submitted values against it. It then sends them to the device and, except for the network group,
 * reads once more to confirm the device reports them. Optional turns an API error with response
 * code 4 into an empty element, which hides the settings that depend on that reply.
 */
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.MusicCastClient;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

internal sealed class MusicCastDeviceSettingsClient(MusicCast client)
{
    private readonly MusicCast _client = client;
    /// <summary>
    /// Toggle settings for the general group, in display order. Each is shown only if its id
    /// appears in func_list and in the function status reply.
    /// </summary>
    private static readonly (string Id, string Name)[] Switches =
    [
        ("auto_power_standby", "Automatic standby"),
        ("ir_sensor", "Infrared remote"),
        ("speaker_a", "Speakers A"),
        ("speaker_b", "Speakers B"),
        ("hdmi_out_1", "HDMI output 1"),
        ("hdmi_out_2", "HDMI output 2"),
        ("hdmi_out_3", "HDMI output 3"),
        ("zone_b_volume_sync", "Synchronize Zone B volume")
    ];
    /// <summary>
    /// IPv4 fields of the network group. Read shows that group only if all five appear in the
    /// network status. Apply validates each of them when DHCP is off.
    /// </summary>
    private static readonly (string Id, string Name)[] Addresses =
    [
        ("ip_address", "IP address"),
        ("subnet_mask", "Subnet mask"),
        ("default_gateway", "Default gateway"),
        ("dns_server_1", "Primary DNS"),
        ("dns_server_2", "Secondary DNS")
    ];

    public async Task<IReadOnlyList<DeviceSettingsGroup>> Read(CancellationToken token)
    {
        var groups = new List<DeviceSettingsGroup>();
        var features = (await _client.GetSystemFeaturesAsync(token).ConfigureAwait(false)).GetProperty("system");
        // The func_list names decide which settings appear. A reply without "system" or
        // "func_list" throws here.
        var functions = features.GetProperty("func_list").EnumerateArray().Select(e => e.GetString()).ToHashSet()!;
        // If this call fails with code 4, status is an undefined element. Has then returns false
        // for every key, so the switches, dimmer and speaker pattern are all omitted.
        var status = await Optional(() => _client.GetFuncStatusAsync(token)).ConfigureAwait(false);
        var general = new List<DeviceSetting>();
        foreach (var (id, name) in Switches)
            if (functions.Contains(id) && Has(status, id))
                general.Add(new(id, name, DeviceSettingKind.Toggle, Text(status, id)));
        if (functions.Contains("dimmer") && Has(status, "dimmer") && features.TryGetProperty("range_step", out var ranges))
        {
            // When no entry has id "dimmer", FirstOrDefault yields an undefined element and the
            // Has checks below skip the dimmer.
            var range = ranges.EnumerateArray().FirstOrDefault(r => Text(r, "id") == "dimmer");
            if (Has(range, "min") && Has(range, "max") && Has(range, "step"))
            {
                var min = range.GetProperty("min").GetInt32();
                var max = range.GetProperty("max").GetInt32();
                var step = range.GetProperty("step").GetInt32();
                // The long cast keeps max - min from overflowing, and the cap of 100 bounds the
                // option list. For min -1, max 3, step 1 there are (3+1)/1+1 = 5 options (-1, 0,
                // 1, 2, 3), and -1 is labelled Automatic. For min 0, max 10, step 3 the options
                // are 0, 3, 6, 9.
                if (step > 0 && max >= min && (long)max - min <= 100)
                {
                    general.Add(new("dimmer", "Display brightness", DeviceSettingKind.Choice, Text(status, "dimmer"),
                        Enumerable.Range(0, (max - min) / step + 1).Select(i => min + i * step)
                            .Select(v => new DeviceSettingOption(v.ToString(System.Globalization.CultureInfo.InvariantCulture), v == -1 ? "Automatic" : v.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray()));
                }
            }
        }
        if (functions.Contains("network_standby"))
        {
            var standby = await Optional(() => _client.GetNetworkStandbyAsync(token)).ConfigureAwait(false);
            // The "auto" option is offered only when func_list also contains network_standby_auto.
            if (Has(standby, "network_standby")) general.Add(new("network_standby", "Network standby", DeviceSettingKind.Choice, Text(standby, "network_standby"),
                (functions.Contains("network_standby_auto") ? new[] { "off", "on", "auto" } : ["off", "on"]).Select(v => new DeviceSettingOption(v, v == "auto" ? "Automatic" : v == "on" ? "On" : "Off")).ToArray()));
        }
        if (general.Count > 0) groups.Add(new("general", "Standby, display and outputs", general));

        // speaker_pattern_num must be an integer from 1 to 16. For a count of 3, the options "1",
        // "2" and "3" are shown as Pattern 1 to Pattern 3.
        if (functions.Contains("speaker_pattern") && Has(status, "speaker_pattern") && features.TryGetProperty("speaker_pattern_num", out var pattern) && pattern.TryGetInt32(out var count) && count > 0 && count <= 16)
            groups.Add(new("speakers", "Speaker calibration", [new("speaker_pattern", "Stored speaker setup", DeviceSettingKind.Choice, Text(status, "speaker_pattern"), Enumerable.Range(1, count).Select(i => new DeviceSettingOption(i.ToString(), $"Pattern {i}")).ToArray())],
                "Select a speaker setup saved on the receiver. Run YPAO and edit calibration measurements on the receiver itself."));

        // The network reply is used by the identity group, the network group and the information
        // group. When it is undefined, all three skip their network fields.
        var network = await Optional(() => _client.GetNetworkStatusAsync(token)).ConfigureAwait(false);
        if (Has(network, "network_name")) groups.Add(new("identity", "Device name", [new("network_name", "Network name", DeviceSettingKind.Text, Text(network, "network_name"))],
            "Changes the name on the device. Maximum 32 characters."));

        if (functions.Contains("wired_lan") || functions.Contains("wireless_lan"))
        {
            if (Has(network, "dhcp") && Addresses.All(a => Has(network, a.Id)))
            {
                // The default "keep" makes Apply call SetIpSettingsAsync, which changes the
                // addressing without switching between wired and Wi-Fi.
                var choices = new List<DeviceSettingOption> { new("keep", "Keep current connection") };
                if (functions.Contains("wired_lan")) choices.Add(new("wired_lan", "Wired Ethernet"));
                if (functions.Contains("wireless_lan")) choices.Add(new("wireless_lan", "Wi-Fi"));
                var fields = new List<DeviceSetting>
                {
                    new("connection", "Connection", DeviceSettingKind.Choice, "keep", choices),
                    new("dhcp", "Use DHCP", DeviceSettingKind.Toggle, Text(network, "dhcp"))
                };
                // Each address field carries the condition dhcp == "false". Apply skips type
                // checks for fields whose condition fails and reads addresses only when DHCP is
                // off.
                fields.AddRange(Addresses.Select(a => new DeviceSetting(a.Id, a.Name, DeviceSettingKind.Text, Text(network, a.Id), Conditions: [new("dhcp", "false")])));
                if (functions.Contains("wireless_lan"))
                {
                    // The "wireless_lan" object is preferred over "wireless". If neither exists
                    // the element is undefined, so SSID falls back to "" and security to
                    // "wpa2-psk(aes)".
                    var wireless = network.TryGetProperty("wireless_lan", out var current) ? current : network.TryGetProperty("wireless", out var legacy) ? legacy : default;
                    fields.Add(new("ssid", "Wi-Fi network (SSID)", DeviceSettingKind.Text, Has(wireless, "ssid") ? Text(wireless, "ssid") : "", Conditions: [new("connection", "wireless_lan")]));
                    fields.Add(new("type", "Wi-Fi security", DeviceSettingKind.Choice, Has(wireless, "type") ? Text(wireless, "type") : "wpa2-psk(aes)",
                        [new("wpa2-psk(aes)", "WPA2 (AES)"), new("mixed_mode", "WPA/WPA2 mixed"), new("wep", "WEP"), new("none", "Open network")], Conditions: [new("connection", "wireless_lan")]));
                    // The password always starts empty because Read never returns it, so Apply
                    // needs it typed again.
                    fields.Add(new("key", "Wi-Fi password", DeviceSettingKind.Secret, "", Conditions: [new("connection", "wireless_lan")]));
                }
                groups.Add(new("network", "Network configuration", fields, "Applying can disconnect the device; find it again or update its address in HiFi Control. DHCP ignores the address fields. Wi-Fi fields are used only when Connection is set to Wi-Fi; enter its password again. Passwords are not saved in HiFi Control."));
            }
        }

        // This call is not wrapped in Optional, so any API error here propagates out of Read and
        // therefore out of Apply.
        var system = await _client.GetSystemInfoAsync(token).ConfigureAwait(false);
        var information = new List<DeviceSetting>();
        foreach (var (name, label) in new[] { ("model_name", "Model"), ("system_version", "Firmware"), ("api_version", "API version") })
            if (Has(system, name)) information.Add(new(name, label, DeviceSettingKind.Information, Text(system, name)));
        foreach (var (name, label) in new[] { ("connection", "Connection") })
            if (Has(network, name)) information.Add(new(name, label, DeviceSettingKind.Information, Text(network, name)));
        if (information.Count > 0) groups.Add(new("information", "Device information", information));
        return groups;
    }

    public async Task<DeviceSettingsApplyResult> Apply(string groupId, IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        // Apply reads afresh so validation uses the device's current groups and options. A group
        // that has disappeared throws.
        var group = (await Read(token).ConfigureAwait(false)).SingleOrDefault(g => g.Id == groupId) ?? throw new InvalidOperationException("These settings are no longer available.");
        var editable = group.Settings.Where(s => s.Kind != DeviceSettingKind.Information).ToArray();
        // Matching counts plus every editable id being present means the keys are exactly the
        // editable ids, with nothing extra.
        if (editable.Length == 0 || values.Count != editable.Length || editable.Any(s => !values.ContainsKey(s.Id)))
            throw new ArgumentException("Supply all editable fields in this group, and no other fields.");
        foreach (var setting in editable)
        {
            var value = values[setting.Id];
            // Validation runs when Conditions is null or every condition holds. For example, with
            // dhcp "true" the address fields are not type-checked here.
            if (setting.Conditions?.Any(c => !values.TryGetValue(c.FieldId, out var actual) || actual != c.Value) != true)
            {
                if (setting.Kind == DeviceSettingKind.Toggle && value is not ("true" or "false")) throw new ArgumentException($"Invalid value for {setting.Name}.");
                // A choice must match exactly one option id.
                if (setting.Kind == DeviceSettingKind.Choice && setting.Options?.Count(o => o.Id == value) != 1) throw new ArgumentException($"Invalid value for {setting.Name}.");
            }
        }

        if (groupId == "network")
        {
            // DHCP is sent as a boolean, and the address fields are added only when it is off.
            var settings = new Dictionary<string, object> { ["dhcp"] = values["dhcp"] == "true" };
            if (values["dhcp"] == "false")
                foreach (var (id, name) in Addresses)
                {
                    var v = values[id];
                    // Requiring four dotted parts rejects short forms that TryParse accepts, such
                    // as "10.1". Comparing with the canonical text rejects spellings like leading
                    // zeros or inner spaces.
                    if (v.Split('.').Length != 4 || !System.Net.IPAddress.TryParse(v, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || address.ToString() != v.Trim()) throw new ArgumentException($"Enter a valid IPv4 address for {name}.");
                    settings[id] = address.ToString();
                }
            if (values["dhcp"] == "false")
            {
                var mask = System.Net.IPAddress.Parse((string)settings["subnet_mask"]).GetAddressBytes().Aggregate(0u, (n, b) => (n << 8) | b);
                var inverse = ~mask;
                if (mask == 0 || (inverse & (inverse + 1)) != 0) throw new ArgumentException("Enter a contiguous subnet mask.");
                var ip = System.Net.IPAddress.Parse((string)settings["ip_address"]).GetAddressBytes().Aggregate(0u, (n, b) => (n << 8) | b);
                var gateway = System.Net.IPAddress.Parse((string)settings["default_gateway"]).GetAddressBytes().Aggregate(0u, (n, b) => (n << 8) | b);
                if (ip == 0 || ip >> 24 >= 224 || (inverse > 1 && ((ip & inverse) == 0 || (ip & inverse) == inverse)))
                    throw new ArgumentException("Choose a usable device address within the subnet.");
                if (gateway != 0 && ((gateway & mask) != (ip & mask) || gateway == ip)) throw new ArgumentException("The gateway must be a different address in the same subnet, or 0.0.0.0 if unused.");
            }
            if (values["connection"] == "wireless_lan")
            {
                var ssid = values["ssid"];
                var security = values["type"];
                var key = values["key"];
                // The SSID must be non-blank, at most 32 UTF-8 bytes and free of control
                // characters.
                if (string.IsNullOrWhiteSpace(ssid) || System.Text.Encoding.UTF8.GetByteCount(ssid) > 32 || ssid.Any(char.IsControl)) throw new ArgumentException("Enter a Wi-Fi network name of at most 32 UTF-8 bytes.");
                // Unless the network is open, the key must be 1 to 64 characters from space to
                // tilde. An open network sends no key.
                if (security != "none" && (key.Length > 64 || key.Length == 0 || key.Any(c => c < ' ' || c > '~'))) throw new ArgumentException("Enter the Wi-Fi password using up to 64 printable ASCII characters.");
                settings["ssid"] = ssid; settings["type"] = security;
                if (security != "none")
                    settings["key"] = key;
                await _client.SetLanSettingsAsync(wireless: true, settings, token).ConfigureAwait(false);
            }
            else if (values["connection"] == "wired_lan")
                await _client.SetLanSettingsAsync(wireless: false, settings, token).ConfigureAwait(false);
            else
                await _client.SetIpSettingsAsync(settings, token).ConfigureAwait(false);
            // The network path returns without a confirming read, and its result tells the caller
            // to reconnect at the new address.
            return new("Network settings accepted. Reconnect to the device at its new address, then reload these settings.", true);
        }
        // The identity path trims and validates the name. Other groups send one call per setting
        // whose submitted value differs from the value Read returned.
        if (groupId == "identity")
        {
            var name = values["network_name"].Trim();
            if (name.Length is 0 or > 32 || name.Any(char.IsControl)) throw new ArgumentException("The device name must contain 1 to 32 characters.");
            await _client.SetNetworkNameAsync(name, token).ConfigureAwait(false);
        }
        else
            foreach (var setting in editable.Where(s => s.Value != values[s.Id]))
                await _client.SetSystemSettingAsync(setting.Id, values[setting.Id], token).ConfigureAwait(false);

        // Every editable value must come back equal to the trimmed submitted value, matching the
        // trim applied to the device name. A missing group or any mismatch throws.
        var confirmed = (await Read(token).ConfigureAwait(false)).SingleOrDefault(g => g.Id == groupId);
        if (editable.Any(s => confirmed is null || !confirmed.Settings.Any(c => c.Id == s.Id && c.Value == values[s.Id].Trim())))
            throw new InvalidOperationException("The device has not confirmed all changes. Reload to see its current settings.");
        return new("Settings saved.", false);
    }

    /// <summary>
    /// Returns false for any non-object, including the undefined element from Optional.
    /// </summary>
    private static bool Has(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out _);
    private static string Text(JsonElement value, string property)
    {
        var element = value.GetProperty(property);
        // Booleans use their raw text "true"/"false", matching the values Apply checks for
        // toggles. Other values use ToString, which gives strings without quotes.
        return element.ValueKind is JsonValueKind.True or JsonValueKind.False ? element.GetRawText() : element.ToString();
    }

    /// <summary>
    /// Only code 4 is swallowed. Any other failure still propagates to the caller.
    /// </summary>
    private static async Task<JsonElement> Optional(Func<Task<JsonElement>> read)
    {
        try { return await read().ConfigureAwait(false); }
        catch (MusicCastApiException ex) when (ex.ResponseCode == 4) { return default; }
    }
}
