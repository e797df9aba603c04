/*
 * Holds one weekday checkbox for the schedule editor, with a culture-specific short label.
 */
using System.Globalization;
using ValsaNia.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

internal sealed class ScheduleDay(DayOfWeek day, bool selected, Action changed) : BaseViewModel
{
    private bool _selected = selected;

    public DayOfWeek Day { get; } = day;
    public string Label => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(Day);

    public bool Selected
    {
        get => _selected;
        // The owner's callback runs only when the value actually changes.
        set { if (SetField(ref _selected, value)) changed(); }
    }
}
