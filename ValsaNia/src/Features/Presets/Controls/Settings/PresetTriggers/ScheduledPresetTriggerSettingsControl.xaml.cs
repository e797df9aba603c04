using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

/// <summary>Wall-clock scheduled trigger settings.</summary>
public partial class ScheduledPresetTriggerSettingsControl : UserControl { public ScheduledPresetTriggerSettingsControl() => InitializeComponent(); }
