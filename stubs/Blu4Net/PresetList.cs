// Stand-in for Blu4Net (not served by NuGet): the presets stored on the player (/Presets, /Preset?id=).
using System.Globalization;
using Blu4Net.Channel;

namespace Blu4Net;

public sealed class PresetList
{
    private readonly BluChannel _channel;

    internal PresetList(BluChannel channel) => _channel = channel;

    public async Task<IReadOnlyList<PlayerPreset>> GetPresets()
    {
        var reply = await _channel.Get("/Presets").ConfigureAwait(false);
        return reply.Elements("preset")
            .Select(preset => new PlayerPreset(int.Parse(BluChannel.Text(preset, "id"), CultureInfo.InvariantCulture), BluChannel.Text(preset, "name"), _channel.ToUri((string?)preset.Attribute("image"))))
            .ToArray();
    }

    public Task LoadPreset(int number) => _channel.Get($"/Preset?id={number}");
}
