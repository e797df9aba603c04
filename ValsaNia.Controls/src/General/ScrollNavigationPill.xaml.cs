/*
 * Shows a pill of up and down arrow buttons over content that scrolls, and scrolls that content
 * smoothly to its top or bottom when an arrow is clicked. On Loaded or when ScrollOwner changes,
 * it finds a ScrollViewer inside the owner and listens to its ScrollChanged and preview input
 * events. Each scroll change runs UpdateState, which compares the new up/down availability with
 * the previous flags and has the two buttons and the separator either snap to their state or
 * animate width and opacity. Button scrolling animates a private dependency property whose change
 * callback moves the viewer. A version counter and a flag let user input cancel that animation and
 * make stale completions do nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValsaNia.Controls.General;

public partial class ScrollNavigationPill : UserControl
{
    /// <summary>
    /// Width an arrow button is given when shown, and the value its width animations run to or
    /// from.
    /// </summary>
    private const double ArrowButtonWidth = 28;
    /// <summary>
    /// Shared by the button and separator expand and contract animations; scroll animations compute
    /// their own duration in AnimateScrollTo.
    /// </summary>
    private static readonly Duration PillExpansionDuration = new(TimeSpan.FromMilliseconds(320));

    /// <summary>
    /// The element itself, or the first ScrollViewer found by a depth-first search of its visual
    /// tree, is the viewer the pill drives.
    /// </summary>
    public static readonly DependencyProperty ScrollOwnerProperty =
        DependencyProperty.Register(
            nameof(ScrollOwner),
            typeof(FrameworkElement),
            typeof(ScrollNavigationPill),
            new PropertyMetadata(null, OnScrollOwnerChanged));

    /// <summary>
    /// Animated in place of the viewer's own offset, which can only be changed by calling
    /// ScrollToVerticalOffset; the change callback forwards every value.
    /// </summary>
    private static readonly DependencyProperty AnimatedVerticalOffsetProperty =
        DependencyProperty.Register(
            "AnimatedVerticalOffset",
            typeof(double),
            typeof(ScrollNavigationPill),
            new PropertyMetadata(0.0, OnAnimatedVerticalOffsetChanged));

    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Set once the up button has first been shown for the current owner and cleared on owner
    /// change, so only that first appearance gets the arrow nudge.
    /// </summary>
    private bool _hasAnimatedUpArrow;
    /// <summary>
    /// Up/down state from the previous UpdateState, compared with the new state to choose
    /// transitions and read again by CompletePillContraction.
    /// </summary>
    private bool _canScrollUp;
    private bool _canScrollDown;
    /// <summary>
    /// True only between AnimateScrollTo starting an animation and its completion or cancellation.
    /// </summary>
    private bool _isScrollAnimating;
    /// <summary>
    /// Bumped on each start and cancel; each Completed handler carries the version it started with,
    /// so a superseded animation's completion is ignored.
    /// </summary>
    private int _scrollAnimationVersion;

    public ScrollNavigationPill()
    {
        InitializeComponent();
        // The owner's ScrollViewer may not exist in the visual tree before Loaded; Unloaded
        // removes the handlers added to it.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "Owner references visual scroll target; not owned.")]
    public FrameworkElement? ScrollOwner
    {
        get => (FrameworkElement?)GetValue(ScrollOwnerProperty);
        set => SetValue(ScrollOwnerProperty, value);
    }

    private static void OnScrollOwnerChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var pill = (ScrollNavigationPill)dependencyObject;
        // Removes handlers from the old viewer and collapses the pill; when not yet loaded,
        // OnLoaded does the lookup instead.
        pill.DetachScrollViewer();
        pill._hasAnimatedUpArrow = false;
        if (pill.IsLoaded)
            pill.ResolveScrollViewer();
    }

    /// <summary>
    /// Runs on each animation tick and each SetCurrentValue; with no attached viewer the value
    /// changes nothing.
    /// </summary>
    private static void OnAnimatedVerticalOffsetChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) =>
        ((ScrollNavigationPill)dependencyObject)._scrollViewer?.ScrollToVerticalOffset((double)e.NewValue);

    private void OnLoaded(object sender, RoutedEventArgs e) => ResolveScrollViewer();

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachScrollViewer();

    private void ResolveScrollViewer()
    {
        ScrollViewer? scrollViewer = FindScrollViewer(ScrollOwner);

        if (scrollViewer is not null)
        {
            AttachScrollViewer(scrollViewer);
            return;
        }

        // Minimized windows can complete their first layout pass after OnLoaded.
        _ = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            () =>
            {
                // A later synchronous provider or navigation may own the content by then.
                if (!IsLoaded || _scrollViewer is not null)
                    return;

                // One deferred retry at Loaded priority; if it still finds nothing the pill stays
                // collapsed until the owner changes or the control loads again.
                ScrollViewer? deferredScrollViewer = FindScrollViewer(ScrollOwner);
                if (deferredScrollViewer is not null)
                    AttachScrollViewer(deferredScrollViewer);
            });
    }

    private void AttachScrollViewer(ScrollViewer scrollViewer)
    {
        // Re-attaching the same viewer only refreshes state, so its handlers are never subscribed
        // twice.
        if (ReferenceEquals(_scrollViewer, scrollViewer))
        {
            UpdateState();
            return;
        }

        DetachScrollViewer();

        _scrollViewer = scrollViewer;
        _scrollViewer.ScrollChanged += OnScrollChanged;
        // Wheel, mouse press, key press or touch on the viewer cancels a button-driven scroll so
        // the user's input takes over.
        _scrollViewer.PreviewMouseWheel += OnUserScrollInteraction;
        _scrollViewer.PreviewMouseDown += OnUserScrollInteraction;
        _scrollViewer.PreviewKeyDown += OnUserScrollInteraction;
        _scrollViewer.PreviewTouchDown += OnUserScrollInteraction;
        // Seeds the animated property with the viewer's current offset, so its callback scrolls to
        // where the viewer already is.
        SetCurrentValue(AnimatedVerticalOffsetProperty, _scrollViewer.VerticalOffset);
        UpdateState();
    }

    private void DetachScrollViewer()
    {
        if (_scrollViewer is not null)
        {
            CancelScrollAnimation();
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer.PreviewMouseWheel -= OnUserScrollInteraction;
            _scrollViewer.PreviewMouseDown -= OnUserScrollInteraction;
            _scrollViewer.PreviewKeyDown -= OnUserScrollInteraction;
            _scrollViewer.PreviewTouchDown -= OnUserScrollInteraction;
            _scrollViewer = null;
        }

        // Runs even with nothing attached; clearing the flags makes the next UpdateState see no
        // previous actions, so it starts without transition animations.
        Pill.Visibility = Visibility.Collapsed;
        _canScrollUp = false;
        _canScrollDown = false;
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateState();

    private void OnUserScrollInteraction(object sender, InputEventArgs e) => CancelScrollAnimation();

    private void UpdateState()
    {
        if (_scrollViewer is null)
        {
            Pill.Visibility = Visibility.Collapsed;
            return;
        }

        // A 1-unit tolerance at each end: with ScrollableHeight 500, offset 0.6 gives no up arrow
        // and offset 499.5 gives no down arrow, since 499.5 is not below 499.
        bool canScrollUp = _scrollViewer.ScrollableHeight > 0 && _scrollViewer.VerticalOffset > 1;
        bool canScrollDown = _scrollViewer.ScrollableHeight > 0 && _scrollViewer.VerticalOffset < _scrollViewer.ScrollableHeight - 1;
        bool hadSingleAction = _canScrollUp != _canScrollDown;
        bool hadBothActions = _canScrollUp && _canScrollDown;
        bool hasSingleAction = canScrollUp != canScrollDown;
        bool hasBothActions = canScrollUp && canScrollDown;
        // Transitions animate only when moving between one arrow and both arrows, and only if
        // client-area animation is enabled.
        bool animateExpansion = hadSingleAction && hasBothActions && SystemParameters.ClientAreaAnimation;
        bool animateContraction = hadBothActions && hasSingleAction && SystemParameters.ClientAreaAnimation;
        // The arrow that newly appears is the opposite of the one already shown: at the top only
        // down is shown, so scrolling to 200 of 500 expands the up arrow.
        bool animateUpArrowExpansion = animateExpansion && _canScrollDown;
        bool animateDownArrowExpansion = animateExpansion && _canScrollUp;
        // On contraction, the arrow that is no longer available is the one animated away.
        bool animateUpArrowContraction = animateContraction && !canScrollUp;
        bool animateDownArrowContraction = animateContraction && !canScrollDown;

        Pill.Visibility = canScrollUp || canScrollDown ? Visibility.Visible : Visibility.Collapsed;
        // During contraction both buttons keep the Joined tag until the separator fade finishes
        // and CompletePillContraction clears it.
        bool showsBothActions = hasBothActions || animateContraction;
        ScrollUpButton.Tag = showsBothActions ? "Joined" : null;
        ScrollDownButton.Tag = showsBothActions ? "Joined" : null;

        SetUpButtonState(canScrollUp, animateUpArrowExpansion, animateUpArrowContraction);
        SetDownButtonState(canScrollDown, animateDownArrowExpansion, animateDownArrowContraction);
        // Passed hasBothActions rather than showsBothActions, so during contraction the separator
        // takes its fade-out branch.
        SetSeparatorState(hasBothActions, animateExpansion, animateContraction);

        // Stored after the setters run, becoming the previous state for the next call and the
        // state CompletePillContraction checks.
        _canScrollUp = canScrollUp;
        _canScrollDown = canScrollDown;
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Animatable clocks are retained by WPF and must outlive this method.")]
    private void SetUpButtonState(bool canScrollUp, bool animateExpansion, bool animateContraction)
    {
        // A hidden button cannot be clicked, even while it is still fading out.
        ScrollUpButton.IsHitTestVisible = canScrollUp;

        if (!canScrollUp)
        {
            if (animateContraction)
                AnimateButtonContraction(ScrollUpButton);
            else
            {
                // Running or held animations are removed first; otherwise they would keep
                // overriding the local values set below.
                ScrollUpButton.BeginAnimation(FrameworkElement.WidthProperty, null);
                ScrollUpButton.BeginAnimation(UIElement.OpacityProperty, null);
                UpArrowTransform.BeginAnimation(TranslateTransform.XProperty, null);
                ScrollUpButton.Width = 0;
                ScrollUpButton.Opacity = 0;
                UpArrowTransform.X = 0;
            }

            return;
        }

        // Read before the final values are set, so an expansion starts from where the button was,
        // such as width 0 and opacity 0 when hidden.
        double startWidth = ScrollUpButton.Width;
        double startOpacity = ScrollUpButton.Opacity;

        // Base values are set to the end state; any animation started below only shapes the way
        // there.
        ScrollUpButton.Width = ArrowButtonWidth;
        ScrollUpButton.Opacity = 1;

        // The first show per owner fades the button in from 0 and slides the arrow from 5 to 0
        // even without a pill expansion.
        bool animateStartupNudge = !_hasAnimatedUpArrow;
        _hasAnimatedUpArrow = true;
        bool animateArrowNudge = animateStartupNudge && SystemParameters.ClientAreaAnimation;

        if (!animateExpansion && !animateArrowNudge)
            return;

        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        if (animateExpansion)
        {
            ScrollUpButton.BeginAnimation(
                FrameworkElement.WidthProperty,
                new DoubleAnimation(startWidth, ArrowButtonWidth, PillExpansionDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        // Opacity starts from the captured value during an expansion and from 0 when only the
        // nudge runs.
        ScrollUpButton.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(animateExpansion ? startOpacity : 0, 1, PillExpansionDuration)
            {
                EasingFunction = easing
            });
        UpArrowTransform.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(5, 0, PillExpansionDuration)
            {
                EasingFunction = easing
            });
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Animatable clocks are retained by WPF and must outlive this method.")]
    private void SetDownButtonState(bool canScrollDown, bool animateExpansion, bool animateContraction)
    {
        ScrollDownButton.IsHitTestVisible = canScrollDown;

        if (!canScrollDown)
        {
            if (animateContraction)
                AnimateButtonContraction(ScrollDownButton);
            else
            {
                ScrollDownButton.BeginAnimation(FrameworkElement.WidthProperty, null);
                ScrollDownButton.BeginAnimation(UIElement.OpacityProperty, null);
                ScrollDownButton.Width = 0;
                ScrollDownButton.Opacity = 0;
            }

            return;
        }

        // Unlike the up button, the down button has no first-show nudge and animates only on
        // expansion.
        double startWidth = ScrollDownButton.Width;
        double startOpacity = ScrollDownButton.Opacity;

        ScrollDownButton.Width = ArrowButtonWidth;
        ScrollDownButton.Opacity = 1;

        if (!animateExpansion)
            return;

        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
        ScrollDownButton.BeginAnimation(
            FrameworkElement.WidthProperty,
            new DoubleAnimation(startWidth, ArrowButtonWidth, PillExpansionDuration)
            {
                EasingFunction = easing
            });
        ScrollDownButton.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(startOpacity, 1, PillExpansionDuration)
            {
                EasingFunction = easing
            });
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Animatable clocks are retained by WPF and must outlive this method.")]
    private void SetSeparatorState(bool showsBothActions, bool animateExpansion, bool animateContraction)
    {
        if (!showsBothActions)
        {
            if (animateContraction)
            {
                // The current, possibly animated, opacity is read before the animation is cleared
                // so the fade starts from what is visible.
                double separatorOpacity = ButtonSeparator.Opacity;
                ButtonSeparator.BeginAnimation(UIElement.OpacityProperty, null);
                ButtonSeparator.Visibility = Visibility.Visible;
                // Base opacity 0 with FillBehavior.Stop means the separator rests at 0 after the
                // fade; it stays Visible until CompletePillContraction collapses it.
                ButtonSeparator.Opacity = 0;

                var animation = new DoubleAnimation(separatorOpacity, 0, PillExpansionDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                    FillBehavior = FillBehavior.Stop
                };
                animation.Completed += (_, _) => CompletePillContraction();
                ButtonSeparator.BeginAnimation(UIElement.OpacityProperty, animation);
            }
            else
            {
                ButtonSeparator.BeginAnimation(UIElement.OpacityProperty, null);
                ButtonSeparator.Visibility = Visibility.Collapsed;
                ButtonSeparator.Opacity = 0;
            }

            return;
        }

        ButtonSeparator.Visibility = Visibility.Visible;
        double startOpacity = ButtonSeparator.Opacity;
        // 0.35 is the separator's resting opacity whenever both arrows are shown.
        ButtonSeparator.Opacity = 0.35;
        if (animateExpansion)
        {
            ButtonSeparator.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(startOpacity, 0.35, PillExpansionDuration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Animatable clocks are retained by WPF and must outlive this method.")]
    private static void AnimateButtonContraction(Button button)
    {
        // Width and opacity are read before the animations are cleared, so they reflect any
        // animation still running.
        double startWidth = button.Width;
        double startOpacity = button.Opacity;
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

        button.BeginAnimation(FrameworkElement.WidthProperty, null);
        button.BeginAnimation(UIElement.OpacityProperty, null);
        // Base values are 0, so when the Stop animations end after 320 ms the button stays
        // collapsed.
        button.Width = 0;
        button.Opacity = 0;

        button.BeginAnimation(
            FrameworkElement.WidthProperty,
            new DoubleAnimation(startWidth, 0, PillExpansionDuration)
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.Stop
            });
        button.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(startOpacity, 0, PillExpansionDuration)
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.Stop
            });
    }

    private void CompletePillContraction()
    {
        // If both directions became available again before the fade ended, the separator and
        // Joined tags are left as they are.
        if (_canScrollUp && _canScrollDown)
            return;

        ButtonSeparator.Visibility = Visibility.Collapsed;
        ScrollUpButton.Tag = null;
        ScrollDownButton.Tag = null;
    }

    private void ScrollUpButton_Click(object sender, RoutedEventArgs e) => AnimateScrollTo(0);

    private void ScrollDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (_scrollViewer is not null)
            AnimateScrollTo(_scrollViewer.ScrollableHeight);
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Animatable clocks are retained by WPF and must outlive this method.")]
    private void AnimateScrollTo(double targetOffset)
    {
        if (_scrollViewer is null)
            return;

        CancelScrollAnimation();

        double startOffset = _scrollViewer.VerticalOffset;
        // Clamped to the scrollable range, so a target of 0 or ScrollableHeight is always
        // reachable.
        double clampedTargetOffset = Math.Clamp(targetOffset, 0, _scrollViewer.ScrollableHeight);
        double distance = Math.Abs(clampedTargetOffset - startOffset);
        // Distances under 1 unit, or client-area animation being turned off, jump straight to the
        // target.
        if (distance < 1 || !SystemParameters.ClientAreaAnimation)
        {
            _scrollViewer.ScrollToVerticalOffset(clampedTargetOffset);
            return;
        }

        // Duration grows with distance in viewports: 1500 units in a 500-unit viewport is 3
        // viewports, giving 220 + 105 = 325 ms; 10 viewports would give 570, clamped to 480.
        // Max(1, ...) avoids dividing by zero.
        double viewportHeight = Math.Max(1, _scrollViewer.ViewportHeight);
        double viewportDistances = distance / viewportHeight;
        double durationMilliseconds = Math.Clamp(220 + viewportDistances * 35, 220, 480);
        int animationVersion = ++_scrollAnimationVersion;
        // Starts the property at the viewer's current offset so the first tick continues from
        // there.
        SetCurrentValue(AnimatedVerticalOffsetProperty, startOffset);
        _isScrollAnimating = true;

        var animation = new DoubleAnimation(
            startOffset,
            clampedTargetOffset,
            TimeSpan.FromMilliseconds(durationMilliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        // HoldEnd keeps the target value applied until CompleteScrollAnimation removes the
        // animation.
        animation.Completed += (_, _) => CompleteScrollAnimation(animationVersion, clampedTargetOffset);
        BeginAnimation(AnimatedVerticalOffsetProperty, animation);
    }

    private void CompleteScrollAnimation(int animationVersion, double targetOffset)
    {
        // Ignores completions from an animation that was cancelled or replaced by a newer one.
        if (!_isScrollAnimating || animationVersion != _scrollAnimationVersion)
            return;

        // The base value is set to the target before the animation is removed, so removing it does
        // not send the viewer back to an older offset.
        SetCurrentValue(AnimatedVerticalOffsetProperty, targetOffset);
        BeginAnimation(AnimatedVerticalOffsetProperty, null);
        _isScrollAnimating = false;
        _scrollViewer?.ScrollToVerticalOffset(targetOffset);
    }

    private void CancelScrollAnimation()
    {
        if (!_isScrollAnimating)
            return;

        // Bumping the version makes the pending Completed handler a no-op.
        _scrollAnimationVersion++;
        double currentOffset = _scrollViewer?.VerticalOffset ?? 0;
        // The base value is set to where the viewer stopped, so removing the animation leaves the
        // viewer there instead of jumping.
        SetCurrentValue(AnimatedVerticalOffsetProperty, currentOffset);
        BeginAnimation(AnimatedVerticalOffsetProperty, null);
        _isScrollAnimating = false;
    }

    [return: SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "Returned visual tree scroll viewer is borrowed, not owned.")]
    private static ScrollViewer? FindScrollViewer(DependencyObject? owner)
    {
        // The owner itself is checked before its children, and the first match in child order
        // wins.
        if (owner is ScrollViewer scrollViewer)
            return scrollViewer;

        if (owner is null)
            return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(owner); i++)
        {
            ScrollViewer? child = FindScrollViewer(VisualTreeHelper.GetChild(owner, i));
            if (child is not null)
                return child;
        }

        return null;
    }
}
