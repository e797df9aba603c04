/*
 * Edits a wall-clock trigger stored as "Time" (invariant "HH:mm") and "Days" (comma-separated
 * DayOfWeek names). The constructor parses both, defaulting to 08:00 and all seven days. It builds
 * one ScheduleDay per weekday with Save as the callback, then saves once to normalize the stored
 * values. Each hour, minute or day change rewrites both parameters and refreshes the day-dependent
 * guidance.
 */
using System.Globalization;
using ValsaNia.Controls.Presets;
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal sealed class ScheduledPresetTriggerSettingsViewModel : PresetTriggerSettingsViewModel
{
    private int _hour;

    public int[] Hours { get; } = Enumerable.Range(0, 24).ToArray();
    public int[] Minutes { get; } = Enumerable.Range(0, 60).ToArray();

    private int _minute;

    public ScheduledPresetTriggerSettingsViewModel(IPresetTrigger trigger, PresetTriggerSettings settings) : base(trigger, settings)
    {
        // A value such as "8:00" or "25:00" fails the exact format and falls back to 08:00.
        if (!TimeOnly.TryParseExact(settings.Parameters.GetValueOrDefault("Time", "08:00"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            time = new TimeOnly(8, 0);
        _hour = time.Hour;
        _minute = time.Minute;
        // Matching is exact and case-sensitive, so "monday" or " Monday" selects no day.
        var selectedDays = settings.Parameters.GetValueOrDefault("Days", "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday").Split(',');
        Days = [.. new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }.Select(day => new ScheduleDay(day, selectedDays.Contains(day.ToString()), Save))];
        Save();
    }

    public ScheduleDay[] Days { get; }

    public bool HasSelectedDays => Days.Any(day => day.Selected);

    /// <summary>Gets the schedule guidance shown below the controls.</summary>
    public string Guidance => HasSelectedDays
        ? "Uses this PC's local time while HiFi Control is running. Missed times are skipped; a repeated daylight-saving time runs once."
        : "Select at least one day to enable this schedule.";

    public int Hour { get => _hour; set { if (value is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(value)); if (SetField(ref _hour, value)) Save(); } }
    public int Minute { get => _minute; set { if (value is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(value)); if (SetField(ref _minute, value)) Save(); } }

    private void Save()
    {
        Settings.Parameters["Time"] = new TimeOnly(Hour, Minute).ToString("HH:mm", CultureInfo.InvariantCulture);
        // With no day selected this stores an empty string, which reloads as no days rather than
        // as the all-days default.
        Settings.Parameters["Days"] = string.Join(",", Days.Where(day => day.Selected).Select(day => day.Day.ToString()));
        OnPropertyChanged(nameof(HasSelectedDays));
        OnPropertyChanged(nameof(Guidance));
        RaiseSettingsChanged();
    }
}
