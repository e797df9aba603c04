/*
 * Adds two opt-in wheel behaviors to ScrollViewer through attached properties. One scrolls a fixed
 * distance per wheel notch. The other lets wheel input pass on to ancestors once the viewer is at
 * its top or bottom edge. Each property's change handler removes its wheel handler and re-adds it
 * only for a positive step or a true flag, so repeated sets never stack handlers.
 */
namespace ValsaNia.Mac.Controls.Behaviors;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

public sealed class ScrollViewerMouseWheelBehavior : AvaloniaObject
{
    public static readonly AttachedProperty<double> ScrollStepProperty;

    public static readonly AttachedProperty<bool> BubbleMouseWheelProperty;

    static ScrollViewerMouseWheelBehavior()
    {
        ScrollStepProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewerMouseWheelBehavior, ScrollViewer, double>(
                "ScrollStep");
        BubbleMouseWheelProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewerMouseWheelBehavior, ScrollViewer, bool>(
                "BubbleMouseWheel");
        ScrollStepProperty.Changed.AddClassHandler<ScrollViewer>(static (viewer, change) =>
        {
            // Removed first so a new value replaces the handler instead of adding a second one. A
            // zero or negative step leaves it off.
            viewer.RemoveHandler(InputElement.PointerWheelChangedEvent, ScrollByStep);
            if (change.NewValue is double step && step > 0)
            {
                // Tunnel routing runs this before the viewer's bubble-phase wheel handlers.
                viewer.AddHandler(InputElement.PointerWheelChangedEvent, ScrollByStep, RoutingStrategies.Tunnel);
            }
        });
        BubbleMouseWheelProperty.Changed.AddClassHandler<ScrollViewer>(static (viewer, change) =>
        {
            viewer.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);
            if (change.NewValue is bool bubble && bubble)
            {
                viewer.AddHandler(
                    InputElement.PointerWheelChangedEvent,
                    OnWheel,
                    RoutingStrategies.Bubble,
                    true);
            }
        });
    }

    public static bool GetBubbleMouseWheel(AvaloniaObject element) =>
        element.GetValue(BubbleMouseWheelProperty);

    public static void SetBubbleMouseWheel(AvaloniaObject element, bool value) =>
        element.SetValue(BubbleMouseWheelProperty, value);

    public static double GetScrollStep(AvaloniaObject element) => element.GetValue(ScrollStepProperty);

    public static void SetScrollStep(AvaloniaObject element, double value) => element.SetValue(ScrollStepProperty, value);

    private static void ScrollByStep(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer || Math.Abs(e.Delta.Y) <= 0)
        {
            return;
        }

        var step = GetScrollStep(viewer);
        if (step <= 0 || !double.IsFinite(step))
        {
            return;
        }

        var maxOffset = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
        // Positive Delta.Y scrolls up. With step 50 and offset 120, one notch up gives 70. With
        // extent 1000, viewport 400 and offset 580, one notch down gives 630, which is clamped to
        // the maximum of 600.
        var target = Math.Clamp(viewer.Offset.Y - e.Delta.Y * step, 0, maxOffset);
        // A move under 0.01, as at an edge, leaves the event unhandled so it keeps routing.
        if (Math.Abs(target - viewer.Offset.Y) < 0.01)
        {
            return;
        }

        viewer.Offset = new Vector(viewer.Offset.X, target);
        e.Handled = true;
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Registered with handled events included, so it sees events the viewer already handled.
        // When scrolling up at the top, or down at the bottom, it clears Handled so ancestors'
        // ordinary handlers receive the event.
        if (sender is ScrollViewer viewer &&
            ((e.Delta.Y > 0 && viewer.Offset.Y <= 0) ||
             (e.Delta.Y < 0 && viewer.Offset.Y + viewer.Viewport.Height >= viewer.Extent.Height)))
        {
            e.Handled = false;
        }
    }
}
