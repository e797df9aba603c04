using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValsaNia.Presentation.ControlCards;

/// <summary>
/// Represents the selected item in the generic device selector control.
/// </summary>
public sealed class DeviceSelectorModel : ObservableModel
{
    private readonly Func<string, Task> select;

    /// <summary>
    /// Creates a generic device selector model.
    /// </summary>
    public DeviceSelectorModel(string placeholder,
        Func<string, Task> select,
        ICommand settings,
        ICommand power)
    {
        // The callback is kept private so selection only happens through ConfirmAsync and its
        // checks.
        this.select = select;
        Placeholder = placeholder;
        Settings = settings;
        Power = power;
        Choices = [];
    }

    /// <summary>
    /// Gets the placeholder shown when no item is selected.
    /// </summary>
    public string Placeholder { get; }

    /// <summary>
    /// Gets the command to show settings for the selected item.
    /// </summary>
    public ICommand Settings { get; }

    /// <summary>
    /// Gets the command to power the selected item or its preferred target.
    /// </summary>
    public ICommand Power { get; }

    /// <summary>
    /// Gets the currently selected item, or <see langword="null"/> when no item is selected.
    /// </summary>
    public DeviceSelectorItem? Current { get; private set; }

    /// <summary>
    /// Gets the currently available choices.
    /// </summary>
    public IReadOnlyList<DeviceSelectorItem> Choices { get; private set; }

    /// <summary>
    /// Gets a value indicating whether any choices are available.
    /// </summary>
    public bool HasChoices => Choices.Count > 0;

    /// <summary>
    /// Gets a value indicating whether a different choice can be selected now.
    /// </summary>
    public bool CanChoose { get; private set; }

    /// <summary>
    /// Gets a value indicating whether a power command target is available.
    /// </summary>
    public bool HasPower { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the selected <see cref="DeviceSelectorModel.Power"/> target is powered on.
    /// </summary>
    public bool PoweredOn { get; private set; }

    /// <summary>
    /// Gets accessible text to show for the current <see cref="DeviceSelectorModel.PoweredOn"/> state
    /// </summary>
    public string PowerHint
    {
        get
        {
            // Standby takes priority over PoweredOn, so a device reporting standby always offers
            // to turn on whatever the power flag says.
            if (Current?.Status == DeviceSelectorStatus.Standby)
            {
                return "Turn device on";
            }
            return PoweredOn
                ? "Put device in standby"
                : "Toggle device power";
        }
    }

    /// <summary>
    /// Gets the name of the selected item, or <see cref="DeviceSelectorModel.Placeholder"/> when no item is selected.
    /// </summary>
    public string DisplayName =>
        Current?.Name ?? Placeholder;

    /// <summary>
    /// Gets accessible text for the selected item.
    /// </summary>
    public string AccessibleName =>
        Current is null ?
        Placeholder :
        $"{Placeholder}: {Current.Name}, {Current.StatusText}";

    /// <summary>
    /// Updates selector choices and state.
    /// </summary>
    public void Update(DeviceSelectorItem? current,
        IReadOnlyList<DeviceSelectorItem> choices,
        bool busy, bool hasPower, bool poweredOn)
    {
        // Choosing is blocked while busy and when the list is empty, even if a current item is
        // set.
        var canChoose = !busy && choices.Count > 0;
        // Choices are compared item by item with SequenceEqual, so an equal but newly built list
        // keeps the old reference and raises no change on its own.
        var changed = !Choices.SequenceEqual(choices);
        // Returning early when nothing differs avoids raising Changed for repeated identical
        // updates; Current is compared with ==, which is reference equality unless
        // DeviceSelectorItem defines it otherwise.
        if (Current == current
            && !changed
            && CanChoose == canChoose
            && HasPower == hasPower
            && PoweredOn == poweredOn)
        {
            return;
        }
        Current = current;
        if (changed)
        {
            // The reference is replaced only when contents differ, so bound lists are not reset
            // needlessly.
            Choices = choices;
        }
        CanChoose = canChoose;
        HasPower = hasPower;
        PoweredOn = poweredOn;
        // One Changed call follows all assignments so observers never see a half-updated state.
        Changed(null);
    }

    /// <summary>
    /// Confirms a selected choice.
    /// </summary>
    public Task ConfirmAsync(string id) =>
        CanChoose && id != Current?.Id &&
            Choices.Any(item => item.Id == id) ?
        select(id) :
        Task.CompletedTask;
}
