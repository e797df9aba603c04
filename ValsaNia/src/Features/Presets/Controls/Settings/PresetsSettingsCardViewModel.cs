/*
 * Backs the presets settings card by keeping an observable copy of the presets from
 * IPresetsService and exposing commands to add, duplicate, remove and edit them. Each command that
 * changes data updates the service first and then the local collection, so the two stay in step
 * without a reload. Adding and duplicating are capped by the MaxNofPresetsEntitlement value. At
 * the cap, a Yes/No message box offers an upgrade page, and nothing is created. Editing happens
 * outside this class: EditPresetRequested and PresetDuplicated tell the owner which preset to open
 * or show.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Utilities;

namespace ValsaNia.Features.Presets.Controls.Settings
{
    internal class PresetsSettingsCardViewModel : INotifyPropertyChanged
    {
        private readonly IPresetsService _PresetsService;
        private readonly IEntitlementService _entitlementService;
        private readonly IExternalUrlService _externalUrlService;

        /// <summary>
        /// Holds the service's presets in the order they had at load time; LoadPresets rebuilds it
        /// from scratch.
        /// </summary>
        public ObservableCollection<Preset> Presets { get; } = new ObservableCollection<Preset>();

        public ICommand AddPresetCommand { get; }
        public ICommand DuplicatePresetCommand { get; }
        public ICommand RemovePresetCommand { get; }
        public ICommand EditPresetCommand { get; }

        public event EventHandler<Preset>? EditPresetRequested;
        public event EventHandler<Preset>? PresetDuplicated;

        public PresetsSettingsCardViewModel(
            IPresetsService PresetsService,
            IEntitlementService entitlementService,
            IExternalUrlService externalUrlService)
        {
            _PresetsService = PresetsService;
            _entitlementService = entitlementService;
            _externalUrlService = externalUrlService;

            AddPresetCommand = new RelayCommand(_ => ExecuteAddPreset());
            // The parameter is cast with as, so a missing or non-Preset parameter becomes null and
            // the method returns doing nothing.
            DuplicatePresetCommand = new RelayCommand(param => DuplicatePreset(param as Preset));
            RemovePresetCommand = new RelayCommand(param => RemovePreset(param as Preset));
            EditPresetCommand = new RelayCommand(param => EditPreset(param as Preset));

            LoadPresets();
        }

        public void LoadPresets()
        {
            // Clearing first makes a repeated call replace the list rather than append duplicates.
            Presets.Clear();
            foreach (var Preset in _PresetsService.GetPresets())
            {
                Presets.Add(Preset);
            }
        }

        private void ExecuteAddPreset()
        {
            var maxPresets = _entitlementService.GetEntitlement<MaxNofPresetsEntitlement>();
            var maxNofPresets = maxPresets.Value;
            // The count comes from the service, not from the local collection. With a limit of 3
            // and 3 stored presets, 3 >= 3 blocks; with 2 stored, one more is allowed.
            if (_PresetsService.GetPresets().Length >= maxNofPresets)
            {
                var result = MessageBox.Show(
                    $"You have reached the maximum number of Presets ({maxNofPresets}) allowed with your current license.\n\n" +
                    "Would you like to upgrade your license to create unlimited Presets?",
                    "Preset Limit Reached",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    _externalUrlService.OpenUrl("https://audio-remote.example/pricing", "Presets_limit_upgrade");
                }

                // Returns whatever the user answered, so no preset is ever added at the limit.
                return;
            }

            // The "N" format gives 32 hex digits without hyphens, the same format used for
            // duplicated presets and actions.
            var id = Guid.NewGuid().ToString("N");
            var newPreset = new Preset(id, "New Preset", Array.Empty<PresetActionSettings>());
            _PresetsService.AddPreset(newPreset);
            // The new preset has no actions. It goes to the service first, then to the end of the
            // local list, before EditPresetRequested opens it.
            Presets.Add(newPreset);
            
            // Trigger edit mode for the new Preset
            EditPresetRequested?.Invoke(this, newPreset);
        }

        private void RemovePreset(Preset? Preset)
        {
            if (Preset == null)
                return;

            // Removed from the service by id but from the collection by reference; an instance not
            // in Presets leaves the collection unchanged.
            _PresetsService.RemovePreset(Preset.Id);
            Presets.Remove(Preset);
        }

        private void DuplicatePreset(Preset? Preset)
        {
            if (Preset == null)
                return;

            var maxPresets = _entitlementService.GetEntitlement<MaxNofPresetsEntitlement>();
            var maxNofPresets = maxPresets.Value;
            
            // Same limit check and upgrade prompt as adding.
            if (_PresetsService.GetPresets().Length >= maxNofPresets)
            {
                var result = MessageBox.Show(
                    $"You have reached the maximum number of Presets ({maxNofPresets}) allowed with your current license.\n\n" +
                    "Would you like to upgrade your license to create unlimited Presets?",
                    "Preset Limit Reached",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    _externalUrlService.OpenUrl("https://audio-remote.example/pricing", "Presets_limit_upgrade");
                }

                return;
            }
            
            // Create a duplicate with a new ID and duplicate actions with new IDs
            var newActions = Preset.Actions.Select(a =>
            {
                // Each copied action gets a fresh id but keeps its Type and Order, so the actions
                // of the copy sort the same way as the original's.
                var newAction = new PresetActionSettings(
                    Guid.NewGuid().ToString("N"),
                    a.Type,
                    a.Order);
                
                // Copy parameters from original action
                foreach (var param in a.Parameters)
                {
                    // Each key/value pair is written into the new action's Parameters, overwriting
                    // any entry with the same key.
                    newAction.Parameters[param.Key] = param.Value;
                }
                
                return newAction;
            }).ToArray();

            // Only the prefixed name and the copied actions are passed on; for example, "Evening"
            // becomes "Duplicate of Evening".
            var duplicatedPreset = new Preset(Guid.NewGuid().ToString("N"), "Duplicate of " + Preset.Name, newActions);
            _PresetsService.AddPreset(duplicatedPreset);

            // Places the copy right after the original. If the original is not in Presets, IndexOf
            // gives -1, so the index is 0 and the copy goes to the top.
            var index = Presets.IndexOf(Preset) + 1;
            Presets.Insert(index, duplicatedPreset);
            // Unlike adding, duplicating raises PresetDuplicated rather than EditPresetRequested.
            PresetDuplicated?.Invoke(this, duplicatedPreset);
        }

        private void EditPreset(Preset? Preset)
        {
            if (Preset == null)
                return;

            // Only raises the request; the service and the collection are left unchanged.
            EditPresetRequested?.Invoke(this, Preset);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the default equality comparer for T; on equal values nothing is assigned, no
            // event is raised, and the method returns false.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
