/*
 * Lists the event choices each built-in trigger type offers and interprets trigger parameters: the
 * selected event, an inactivity length in minutes, and a daily schedule. Unknown types get no
 * options. Missing parameters fall back to defaults: the first option, 20 minutes, or 08:00 on
 * every day.
 */
namespace ValsaNia.Features.Presets.StandardPresetTriggers;

using System.Globalization;
using ValsaNia.Contracts.Features.Presets;

internal sealed record PresetTriggerOption(string Value, string Label);

internal static class PresetTriggerOptions
{
    /// <summary>
    /// Each Value is the string Matches compares against, and the first entry of each array is the
    /// default event.
    /// </summary>
    public static PresetTriggerOption[] For(string type) => type switch
    {
        "PowerStateChangedPresetTrigger" =>
            [new("On", "Powered on"), new("Standby", "Entered standby")],
        "PlaybackStateChangedPresetTrigger" =>
            [new("Playing", "Playback started"), new("Inactive", "Playback became inactive")],
        "DeviceConnectionChangedPresetTrigger" =>
            [new("Connected", "Reconnected"), new("Disconnected", "Disconnected")],
        "MuteStateChangedPresetTrigger" => [new("Muted", "Muted"), new("Unmuted", "Unmuted")],
        "DeviceGroupChangedPresetTrigger" =>
            [new("Joined", "Joined a group"), new("Left", "Left a group")],
        "ActiveDeviceChangedPresetTrigger" =>
            [new("MusicPlayer", "Selected player changed"), new("Amplifier", "Selected amplifier changed")],
        "WindowsSessionPresetTrigger" =>
            [new("Locked", "PC locked"), new("Unlocked", "PC unlocked"), new("Resumed", "PC resumed from sleep")],
        _ => [],
    };

    public static bool Matches(PresetTriggerSettings settings, string value)
    {
        // With no "Event" parameter, the first option applies. For example, a power trigger
        // matches "On" but not "Standby". An unknown type with no Event yields null, which matches
        // no non-null value.
        var configured = settings.Parameters.GetValueOrDefault("Event")
            ?? For(settings.Type).FirstOrDefault()?.Value;
        return configured == value;
    }

    public static int? InactiveMinutes(PresetTriggerSettings settings)
    {
        var text = settings.Parameters.GetValueOrDefault("Minutes", "20");
        // Non-numeric text or a value outside 1 to 1440 (one day in minutes) gives null. For
        // example, "0" or "abc" give null, and "45" gives 45.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            && minutes is >= 1 and <= 1440
                ? minutes
                : null;
    }

    public static bool ScheduledFor(PresetTriggerSettings settings, DateTimeOffset localTime)
    {
        // The time must be exact 24-hour HH:mm, so "8:00" fails to parse and the schedule never
        // fires.
        if (!TimeOnly.TryParseExact(
                settings.Parameters.GetValueOrDefault("Time", "08:00"),
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            return false;
        }

        // Day names must equal DayOfWeek.ToString() exactly. Entries are not trimmed, so "Monday,
        // Tuesday" yields " Tuesday", which never matches.
        var days = settings.Parameters
            .GetValueOrDefault("Days", "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday")
            .Split(',');
        // Only hour and minute are compared, so the result stays true for the whole minute, for
        // example from 08:00:00 to 08:00:59.
        return days.Contains(localTime.DayOfWeek.ToString())
            && time.Hour == localTime.Hour
            && time.Minute == localTime.Minute;
    }
}
