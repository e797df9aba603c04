/*
 * Code-behind for the Spotify settings card, which connects its view model to the visual tree only
 * while the card is loaded. Loaded subscribes to the view model and to the nearest ScrollViewer
 * ancestor, and Unloaded undoes this; the _active flag keeps both from running twice. Setup step
 * elements add and remove themselves through their own Loaded and Unloaded handlers, and scroll
 * events plus deferred checks report which steps are on screen. When the connection-success flag
 * becomes true, the card scrolls to the top, and the success banner slides and fades in. Button
 * clicks are forwarded to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings
{
    public partial class SpotifySettingsCard
    {
        private readonly SpotifySettingsCardViewModel _viewModel;
        /// <summary>
        /// Loaded setup step elements that the viewport check walks; a HashSet, so a step that
        /// loads twice is held only once.
        /// </summary>
        private readonly HashSet<FrameworkElement> _setupStepElements = [];
        /// <summary>
        /// Nearest ScrollViewer ancestor found on load; while it is null, no step is ever recorded
        /// as viewed.
        /// </summary>
        private ScrollViewer? _scrollViewer;
        /// <summary>
        /// Stops a repeated Loaded from subscribing twice, and turns deferred callbacks into no-ops
        /// once the card has unloaded.
        /// </summary>
        private bool _active;

        internal SpotifySettingsCard(SpotifySettingsCardViewModel viewModel, ResourceDictionary? resources)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            // Merged before InitializeComponent so lookups made while the XAML is built can find
            // these entries.
            if (resources is not null) Resources.MergedDictionaries.Add(resources);

            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_active) return;
            _active = true;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Activate();
            // Stops at the first ScrollViewer ancestor, so only the innermost one is tracked.
            for (DependencyObject? parent = VisualTreeHelper.GetParent(this); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is not ScrollViewer scrollViewer) continue;
                _scrollViewer = scrollViewer;
                _scrollViewer.ScrollChanged += OnScrollChanged;
                break;
            }
            // Deferred to Loaded priority so ActualHeight and transforms reflect finished layout.
            QueueViewportUpdate();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_active) return;
            _active = false;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            if (_scrollViewer is not null) _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
            _setupStepElements.Clear();
            _viewModel.Deactivate();
        }

        private void SetupStep_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement stepElement) _setupStepElements.Add(stepElement);
            // Each step that loads queues its own deferred check, so steps realized after the card
            // loads are still measured.
            QueueViewportUpdate();
        }

        private void SetupStep_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement stepElement) _setupStepElements.Remove(stepElement);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => RecordVisibleSetupSteps();

        private void QueueViewportUpdate() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, RecordVisibleSetupSteps);

        private void RecordVisibleSetupSteps()
        {
            if (!_active || _scrollViewer is null || !_scrollViewer.IsVisible) return;
            foreach (var stepElement in _setupStepElements)
            {
                // Skips collapsed or unmeasured steps, steps outside this scroll viewer and
                // elements whose DataContext is not a SpotifySetupStep.
                if (!stepElement.IsVisible || stepElement.ActualHeight == 0 || !_scrollViewer.IsAncestorOf(stepElement) || stepElement.DataContext is not SpotifySetupStep step) continue;
                // The numbered badge leads each step, so only the top strip where it sits
                // has to be on screen for the step to count as viewed.
                var detectedTabSize = new Rect(0, 0, stepElement.ActualWidth, Math.Min(36, stepElement.ActualHeight));
                var detectedTabBounds = stepElement.TransformToAncestor(_scrollViewer).TransformBounds(detectedTabSize);
                // Overlap test in viewport coordinates: with ViewportHeight 400, a strip from 390
                // to 426 counts because 390 < 400, while one from -40 to -4 does not because -4 is
                // not above 0.
                if (detectedTabBounds.Bottom > 0 && detectedTabBounds.Top < _scrollViewer.ViewportHeight)
                    _viewModel.RecordSetupStepViewed(step.Number);
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of IsConnectionSuccessVisible to true leads to a scroll.
            if (e.PropertyName != nameof(SpotifySettingsCardViewModel.IsConnectionSuccessVisible) || !_viewModel.IsConnectionSuccessVisible) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // Rechecked because the card may unload, or the flag may clear, before the
                // deferred call runs.
                if (_active && _viewModel.IsConnectionSuccessVisible) _scrollViewer?.ScrollToTop();
            });
        }

        private void SpotifyConnectionSuccessBanner_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Settings forms are reused, so a banner from a previous connection must not keep animating.
            var banner = (Border)sender;
            var offset = (TranslateTransform)banner.RenderTransform;
            // Passing null removes any running animation, so the base values show again.
            banner.BeginAnimation(OpacityProperty, null);
            offset.BeginAnimation(TranslateTransform.YProperty, null);
            // NewValue is a boxed bool; the animations start only when the banner becomes visible.
            if (e.NewValue is not true) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // Respects the system setting that turns off client-area animations and skips a
                // banner that went away before the callback ran.
                if (!banner.IsVisible || !banner.IsLoaded || !SystemParameters.ClientAreaAnimation) return;
                // Moves the banner from 8 units below its place up to 0 with a settling bounce;
                // FillBehavior.Stop then returns the property to its base value.
                var slideIn = new DoubleAnimation
                {
                    From = 8,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(600),
                    EasingFunction = new BounceEase { Bounces = 2, Bounciness = 3, EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                };
                offset.BeginAnimation(TranslateTransform.YProperty, slideIn);
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(180),
                    FillBehavior = FillBehavior.Stop
                };
                banner.BeginAnimation(OpacityProperty, fadeIn);
            });
        }

        private async void SpotifyLoginButton_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.ConnectAsync();
        }

        private void SpotifyCancelButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.CancelLogin();
        }

        private void SpotifyForgetButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Disconnect();
        }

        private void CopyRedirectUri_Click(object sender, RoutedEventArgs e)
        {
            // Copies the address, then lets the view model record the copy.
            Clipboard.SetText(_viewModel.RedirectUri);
            _viewModel.RecordRedirectAddressCopied();
        }

        private void OpenSpotifyWebsite_Click(object sender, RoutedEventArgs e)
        {
            // The destination address comes from the button's Tag; a button without a string Tag
            // is ignored.
            if (sender is not Button button || button.Tag is not string destination) return;
            e.Handled = true;
            // Passes the step number when the button sits inside a setup step, otherwise null; if
            // opening fails, the address is copied to the clipboard instead.
            try { _viewModel.OpenWebsite(destination, (sender as FrameworkElement)?.DataContext is SpotifySetupStep step ? step.Number : null); }
            catch (Exception)
            {
                Clipboard.SetText(destination);
                _viewModel.ShowWebsiteAddressCopied();
            }
        }
    }
}
