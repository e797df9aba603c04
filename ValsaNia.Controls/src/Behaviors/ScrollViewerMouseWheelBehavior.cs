/*
 * Scrolls a ScrollViewer by a fixed number of pixels per wheel notch whenever its attached
 * ScrollStep is positive. Changing ScrollStep subscribes or unsubscribes the PreviewMouseWheel
 * handler, which reads the step again on every event and sets the vertical offset itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Controls.Behaviors;

/// <summary>
/// Applies a fixed pixel step when the mouse wheel scrolls a ScrollViewer.
/// </summary>
public static class ScrollViewerMouseWheelBehavior
{
    public static readonly DependencyProperty ScrollStepProperty =
        DependencyProperty.RegisterAttached(
            "ScrollStep",
            typeof(double),
            typeof(ScrollViewerMouseWheelBehavior),
            new PropertyMetadata(0d, OnScrollStepChanged));

    public static double GetScrollStep(DependencyObject element)
        => (double)element.GetValue(ScrollStepProperty);

    public static void SetScrollStep(DependencyObject element, double value)
        => element.SetValue(ScrollStepProperty, value);

    private static void OnScrollStepChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not ScrollViewer scrollViewer)
        {
            return;
        }

        // Removing only for a positive old value and adding only for a positive new one keeps the
        // handler subscribed at most once.
        if ((double)e.OldValue > 0)
        {
            scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
        }

        if ((double)e.NewValue > 0)
        {
            scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var step = GetScrollStep(scrollViewer);
        if (step <= 0 || e.Delta == 0)
        {
            return;
        }

        // One notch is 120 units of Delta, so Delta 120 with step 48 moves up 48 pixels, and -240
        // moves down 96.
        var target = scrollViewer.VerticalOffset - (e.Delta / 120.0 * step);
        var maxOffset = Math.Max(0, scrollViewer.ExtentHeight - scrollViewer.ViewportHeight);
        var clamped = Math.Clamp(target, 0, maxOffset);
        // At an edge the clamped target matches the current offset, so e.Handled stays false and
        // other handling still runs.
        if (Math.Abs(clamped - scrollViewer.VerticalOffset) < 0.01)
        {
            return;
        }

        scrollViewer.ScrollToVerticalOffset(clamped);
        e.Handled = true;
    }
}
