using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views;

/// <summary>
/// Frameless collapsible card wrapping the System Overview's legend. The
/// header is always visible; clicking the toggle shows or hides the body
/// and rotates the chevron with a short animation.
/// </summary>
public partial class LegendCardView : UserControl
{
    /// <summary>
    /// Starts false, matching the expanded body and the chevron at zero degrees.
    /// </summary>
    private bool _isCollapsed;

    public LegendCardView()
    {
        InitializeComponent();
    }

    private void OnCollapseToggleClick(object sender, RoutedEventArgs e)
    {
        _isCollapsed = !_isCollapsed;
        // The rotation animation is what actually communicates "this
        // is an expandable card whose chevron points the other way
        // now" - a hard snap reads as a mode switch rather than a
        // contextual collapse.
        CardBody.Visibility = _isCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // The animation has no From, so a rapid second click reverses from the current angle
        // instead of jumping; 180 degrees means collapsed, 0 expanded.
        var animation = new DoubleAnimation
        {
            To = _isCollapsed ? 180 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(150)),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
        };
        // BeginAnimation replaces any running animation on the angle, so overlapping toggles never
        // stack.
        ChevronRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
    }
}
