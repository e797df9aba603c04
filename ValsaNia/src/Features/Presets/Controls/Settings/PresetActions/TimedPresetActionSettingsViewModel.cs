/*
 * Configures a Wait-until-ready or Delay action by editing a single whole-seconds parameter whose
 * key, label, explanation and fallback depend on the action type. The constructor reads the saved
 * value through DelayPresetAction.ReadSeconds and writes it straight back in the invariant
 * culture. Afterwards the Seconds setter accepts 1 to 300, stores the value and raises the
 * settings change.
 */
using System;
using System.Globalization;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.StandardPresetActions;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

/// <summary>Lets a user configure a Wait or Delay preset action.</summary>
internal sealed class TimedPresetActionSettingsViewModel : PresetActionSettingsViewModel
{
    private readonly string _parameterName;
    private int _seconds;

    /// <summary>Creates the settings view model.</summary>
    public TimedPresetActionSettingsViewModel(IPresetAction action, PresetActionSettings settings)
        : base(action, settings)
    {
        // Any action other than WaitUntilReadyPresetAction is treated as a delay.
        bool wait = action is WaitUntilReadyPresetAction;
        _parameterName = wait ? "TimeoutSeconds" : "DurationSeconds";
        Label = wait ? "Time limit (seconds)" : "Delay (seconds)";
        Explanation = wait
            ? "Wait for a connection and, if supported, power on. Stops the preset on timeout. " +
              "This action does not turn the device on."
            : "Wait this long before running the next action. Add a delay wherever your sequence needs one.";
        int fallback = wait ? 30 : 5;
        _seconds = DelayPresetAction.ReadSeconds(settings, _parameterName, fallback);
        // Whatever ReadSeconds returns is written back, so the parameter holds that number even if
        // it was absent or stored differently before.
        Settings.Parameters[_parameterName] = _seconds.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Displayed control label.</summary>
    public string Label { get; }

    /// <summary>Displayed explanation.</summary>
    public string Explanation { get; }

    /// <summary>The largest accepted wait or delay.</summary>
    public int MaximumSeconds => 300;

    /// <summary>The number of seconds.</summary>
    public int Seconds
    {
        get => _seconds;
        set
        {
            // Out-of-range values throw instead of being clamped: 0 or 301 raise
            // ArgumentOutOfRangeException, while 1 and 300 are accepted.
            if (value < 1 || value > MaximumSeconds)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // An unchanged value neither rewrites the parameter nor raises a change.
            if (!SetField(ref _seconds, value))
            {
                return;
            }

            Settings.Parameters[_parameterName] = value.ToString(CultureInfo.InvariantCulture);
            RaiseSettingsChanged();
        }
    }
}
