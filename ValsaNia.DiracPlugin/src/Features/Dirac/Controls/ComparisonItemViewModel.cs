/*
 * Represents one selectable entry in a comparison list, built either from a Dirac preset or from a
 * saved user preset, with a description chosen by its source.
 */
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls
{
    public class ComparisonItemViewModel : BaseViewModel
    {
        private bool _isCurrent;
        private string _name;

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value, nameof(Name));
        }
        /// <summary>
        /// Holds the Dirac preset's value, or the user preset's Id when built from a Preset.
        /// </summary>
        public string Value { get; }
        public Preset? UserPreset { get; }
        public bool IsDiracOff { get; }
        /// <summary>
        /// A user preset takes precedence over the Dirac-off flag; subclasses may override this
        /// text.
        /// </summary>
        public virtual string Description => UserPreset != null ? "Saved HiFi Control Preset" : IsDiracOff ? "Room correction off" : "Dirac profile";
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
        public bool IsCurrent { get => _isCurrent; set => SetField(ref _isCurrent, value); }

        /// <summary>
        /// New items start selected.
        /// </summary>
        private bool _isSelected = true;

        protected ComparisonItemViewModel(string name, string value)
        {
            _name = name;
            Value = value;
        }
        public ComparisonItemViewModel(DiracPreset preset, bool isDiracOff = false) : this(preset.Name, preset.Value)
        {
            IsDiracOff = isDiracOff;
        }

        public ComparisonItemViewModel(Preset preset) : this(preset.Name, preset.Id)
        {
            UserPreset = preset;
        }
    }
}
