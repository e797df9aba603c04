using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;
using ValsaNia.Features.Presets.StandardPresetTriggers;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// The Windows preset trigger settings against the trigger monitor's rules (ValsaNia.Features PresetTriggerOptions): what the user
/// picks in the settings control is what the monitor fires on. Not here: PresetsFeature, the ActivatePreset handler
/// and the settings controls (they name WPF types, which cannot load here).
/// </summary>
public class PresetsTests
{
    [Fact]
    public void ScheduleChosenInTheSettingsIsTheOneTheMonitorFiresAt()
    {
        var settings = new PresetTriggerSettings("t1", "ScheduledTimePresetTrigger");
        var schedule = new ScheduledPresetTriggerSettingsViewModel(new ScheduledTimePresetTrigger(), settings);

        schedule.Hour = 7;
        schedule.Minute = 5;
        foreach (var day in schedule.Days.Where(day => day.Day != DayOfWeek.Tuesday))
        {
            day.Selected = false;
        }

        // 2026-12-15 is a Tuesday.
        Assert.True(PresetTriggerOptions.ScheduledFor(settings, new DateTimeOffset(2026, 12, 15, 7, 5, 0, TimeSpan.Zero)));
        Assert.False(PresetTriggerOptions.ScheduledFor(settings, new DateTimeOffset(2026, 12, 16, 7, 5, 0, TimeSpan.Zero)));
        Assert.False(PresetTriggerOptions.ScheduledFor(settings, new DateTimeOffset(2026, 12, 15, 8, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void StateTriggerEventAndInactivityChosenInTheSettingsAreTheOnesTheMonitorMatches()
    {
        var power = new PresetTriggerSettings("t1", "PowerStateChangedPresetTrigger");
        var powerSettings = new StatePresetTriggerSettingsViewModel(new PowerStateChangedPresetTrigger(), power, null!);
        powerSettings.SelectedEvent = powerSettings.Options.Single(option => option.Value == "Standby");

        var inactive = new PresetTriggerSettings("t2", "PlaybackInactivePresetTrigger");
        var inactiveSettings = new StatePresetTriggerSettingsViewModel(new PlaybackInactivePresetTrigger(), inactive, null!);
        inactiveSettings.Minutes = 45;

        Assert.True(PresetTriggerOptions.Matches(power, "Standby"));
        Assert.False(PresetTriggerOptions.Matches(power, "On"));
        Assert.Equal(45, PresetTriggerOptions.InactiveMinutes(inactive));
    }
}
