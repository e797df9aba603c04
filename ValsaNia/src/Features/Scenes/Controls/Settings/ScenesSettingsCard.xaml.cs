/*
 * Hosts the scenes list and, in the same space, the editor for a single scene, switching between
 * them whenever the editor view model reports a visibility change. Editing starts either from the
 * list view model's EditSceneRequested or from an incoming context id. Both paths create the
 * editor panel once, load the scene and push a breadcrumb whose callback hides the editor. Going
 * back hides the editor and pops the breadcrumb, renames relabel the breadcrumb, and saved names
 * reload the list. The editor view model must be supplied through SetSceneSettingsViewModel before
 * any edit can show a panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.Settings.Controls;

namespace ValsaNia.Features.Scenes.Controls.Settings
{
    /// <summary>
    /// Interaction logic for ScenesSettingsCard.xaml
    /// </summary>
    public partial class ScenesSettingsCard : UserControl, ISettingsTabWithContext, IBreadcrumbAware, IResettableSettingsTab
    {
        /// <summary>
        /// Created on the first edit and reused for every later scene.
        /// </summary>
        private SceneSettingsPanel? _sceneSettingsPanel;
        private SceneSettingsViewModel? _sceneSettingsViewModel;
        private SettingsPane? _settingsPane;

        public ScenesSettingsCard()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public void ResetToDefaultState()
        {
            // Hiding an open editor raises VisibilityChanged, which brings the scene list back.
            _sceneSettingsViewModel?.Hide();
        }

        /// <summary>
        /// The view model events are subscribed again on every Loaded after removing any earlier
        /// subscription, so each handler runs once however often the card is loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Wire up navigation events from the view model
            if (DataContext is ScenesSettingsCardViewModel viewModel)
            {
                viewModel.EditSceneRequested -= OnEditSceneRequested;
                viewModel.EditSceneRequested += OnEditSceneRequested;
                viewModel.SceneDuplicated -= OnSceneDuplicated;
                viewModel.SceneDuplicated += OnSceneDuplicated;
            }
        }

        public void OnContextReceived(string contextId)
        {
            if (DataContext is ScenesSettingsCardViewModel viewModel)
            {
                // An id that matches no scene in the list does nothing.
                var scene = viewModel.Scenes.FirstOrDefault(s => s.Id == contextId);
                if (scene != null)
                {
                    OnEditSceneRequested(this, scene);
                }
            }
        }

        internal void SetSceneSettingsViewModel(SceneSettingsViewModel sceneSettingsViewModel)
        {
            _sceneSettingsViewModel = sceneSettingsViewModel;
            // These four events drive all panel switching, breadcrumb changes and list refreshes
            // while a scene is being edited.
            _sceneSettingsViewModel.NavigateBackRequested += OnNavigateBackFromSceneSettings;
            _sceneSettingsViewModel.VisibilityChanged += OnSceneSettingsVisibilityChanged;
            _sceneSettingsViewModel.SceneSaved += OnSceneSaved;
            _sceneSettingsViewModel.SceneNameChanged += OnSceneNameChanged;
        }

        public void SetBreadcrumbService(SettingsPane settingsPane)
        {
            _settingsPane = settingsPane;
        }

        private void OnEditSceneRequested(object? sender, Scene scene)
        {
            // The panel is created before LoadScene, so it is already hosted when loading raises
            // VisibilityChanged and the host is made visible.
            EnsureSceneSettingsPanelCreated();
            _sceneSettingsViewModel?.LoadScene(scene);
            // The breadcrumb's callback hides the editor, which restores the list through
            // VisibilityChanged.
            _settingsPane?.PushBreadcrumb(scene.Name, () => _sceneSettingsViewModel?.Hide());
        }

        private void OnNavigateBackFromSceneSettings(object? sender, EventArgs e)
        {
            _sceneSettingsViewModel?.Hide();
            _settingsPane?.PopBreadcrumb();
        }

        private void OnSceneSettingsVisibilityChanged(object? sender, EventArgs e)
        {
            if (_sceneSettingsViewModel == null) return;

            // Exactly one of the two sections is visible at any time.
            if (_sceneSettingsViewModel.IsVisible)
            {
                // Show settings panel, hide scenes list
                ScenesListSection.Visibility = Visibility.Collapsed;
                SceneSettingsPanelHost.Visibility = Visibility.Visible;
            }
            else
            {
                // Show scenes list, hide settings panel
                ScenesListSection.Visibility = Visibility.Visible;
                SceneSettingsPanelHost.Visibility = Visibility.Collapsed;
            }
        }

        private void OnSceneSaved(object? sender, EventArgs e)
        {
            // Reload scenes to update the list
            if (DataContext is ScenesSettingsCardViewModel viewModel)
            {
                // SceneSaved is raised only after a rename is saved, so this reload makes the list
                // show the new name.
                viewModel.LoadScenes();
            }
        }

        private void OnSceneNameChanged(object? sender, string newName)
        {
            _settingsPane?.UpdateBreadcrumbLabel(newName);
        }

        private void EnsureSceneSettingsPanelCreated()
        {
            if (_sceneSettingsPanel != null) return;
            // Without a view model no panel is built, and a later edit tries again.
            if (_sceneSettingsViewModel == null) return;

            _sceneSettingsPanel = new SceneSettingsPanel();
            _sceneSettingsPanel.DataContext = _sceneSettingsViewModel;
            SceneSettingsPanelHost.Content = _sceneSettingsPanel;
        }

        private void OnSceneDuplicated(object? sender, Scene duplicate)
        {
            // Deferred to Loaded priority so the list has a chance to generate a container for the
            // new item before it is looked up.
            Dispatcher.InvokeAsync(() => AnimateDuplicatedItem(duplicate), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void AnimateDuplicatedItem(Scene duplicate)
        {
            if (FindName("ScenesItemsControl") is not ItemsControl itemsControl)
                return;

            // If no container exists for the scene, no animation runs.
            if (itemsControl.ItemContainerGenerator.ContainerFromItem(duplicate) is not FrameworkElement container)
                return;

            // The item starts 30 pixels above its slot and fully transparent.
            var transform = new TranslateTransform(0, -30);
            container.RenderTransform = transform;
            container.Opacity = 0;

            // It slides down over 280 ms with ease-out while fading in over 200 ms, so it is fully
            // opaque before it settles.
            var slideIn = new DoubleAnimation(-30, 0, new Duration(TimeSpan.FromMilliseconds(280)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(200)));

            transform.BeginAnimation(TranslateTransform.YProperty, slideIn);
            container.BeginAnimation(OpacityProperty, fadeIn);
        }
    }
}
