/*
 * Displays one chosen device from a bound item list as a clickable header with a dropdown popup
 * for choosing another. Setting SelectedItem, from a binding or from a click on a popup row, runs
 * a change handler. It marks the matching row as selected, copies the item's display fields into
 * the SelectedItem* properties the template shows, and watches the chosen item for later property
 * changes. It then raises SelectionChanged and runs SelectionChangedCommand. A side section,
 * DropdownEndSection, slides open while the header is hovered, focused or open, and a chevron
 * rotates with the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls
{
    /// <summary>
    /// Generic selector control for choosing a component (DAC, headphone amp, etc.) from a combined inventory list.
    /// </summary>
    public partial class DeviceSelector : UserControl
    {
        /// <summary>
        /// Enumerated on every selection change to set each IDeviceSelectorItem's IsSelected flag;
        /// elements that do not implement that interface are skipped. Null is allowed and skips
        /// that pass.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(DeviceSelector), new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so a plain binding in XAML writes the selection back to its source
        /// without naming a mode. Every change goes through OnSelectedItemChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(
                nameof(SelectedItem),
                typeof(object),
                typeof(DeviceSelector),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedItemChanged));

        public static readonly DependencyProperty CategoryLabelProperty =
            DependencyProperty.Register(nameof(CategoryLabel), typeof(string), typeof(DeviceSelector), new PropertyMetadata("DEVICE"));

        public static readonly DependencyProperty DropdownTitleProperty =
            DependencyProperty.Register(nameof(DropdownTitle), typeof(string), typeof(DeviceSelector), new PropertyMetadata("// TODO: Replace with search box when number of items is large"));

        public static readonly DependencyProperty FallbackIconProperty =
            DependencyProperty.Register(nameof(FallbackIcon), typeof(string), typeof(DeviceSelector), new PropertyMetadata("\uE7F4"));

        /// <summary>
        /// This default shows only until a null selection has been applied. A null assignment
        /// replaces it with PlaceholderText, so before any selection the header reads "No device
        /// selected", and after clearing a selection it reads "Select a device...".
        /// </summary>
        public static readonly DependencyProperty SelectedItemDisplayNameProperty =
            DependencyProperty.Register(nameof(SelectedItemDisplayName), typeof(string), typeof(DeviceSelector), new PropertyMetadata("No device selected"));

        public static readonly DependencyProperty SelectedItemSecondaryTextProperty =
            DependencyProperty.Register(nameof(SelectedItemSecondaryText), typeof(string), typeof(DeviceSelector), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SelectedItemEcosystemLabelProperty =
            DependencyProperty.Register(nameof(SelectedItemEcosystemLabel), typeof(string), typeof(DeviceSelector), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SelectedItemImageSourceProperty =
            DependencyProperty.Register(nameof(SelectedItemImageSource), typeof(ImageSource), typeof(DeviceSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemImageBackgroundBrushProperty =
            DependencyProperty.Register(nameof(SelectedItemImageBackgroundBrush), typeof(Brush), typeof(DeviceSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(DeviceSelector), new PropertyMetadata("Select a device..."));

        public static readonly DependencyProperty SelectionChangedCommandProperty =
            DependencyProperty.Register(nameof(SelectionChangedCommand), typeof(ICommand), typeof(DeviceSelector), new PropertyMetadata(null));

        /// <summary>
        /// Kept in step with SelectedItem by OnSelectedItemChanged. It becomes true for an
        /// IDeviceSelectorItem and false for null.
        /// </summary>
        public static readonly DependencyProperty HasSelectionProperty =
            DependencyProperty.Register(nameof(HasSelection), typeof(bool), typeof(DeviceSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty AudioComponentTypeProperty =
            DependencyProperty.Register(nameof(AudioComponentType), typeof(AudioComponentType?), typeof(DeviceSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty SettingsCommandProperty =
            DependencyProperty.Register(nameof(SettingsCommand), typeof(ICommand), typeof(DeviceSelector), new PropertyMetadata(null));
        public static readonly DependencyProperty ShowSettingsButtonProperty =
            DependencyProperty.Register(nameof(ShowSettingsButton), typeof(bool), typeof(DeviceSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty PowerCommandProperty =
            DependencyProperty.Register(nameof(PowerCommand), typeof(ICommand), typeof(DeviceSelector));

        public static readonly DependencyProperty ShowPowerButtonProperty =
            DependencyProperty.Register(nameof(ShowPowerButton), typeof(bool), typeof(DeviceSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty IsPoweredOnProperty =
            DependencyProperty.Register(nameof(IsPoweredOn), typeof(bool), typeof(DeviceSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty PowerActionTextProperty =
            DependencyProperty.Register(nameof(PowerActionText), typeof(string), typeof(DeviceSelector), new PropertyMetadata("Toggle power"));

        public static readonly DependencyProperty SelectedItemStatusIconProperty =
            DependencyProperty.Register(nameof(SelectedItemStatusIcon), typeof(string), typeof(DeviceSelector), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SelectedItemStatusBrushProperty =
            DependencyProperty.Register(nameof(SelectedItemStatusBrush), typeof(Brush), typeof(DeviceSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemStatusTextProperty =
            DependencyProperty.Register(nameof(SelectedItemStatusText), typeof(string), typeof(DeviceSelector), new PropertyMetadata(string.Empty));

        /// <summary>
        /// A change here re-runs UpdateDropdownReveal, so an already revealed side section resizes
        /// to the width for the new mode.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(DeviceSelector), new PropertyMetadata(false, OnIsCompactChanged));

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string CategoryLabel
        {
            get => (string)GetValue(CategoryLabelProperty);
            set => SetValue(CategoryLabelProperty, value);
        }

        public string DropdownTitle
        {
            get => (string)GetValue(DropdownTitleProperty);
            set => SetValue(DropdownTitleProperty, value);
        }

        public string FallbackIcon
        {
            get => (string)GetValue(FallbackIconProperty);
            set => SetValue(FallbackIconProperty, value);
        }

        public string SelectedItemDisplayName
        {
            get => (string)GetValue(SelectedItemDisplayNameProperty);
            set => SetValue(SelectedItemDisplayNameProperty, value);
        }

        public string SelectedItemSecondaryText
        {
            get => (string)GetValue(SelectedItemSecondaryTextProperty);
            set => SetValue(SelectedItemSecondaryTextProperty, value);
        }

        public string SelectedItemEcosystemLabel
        {
            get => (string)GetValue(SelectedItemEcosystemLabelProperty);
            set => SetValue(SelectedItemEcosystemLabelProperty, value);
        }

        public ImageSource? SelectedItemImageSource
        {
            get => (ImageSource?)GetValue(SelectedItemImageSourceProperty);
            set => SetValue(SelectedItemImageSourceProperty, value);
        }

        public Brush? SelectedItemImageBackgroundBrush
        {
            get => (Brush?)GetValue(SelectedItemImageBackgroundBrushProperty);
            set => SetValue(SelectedItemImageBackgroundBrushProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public ICommand? SelectionChangedCommand
        {
            get => (ICommand?)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public bool HasSelection
        {
            get => (bool)GetValue(HasSelectionProperty);
            private set => SetValue(HasSelectionProperty, value);
        }

        public AudioComponentType? AudioComponentType
        {
            get => (AudioComponentType?)GetValue(AudioComponentTypeProperty);
            set => SetValue(AudioComponentTypeProperty, value);
        }

        public ICommand? SettingsCommand
        {
            get => (ICommand?)GetValue(SettingsCommandProperty);
            set => SetValue(SettingsCommandProperty, value);
        }

        public bool ShowSettingsButton
        {
            get => (bool)GetValue(ShowSettingsButtonProperty);
            set => SetValue(ShowSettingsButtonProperty, value);
        }

        public ICommand? PowerCommand
        {
            get => (ICommand?)GetValue(PowerCommandProperty);
            set => SetValue(PowerCommandProperty, value);
        }

        public bool ShowPowerButton
        {
            get => (bool)GetValue(ShowPowerButtonProperty);
            set => SetValue(ShowPowerButtonProperty, value);
        }

        public bool IsPoweredOn
        {
            get => (bool)GetValue(IsPoweredOnProperty);
            set => SetValue(IsPoweredOnProperty, value);
        }

        public string PowerActionText
        {
            get => (string)GetValue(PowerActionTextProperty);
            set => SetValue(PowerActionTextProperty, value);
        }

        public string SelectedItemStatusIcon
        {
            get => (string)GetValue(SelectedItemStatusIconProperty);
            set => SetValue(SelectedItemStatusIconProperty, value);
        }

        public Brush? SelectedItemStatusBrush
        {
            get => (Brush?)GetValue(SelectedItemStatusBrushProperty);
            set => SetValue(SelectedItemStatusBrushProperty, value);
        }
        public string SelectedItemStatusText
        {
            get => (string)GetValue(SelectedItemStatusTextProperty);
            set => SetValue(SelectedItemStatusTextProperty, value);
        }

        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// Raised after the display properties and IsSelected flags are updated, so handlers read
        /// the new state.
        /// </summary>
        public event EventHandler<DeviceSelectorSelectionChangedEventArgs>? SelectionChanged;

        /// <summary>
        /// Set when the popup closes and compared in SelectorButton_MouseLeftButtonUp. MinValue
        /// means the first click is never within the 200 ms window.
        /// </summary>
        private DateTime _lastPopupCloseTime = DateTime.MinValue;

        public DeviceSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The given dictionary is merged before InitializeComponent. Resource lookups made while
        /// the markup loads can then find its keys.
        /// </summary>
        internal DeviceSelector(ResourceDictionary resources)
        {
            Resources.MergedDictionaries.Add(resources);
            InitializeComponent();
        }

        /// <summary>
        /// Re-reads only the three status fields from the current item. This is for callers whose
        /// item changed status without raising PropertyChanged. Nothing happens when the selection
        /// is null or is not an IDeviceSelectorItem.
        /// </summary>
        public void RefreshSelectedItemStatus()
        {
            if (SelectedItem is IDeviceSelectorItem selectedItem)
            {
                SelectedItemStatusIcon = selectedItem.StatusIcon;
                SelectedItemStatusBrush = selectedItem.StatusBrush;
                SelectedItemStatusText = selectedItem.StatusText;
            }
        }

        /// <summary>
        /// Static property-changed callback that forwards to the instance overload, which
        /// subclasses may override.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DeviceSelector selector)
            {
                selector.OnSelectedItemChanged(e.OldValue, e.NewValue);
            }
        }

        /// <summary>
        /// Runs for every change to SelectedItem, whatever the source of the change. If the new
        /// value is non-null but not an IDeviceSelectorItem, the display fields and HasSelection
        /// keep their previous values, and the event and command still fire.
        /// </summary>
        protected virtual void OnSelectedItemChanged(object? oldValue, object? newValue)
        {
            // Unsubscribe from old item's property changes
            if (oldValue is System.ComponentModel.INotifyPropertyChanged oldNotifyItem)
            {
                // Detaches from the outgoing item so it no longer pushes its later changes into
                // this control's display fields.
                oldNotifyItem.PropertyChanged -= SelectedItem_PropertyChanged;
            }

            // Update per-item IsSelected
            if (ItemsSource != null)
            {
                foreach (var item in ItemsSource)
                {
                    if (item is IDeviceSelectorItem deviceItem)
                    {
                        // Uses reference equality, so at most the instance that is the new value
                        // gets true, and all other items get false.
                        deviceItem.IsSelected = (item == newValue);
                    }
                }
            }

            if (newValue is IDeviceSelectorItem item2)
            {
                SelectedItemDisplayName = item2.DisplayName;
                SelectedItemSecondaryText = item2.SecondaryText;
                SelectedItemEcosystemLabel = item2.EcosystemLabel;
                SelectedItemImageSource = item2.ImageSource;
                SelectedItemImageBackgroundBrush = item2.ImageBackgroundBrush;
                SelectedItemStatusIcon = item2.StatusIcon;
                SelectedItemStatusBrush = item2.StatusBrush;
                SelectedItemStatusText = item2.StatusText;
                HasSelection = true;

                // Subscribe to property changes if the item supports it
                if (newValue is System.ComponentModel.INotifyPropertyChanged notifyItem)
                {
                    // Subscribing only after the copy means later changes arrive through
                    // SelectedItem_PropertyChanged. The old item was detached above, so only the
                    // current item is ever listened to.
                    notifyItem.PropertyChanged += SelectedItem_PropertyChanged;
                }
            }
            else if (newValue == null)
            {
                // Takes the current PlaceholderText. A later change to PlaceholderText does not
                // update the header until the selection is set again.
                SelectedItemDisplayName = PlaceholderText;
                SelectedItemSecondaryText = string.Empty;
                SelectedItemEcosystemLabel = string.Empty;
                SelectedItemImageSource = null;
                SelectedItemImageBackgroundBrush = null;
                SelectedItemStatusIcon = string.Empty;
                SelectedItemStatusBrush = null;
                SelectedItemStatusText = string.Empty;
                HasSelection = false;
            }

            SelectionChanged?.Invoke(this, new DeviceSelectorSelectionChangedEventArgs(oldValue, newValue));

            // Receives the new item, which may be null when the selection is cleared.
            SelectionChangedCommand?.Execute(newValue);
        }

        /// <summary>
        /// Mirrors a single changed property of the watched item into its SelectedItem*
        /// counterpart. Names not listed, including IsSelected and a null or empty name, change
        /// nothing.
        /// </summary>
        private void SelectedItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not IDeviceSelectorItem deviceItem)
                return;

            // Update displayed properties when item properties change
            switch (e.PropertyName)
            {
                case nameof(IDeviceSelectorItem.StatusIcon):
                    SelectedItemStatusIcon = deviceItem.StatusIcon;
                    break;
                case nameof(IDeviceSelectorItem.StatusBrush):
                    SelectedItemStatusBrush = deviceItem.StatusBrush;
                    break;
                case nameof(IDeviceSelectorItem.StatusText):
                    SelectedItemStatusText = deviceItem.StatusText;
                    break;
                case nameof(IDeviceSelectorItem.DisplayName):
                    SelectedItemDisplayName = deviceItem.DisplayName;
                    break;
                case nameof(IDeviceSelectorItem.SecondaryText):
                    SelectedItemSecondaryText = deviceItem.SecondaryText;
                    break;
                case nameof(IDeviceSelectorItem.EcosystemLabel):
                    SelectedItemEcosystemLabel = deviceItem.EcosystemLabel;
                    break;
                case nameof(IDeviceSelectorItem.ImageSource):
                    SelectedItemImageSource = deviceItem.ImageSource;
                    break;
                case nameof(IDeviceSelectorItem.ImageBackgroundBrush):
                    SelectedItemImageBackgroundBrush = deviceItem.ImageBackgroundBrush;
                    break;
            }
        }

        /// <summary>
        /// Static callback for IsCompact; it returns early if the sender is not a DeviceSelector.
        /// </summary>
        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DeviceSelector selector)
                return;

            selector.UpdateDropdownReveal();
        }

        private void DeviceSelector_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateDropdownReveal();
        }

        /// <summary>
        /// Hides the side section at once, with no animation, so it starts collapsed when the
        /// control is loaded again.
        /// </summary>
        private void DeviceSelector_Unloaded(object sender, RoutedEventArgs e)
        {
            SetDropdownRevealed(false, animate: false);
        }

        private void SelectorButton_MouseOverChanged(object sender, MouseEventArgs e)
        {
            UpdateDropdownReveal();
        }

        private void SelectorButton_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateDropdownReveal();
        }

        /// <summary>
        /// Named template elements are assigned by InitializeComponent, so this returns early if it
        /// is reached before they exist. The section stays revealed while any one of hover,
        /// keyboard focus or an open popup holds. It animates only once loaded and when the
        /// system's client-area animation setting is on.
        /// </summary>
        private void UpdateDropdownReveal()
        {
            if (DropdownEndSection == null)
                return;

            var reveal = SelectorButton.IsMouseOver || SelectorButton.IsKeyboardFocusWithin || DropdownPopup.IsOpen;
            SetDropdownRevealed(reveal, animate: IsLoaded && SystemParameters.ClientAreaAnimation);
        }

        /// <summary>
        /// Target widths are 36 normally, 30 when compact, and 0 when hidden; opacity goes to 1 or
        /// 0 alongside.
        /// </summary>
        private void SetDropdownRevealed(bool reveal, bool animate)
        {
            var targetWidth = reveal ? (IsCompact ? 30.0 : 36.0) : 0.0;

            // GetAnimationBaseValue returns the local value, which the last call set to its
            // target. A repeated request for the same state therefore returns before restarting a
            // running animation. Example: hovering while the popup is open asks again for 36 and
            // is ignored.
            if (animate && (double)DropdownEndSection.GetAnimationBaseValue(Border.WidthProperty) == targetWidth)
                return;

            // Width here is the current animated value. A reversal mid-animation therefore starts
            // from where the section is, not from the old target.
            var currentWidth = DropdownEndSection.Width;
            var currentOpacity = DropdownEndSection.Opacity;

            if (animate)
            {
                var duration = TimeSpan.FromMilliseconds(240);
                var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

                // SnapshotAndReplace takes over from any running animation. FillBehavior.Stop lets
                // the property fall back to its local value when done, and that value is set to
                // the target below, so nothing jumps at the end.
                DropdownEndSection.BeginAnimation(Border.WidthProperty, new DoubleAnimation(currentWidth, targetWidth, duration)
                {
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                }, HandoffBehavior.SnapshotAndReplace);
                DropdownEndSection.BeginAnimation(Border.OpacityProperty, new DoubleAnimation(currentOpacity, reveal ? 1 : 0, duration)
                {
                    EasingFunction = easing,
                    FillBehavior = FillBehavior.Stop
                }, HandoffBehavior.SnapshotAndReplace);
            }
            else
            {
                // Passing null removes any running animation so the local values assigned next
                // take effect immediately.
                DropdownEndSection.BeginAnimation(Border.WidthProperty, null);
                DropdownEndSection.BeginAnimation(Border.OpacityProperty, null);
            }

            // Written in both branches. This is the base value the animations fall back to and the
            // value the early-return check compares against.
            DropdownEndSection.Width = targetWidth;
            DropdownEndSection.Opacity = reveal ? 1 : 0;
        }

        private void SelectorButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releases over the action area, holding the settings and power buttons, are consumed
            // without toggling the popup.
            if (DeviceActions.IsMouseOver)
            {
                e.Handled = true;
                return;
            }

            // Ignores a release within 200 ms of the popup closing. A release that arrives just
            // after the popup closed, such as from the same click, therefore does not reopen it.
            // Example: closed at 0 ms, released at 150 ms, ignored; released at 250 ms, toggles.
            if ((DateTime.Now - _lastPopupCloseTime).TotalMilliseconds < 200)
            {
                e.Handled = true;
                return;
            }

            try
            {
                DropdownPopup.IsOpen = !DropdownPopup.IsOpen;
            }
            catch (System.IO.FileNotFoundException)
            {
                DropdownPopup.IsOpen = !DropdownPopup.IsOpen;
            }

            // Reads IsOpen after the toggle, so the chevron follows the popup's actual state.
            AnimateChevron(DropdownPopup.IsOpen);
            e.Handled = true;
        }

        /// <summary>
        /// Row elements carry their item in Tag. Rows without an IDeviceSelectorItem tag are
        /// ignored.
        /// </summary>
        private void DropdownItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is IDeviceSelectorItem item)
            {
                if (ItemsSource != null)
                {
                    foreach (var other in ItemsSource)
                    {
                        if (other is IDeviceSelectorItem deviceItem)
                        {
                            // Set here as well as in OnSelectedItemChanged. Choosing the item that
                            // is already selected does not change SelectedItem, so the change
                            // handler would not run.
                            deviceItem.IsSelected = (other == item);
                        }
                    }
                }

                SelectedItem = item;
                // Closing raises DropdownPopup_Closed, which records the close time and resets the
                // chevron.
                DropdownPopup.IsOpen = false;
            }
        }

        private void DropdownPopup_Opened(object sender, EventArgs e)
        {
            UpdateDropdownReveal();
        }

        /// <summary>
        /// Handles every way the popup closes. It stamps the time for the 200 ms guard, turns the
        /// chevron back, and re-evaluates the side section now that the open state no longer holds
        /// it revealed.
        /// </summary>
        private void DropdownPopup_Closed(object sender, EventArgs e)
        {
            _lastPopupCloseTime = DateTime.Now;
            AnimateChevron(false);
            UpdateDropdownReveal();
        }

        private void DeviceActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed click handled so it does not bubble up to ancestors listening for
            // unhandled clicks, such as the surrounding selector button.
            e.Handled = true;
        }

        /// <summary>
        /// Only To is set, so the 200 ms rotation starts from the current angle and a quick reopen
        /// reverses smoothly. The chevron turns to 180 degrees when open and 0 when closed.
        /// </summary>
        private void AnimateChevron(bool isOpen)
        {
            var animation = new DoubleAnimation
            {
                To = isOpen ? 180 : 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            ChevronRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
    }

    /// <summary>
    /// Event args for the DeviceSelector selection changed event.
    /// </summary>
    public class DeviceSelectorSelectionChangedEventArgs : EventArgs
    {
        public object? OldValue { get; }
        public object? NewValue { get; }

        /// <summary>
        /// Either value may be null, as when the first selection is made or a selection is cleared.
        /// </summary>
        public DeviceSelectorSelectionChangedEventArgs(object? oldValue, object? newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
