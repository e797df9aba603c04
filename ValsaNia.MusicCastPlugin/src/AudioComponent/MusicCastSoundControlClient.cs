/*
 * Exposes the MusicCast main zone's bass and treble, enhancer and sound program as generic sound
 * controls, built from two device reads: getFeatures decides which functions and ranges exist, and
 * the zone status supplies their current values. Both setters first rebuild the control list to
 * check the request against what the device offers right now. They then send one device command
 * and rebuild the list again, so the caller gets the state after the change. Nothing is cached
 * between calls.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.MusicCastClient;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// Maps the main zone's tone control, enhancer and sound program to sound controls. Only functions
/// the zone lists in getFeatures are offered; every call reads the device fresh.
/// </summary>
internal sealed class MusicCastSoundControlClient(MusicCast client)
{
    public async Task<IReadOnlyList<SoundControl>> GetControls(CancellationToken token)
    {
        var features = await client.GetFeaturesAsync(token).ConfigureAwait(false);
        var zone = features?.Zone?.FirstOrDefault(z => z.Id == "main");
        var functions = zone?.FuncList ?? [];
        // Returning here skips the status request when none of the three functions is listed.
        if (zone is null || !functions.Any(f => f is "tone_control" or "enhancer" or "sound_program"))
            return [];

        // Once a supported function is listed, the status is required; a null reply throws instead
        // of yielding a partial list.
        var status = await client.GetZoneStatusAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The device returned no zone status.");
        var controls = new List<SoundControl>();
        var tone = zone.RangeStep?.FirstOrDefault(r => r.Id == "tone_control");
        // Bass and treble are offered only for a non-empty range (Max > Min) and only when the
        // status carries a tone value. A step of zero or less falls back to 1, so SetValue never
        // divides by zero.
        if (functions.Contains("tone_control") && tone is { } range && range.Max > range.Min && status.ToneControl is { } current)
        {
            controls.Add(new("bass", "Bass", SoundControlKind.Range, current.Bass, range.Min, range.Max, range.Step > 0 ? range.Step : 1, CommonType: SoundControlCommonType.Bass));
            controls.Add(new("treble", "Treble", SoundControlKind.Range, current.Treble, range.Min, range.Max, range.Step > 0 ? range.Step : 1, CommonType: SoundControlCommonType.Treble));
        }
        // The current on/off state is reported as 1 or 0.
        if (functions.Contains("enhancer") && status.Enhancer is { } enhancer)
            controls.Add(new("enhancer", "Compressed Music Enhancer", SoundControlKind.Toggle, enhancer ? 1 : 0));
        // Option ids are the raw program names, and labels only swap underscores for spaces, so
        // "2ch_stereo" is shown as "2ch stereo". The current program travels in SelectedOptionId,
        // not in the value.
        if (functions.Contains("sound_program") && zone.SoundProgramList is { Count: > 0 } programs)
            controls.Add(new("sound_program", "Sound program", SoundControlKind.Choice, 0,
                Options: programs.Select(p => new SoundControlOption(p, p.Replace('_', ' '))).ToArray(), SelectedOptionId: status.SoundProgram));
        return controls;
    }

    public async Task<IReadOnlyList<SoundControl>> SetValue(string id, double value, CancellationToken token)
    {
        // Choice controls are excluded here, so the sound program can only be changed through
        // SetChoice.
        var controls = await GetControls(token).ConfigureAwait(false);
        var control = controls.FirstOrDefault(c => c.Id == id && c.Kind != SoundControlKind.Choice)
            ?? throw new InvalidOperationException("This sound control is no longer available.");
        // For a range of -12..12 with step 2, the value 3 gives 7.5 steps and is rejected, and 4
        // gives 8 steps and is accepted; the 0.000001 tolerance absorbs floating-point error.
        var steps = (value - control.Minimum) / control.Step;
        if (!double.IsFinite(value) || value < control.Minimum || value > control.Maximum || Math.Abs(steps - Math.Round(steps)) > 0.000001d)
            throw new ArgumentOutOfRangeException(nameof(value), "The value must match the device's range and step.");

        // Every accepted value other than 1 turns the enhancer off.
        if (id == "enhancer")
            await client.SetEnhancerAsync(value == 1, token).ConfigureAwait(false);
        else
        {
            // Bass and treble are set together, so the other one is sent back unchanged.
            var bass = id == "bass" ? value : controls.Single(c => c.Id == "bass").Value;
            // Single is safe because bass and treble are always added as a pair, so when one is
            // listed the other is too.
            var treble = id == "treble" ? value : controls.Single(c => c.Id == "treble").Value;
            // Both values are rounded to whole numbers before they are sent to the device.
            await client.SetToneControlAsync((int)Math.Round(bass), (int)Math.Round(treble), token).ConfigureAwait(false);
        }
        // The list is read again rather than patched, so the result shows what the device actually
        // applied.
        return await GetControls(token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SoundControl>> SetChoice(string id, string optionId, CancellationToken token)
    {
        var controls = await GetControls(token).ConfigureAwait(false);
        var control = controls.FirstOrDefault(c => c.Id == id && c.Kind == SoundControlKind.Choice)
            ?? throw new InvalidOperationException("This sound control is no longer available.");
        // A control with null Options counts as offering no match, so the request is rejected.
        if (control.Options?.Any(o => o.Id == optionId) != true)
            throw new ArgumentException("The device does not offer this option.", nameof(optionId));
        await client.SetSoundProgramAsync(optionId, token).ConfigureAwait(false);
        return await GetControls(token).ConfigureAwait(false);
    }
}
