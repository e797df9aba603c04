using System.Windows.Controls;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents;
using ValsaNia.Controls.Presets;

namespace ValsaNia.Features.Presets.Controls.Settings
{
    /// <summary>
    /// Represents a selected preset trigger with its settings
    /// </summary>
    internal class PresetTriggerItem : BaseViewModel
    {
        /// <summary>
        /// Items start expanded.
        /// </summary>
        private bool _isExpanded = true;

        /// <summary>
        /// The settings control is bound here by assigning its DataContext. Passing one control to
        /// two items leaves it bound to whichever was constructed last.
        /// </summary>
        public PresetTriggerItem(
            IPresetTrigger presetTrigger, 
            PresetTriggerSettings settings,
            PresetTriggerSettingsViewModel settingsViewModel,
            UserControl settingsControl,
            CompactAudioComponentItem? audioComponent)
        {
            PresetTrigger = presetTrigger;
            Settings = settings;
            SettingsViewModel = settingsViewModel;
            SettingsControl = settingsControl;
            SettingsControl.DataContext = settingsViewModel;
            AudioComponent = audioComponent;
        }

        /// <summary>
        /// The preset trigger instance
        /// </summary>
        public IPresetTrigger PresetTrigger { get; }

        /// <summary>
        /// The trigger settings including parameters
        /// </summary>
        public PresetTriggerSettings Settings { get; }

        /// <summary>
        /// The ViewModel for this trigger's settings UI
        /// </summary>
        public PresetTriggerSettingsViewModel SettingsViewModel { get; }

        /// <summary>
        /// The UserControl for this trigger's settings UI
        /// </summary>
        public UserControl SettingsControl { get; }

        /// <summary>
        /// Display name from the preset trigger
        /// </summary>
        public string? DisplayName => PresetTrigger.DisplayName;

        /// <summary>
        /// Description from the preset trigger
        /// </summary>
        public string? Description => PresetTrigger.Description;

        /// <summary>
        /// Trigger type
        /// </summary>
        public string TriggerType => Settings.Type;

        /// <summary>
        /// Category for grouping
        /// </summary>
        public string Category => PresetTrigger.Category;

        /// <summary>
        /// Null for triggers that are not tied to a device. HasAudioComponent lets bindings test
        /// for that.
        /// </summary>
        public CompactAudioComponentItem? AudioComponent { get; }
        public bool HasAudioComponent => AudioComponent is not null;

        /// <summary>
        /// The match is exact and case-sensitive. Any category not listed, including a differently
        /// cased name, falls back to the default glyph.
        /// </summary>
        public string CategoryIcon => Category switch
        {
            "General" => "\uE770",        // Settings icon
            "Amplifier" => "\uE7F5",      // Speaker icon
            "Music Player" => "\uE8D6",   // Music icon
            _ => "\uEA8F"                 // Default icon
        };

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }
    }
}
