/*
 * Reads the sound controls one audio component exposes for one component type and packs them into
 * a record that can be serialized to JSON. Read finds the matching sound-control capability and
 * returns an empty control list if the component is disconnected or lacks that capability.
 * Otherwise it fetches the controls within a time limit, keeps only valid ones and maps their
 * kinds and common types to lowercase strings.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using System.Text.Json.Serialization;

namespace ValsaNia.StreamDeckPlugin.Services.Messages;

internal sealed record SoundControlsState(
    string DeviceId,
    string ComponentType,
    SoundControlState[] Controls)
{
    /// <summary>
    /// Left out of the JSON when null; Read never sets it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    public static async Task<SoundControlsState> Read(
        IAudioComponent component,
        AudioComponentType type,
        IAudioComponentCapabilitiesResolver resolver)
    {
        var capability = resolver.GetCapabilitiesFor(component)
            .Where(c => c.ComponentType == type)
            .FindCapability<ISoundControlCapability>();

        // Disconnected or unsupported components still yield a state, with an empty Controls
        // array, rather than null.
        if (component.Status != AudioComponentStatus.Connected || capability is null)
        {
            return new SoundControlsState(
                component.Id,
                type.ToString(),
                []);
        }

        // The token goes to both the fetch and WaitAsync, so the await gives up after three
        // seconds even if the capability ignores cancellation; the resulting
        // OperationCanceledException reaches the caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var controls = await capability.GetSoundControls(timeout.Token).WaitAsync(timeout.Token)
            .ConfigureAwait(false);
        return new SoundControlsState(
            component.Id,
            type.ToString(),
            controls.Where(c => c.Kind is SoundControlKind.Range or SoundControlKind.Toggle or SoundControlKind.Choice
                && double.IsFinite(c.Value)
                && double.IsFinite(c.Minimum)
                && double.IsFinite(c.Maximum)
                && double.IsFinite(c.Step))
                .Select(c => new SoundControlState(
                    c.Id,
                    c.Name,
                    c.Kind switch
                    {
                        SoundControlKind.Range => "range",
                        SoundControlKind.Toggle => "toggle",
                        _ => "choice"
                    },
                    c.Value,
                    c.Minimum,
                    c.Maximum,
                    c.Step,
                    c.Unit,
                    c.IsEnabled && capability.CapabilityEnabled && component.Status == AudioComponentStatus.Connected)
                {
                    // Only choice controls carry options and a selection; other kinds get an empty
                    // array and null.
                    Options = c.Kind == SoundControlKind.Choice ? c.Options?.ToArray() ?? [] : [],
                    SelectedOptionId = c.Kind == SoundControlKind.Choice ? c.SelectedOptionId : null,
                    CommonType = c.CommonType switch
                    {
                        SoundControlCommonType.ToneControls => "toneControls",
                        SoundControlCommonType.Bass => "bass",
                        SoundControlCommonType.Treble => "treble",
                        SoundControlCommonType.Balance => "balance",
                        _ => null
                    }
                })
                .ToArray());
    }
}
