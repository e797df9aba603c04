using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Features.Settings.Controls;

namespace ValsaNia.Features.Presets.Controls.Settings
{
    /// <summary>
    /// Settings card control for Presets settings.
    /// </summary>
    public partial class PresetsSettingsCard : UserControl, ISettingsTabWithContext, IBreadcrumbAware, IResettableSettingsTab
    {
        private PresetSettingsPanel? _PresetSettingsPanel;
        private PresetSettingsViewModel? _PresetSettingsViewModel;
        private SettingsPane? _settingsPane;

        /// <summary>
        /// Initializes a new instance of the <see cref="PresetsSettingsCard"/> class.
        /// </summary>
        public PresetsSettingsCard()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Resets the tab to its default state, ensuring the interactive list
        /// is visible and the PresetSettings panel is hidden.
        /// </summary>
        public void ResetToDefaultState()
        {
            // With no view model set, this does nothing.
            _PresetSettingsViewModel?.Hide();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached only if the DataContext is already the card view model when
            // Loaded fires. Loaded can fire more than once, so handlers are removed before being added.
            if (DataContext is PresetsSettingsCardViewModel viewModel)
            {
                viewModel.EditPresetRequested -= OnEditPresetRequested;
                viewModel.PresetDuplicated -= OnPresetDuplicated;
                viewModel.EditPresetRequested += OnEditPresetRequested;
                viewModel.PresetDuplicated += OnPresetDuplicated;
            }
        }

        /// <summary>
        /// Handles context from deep link navigation.
        /// </summary>
        public void OnContextReceived(string contextId)
        {
            if (DataContext is PresetsSettingsCardViewModel viewModel)
            {
                // An unknown or not-yet-loaded id matches nothing, and the deep link is then
                // ignored.
                var item = viewModel.Presets.FirstOrDefault(s => s.Id == contextId);
                if (item is not null)
                {
                    OnEditPresetRequested(this, item);
                    // Breadcrumb push is handled by OnEditPresetRequested
                }
            }
        }

        /// <summary>
        /// Sets the PresetSettings view model from the parent page.
        /// </summary>
        internal void SetPresetSettingsViewModel(PresetSettingsViewModel PresetSettingsViewModel)
        {
            _PresetSettingsViewModel = PresetSettingsViewModel;
            // Each call adds handlers to the given view model, so calling this twice with the same
            // instance makes every event run twice.
            _PresetSettingsViewModel.NavigateBackRequested += OnNavigateBackFromPresetSettings;
            _PresetSettingsViewModel.VisibilityChanged += OnPresetSettingsVisibilityChanged;
            _PresetSettingsViewModel.PresetSaved += OnPresetSaved;
            _PresetSettingsViewModel.PresetNameChanged += OnPresetNameChanged;
        }

        /// <summary>
        /// Sets the breadcrumb service from the parent SettingsPane.
        /// </summary>
        public void SetBreadcrumbService(SettingsPane settingsPane)
        {
            _settingsPane = settingsPane;
        }

        private void OnEditPresetRequested(object? sender, Preset item)
        {
            // Create the Preset panel lazily when first needed
            EnsurePresetSettingsPanelCreated();

            _PresetSettingsViewModel?.LoadPreset(item);
            // The breadcrumb callback only hides the panel; list and panel visibility then switch
            // in OnPresetSettingsVisibilityChanged.
            _settingsPane?.PushBreadcrumb(item.Name, () =>
            {
                _PresetSettingsViewModel?.Hide();
            });
        }

        private void OnNavigateBackFromPresetSettings(object? sender, EventArgs e)
        {
            _PresetSettingsViewModel?.Hide();
            // Back navigation hides the panel and pops the breadcrumb that OnEditPresetRequested
            // pushed, keeping the two in step.
            _settingsPane?.PopBreadcrumb();
        }

        private void OnPresetSettingsVisibilityChanged(object? sender, EventArgs e)
        {
            if (_PresetSettingsViewModel == null) return;

            if (_PresetSettingsViewModel.IsVisible)
            {
                PresetsListSection.Visibility = Visibility.Collapsed;
                PresetSettingsPanelHost.Visibility = Visibility.Visible;
            }
            else
            {
                PresetsListSection.Visibility = Visibility.Visible;
                PresetSettingsPanelHost.Visibility = Visibility.Collapsed;
            }
        }

        private void OnPresetSaved(object? sender, EventArgs e)
        {
            // Reload Presets list
            if (DataContext is PresetsSettingsCardViewModel viewModel)
            {
#pragma warning disable CS4014
                // The reload is not awaited, so the saved notification below appears before the
                // list has refreshed, and exceptions from the reload are not observed here.
                viewModel.LoadPresets();
#pragma warning restore CS4014
            }

            // Show bottom notification
            _settingsPane?.ShowSavedNotification();
        }

        private void OnPresetNameChanged(object? sender, string newName)
        {
            _settingsPane?.UpdateBreadcrumbLabel(newName);
        }

        private void EnsurePresetSettingsPanelCreated()
        {
            // The panel is created once and reused for every preset; each later request only
            // reloads its view model.
            if (_PresetSettingsPanel != null) return;
            // Without a view model from the parent page no panel is created, and the LoadPreset
            // call below is also skipped.
            if (_PresetSettingsViewModel == null) return;

            _PresetSettingsPanel = new PresetSettingsPanel();
            _PresetSettingsPanel.DataContext = _PresetSettingsViewModel;
            PresetSettingsPanelHost.Content = _PresetSettingsPanel;
        }

        private void OnPresetDuplicated(object? sender, Preset duplicate)
        {
            // Use Loaded priority to let layout complete before animating
            Dispatcher.InvokeAsync(() => AnimateDuplicatedItem(duplicate), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void AnimateDuplicatedItem(Preset duplicate)
        {
            if (FindName("PresetsItemsControl") is not ItemsControl itemsControl) return;

            // ContainerFromItem returns null when the item has no generated container yet, such as
            // when it is not yet in Presets or is virtualized out of view; the animation is then
            // skipped rather than retried.
            var container = itemsControl.ItemContainerGenerator.ContainerFromItem(duplicate) as FrameworkElement;
            if (container == null) return;

            // Set up the slide-in animation: starts above, ends at natural position
            var translateTransform = new TranslateTransform(0, -30);
            container.RenderTransform = translateTransform;
            container.Opacity = 0;

            // The slide starts at -30, matching the transform's initial Y, so the item does not
            // jump before the first frame. It runs 280 ms, longer than the 200 ms fade, so the
            // item is fully opaque while it is still settling.
            var slideAnimation = new DoubleAnimation(-30, 0, new Duration(TimeSpan.FromMilliseconds(280)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var fadeAnimation = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(200)));

            // Animate the transform (no layout changes, no clipping issues)
            translateTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
            // Opacity is set to 0 first so the item stays hidden until the fade begins; the
            // animation value takes precedence over the local value while it is active.
            container.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
        }
    }
}
