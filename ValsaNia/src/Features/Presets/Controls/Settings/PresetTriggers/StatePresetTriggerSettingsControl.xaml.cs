using System.Windows.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings.PresetTriggers;

/// <summary>Compact settings for device/playback power and selection triggers.</summary>
public partial class StatePresetTriggerSettingsControl : UserControl { public StatePresetTriggerSettingsControl() => InitializeComponent(); }
