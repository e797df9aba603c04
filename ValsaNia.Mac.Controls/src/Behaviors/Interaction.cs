/*
 * Works out a short hint for the control under the pointer or holding focus and hands it to a
 * caller-supplied callback. AlternativeInputHint lets markup attach hint text and an input kind to
 * any control. FooterInputHints listens on a window, remembers the last source weakly and runs
 * Resolve. Resolve climbs the visual tree and prefers a button's or menu item's keyboard shortcut
 * over attached text or automation help text. The result is a FooterInputHint, or null when
 * nothing applies.
 */
namespace ValsaNia.Mac.Controls.Behaviors;

using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

public sealed class AlternativeInputHint : AvaloniaObject
{
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<AlternativeInputHint, Control, string?>(
            "Text");

    public static string? GetText(AvaloniaObject element) =>
        element.GetValue(TextProperty);

    public static void SetText(AvaloniaObject element, string? value) =>
        element.SetValue(TextProperty, value);

    /// <summary>
    /// Defaults to Mouse when markup sets Text but no Kind.
    /// </summary>
    public static readonly AttachedProperty<AlternativeInputKind> KindProperty =
        AvaloniaProperty.RegisterAttached<AlternativeInputHint, Control, AlternativeInputKind>(
            "Kind",
            AlternativeInputKind.Mouse);

    public static AlternativeInputKind GetKind(AvaloniaObject element) =>
        element.GetValue(KindProperty);

    public static void SetKind(AvaloniaObject element, AlternativeInputKind value) =>
        element.SetValue(KindProperty, value);
}

public sealed record FooterInputHint(string Text, AlternativeInputKind Kind)
{
    /// <summary>
    /// The keyboard kind gets the first path geometry, and every other kind gets the second.
    /// </summary>
    public string IconPath =>
        Kind == AlternativeInputKind.Keyboard
            ? "M1,3 H15 V12 H1 Z M3,5 H4 M6,5 H7 M9,5 H10 M12,5 H13 M3,7 H4 M6,7 H7 M9,7 H10 M12,7 H13 M3,9 H4 M6,9 H10 M12,9 H13"
            : "M3,6 A5,5 0 0 1 13,6 V10 A5,5 0 0 1 3,10 Z M8,1 V7 M3,7 H13";
}

public sealed class FooterInputHints : IDisposable
{
    private readonly Window window;
    private readonly Func<ICommand, object?, string> shortcut;
    private readonly Action<FooterInputHint?> show;
    /// <summary>
    /// Held weakly so a remembered control can still be collected after it leaves the tree. Refresh
    /// then resolves as if nothing were hovered.
    /// </summary>
    private WeakReference<Visual>? target;

    public FooterInputHints(
        Window window,
        Func<ICommand, object?, string> shortcut,
        Action<FooterInputHint?> show)
    {
        this.window = window;
        this.shortcut = shortcut;
        this.show = show;
        // Tunnel routing with handled events included lets the window see pointer moves first,
        // even those that inner controls go on to handle.
        window.AddHandler(
            InputElement.PointerMovedEvent,
            this.PointerMoved,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        window.AddHandler(InputElement.GotFocusEvent, this.GotFocus, RoutingStrategies.Bubble, handledEventsToo: true);
        // Leaving the window or losing activation clears the hint by resolving null.
        window.PointerExited += this.PointerExited;
        window.Deactivated += this.Deactivated;
    }

    private void PointerMoved(object? sender, PointerEventArgs args) =>
        this.Update(args.Source as Visual);

    private void GotFocus(object? sender, FocusChangedEventArgs args) =>
        this.Update(args.NewFocusedElement as Visual);

    private void PointerExited(object? sender, PointerEventArgs args) =>
        this.Update(null);

    private void Deactivated(object? sender, EventArgs args) =>
        this.Update(null);

    private void Update(Visual? source)
    {
        this.target = source is null ? null : new WeakReference<Visual>(source);
        this.show(Resolve(source, this.shortcut));
    }

    /// <summary>
    /// Re-runs Resolve on the remembered source with no new input, so the shown hint reflects any
    /// change in what the shortcut callback returns.
    /// </summary>
    public void Refresh() =>
        this.show(
            Resolve(
                this.target?.TryGetTarget(out var source) == true ? source : null,
                this.shortcut));

    public static FooterInputHint? Resolve(
        Visual? source,
        Func<ICommand, object?, string> shortcut)
    {
        FooterInputHint? fallback = null;
        // Walks from the source up through its visual parents and skips visuals that are not
        // controls. A non-empty shortcut returns at once, while the fallback keeps only the
        // nearest text or help hint. Example: a text block inside a button with help text, inside
        // a panel with hint text, yields the button's help text. If the button's command has a
        // shortcut, that keyboard hint wins instead.
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is not Control control)
            {
                continue;
            }

            if (control is Button button)
            {
                var buttonShortcut = shortcut(button.Command!, button.CommandParameter);
                if (buttonShortcut is { Length: > 0 })
                {
                    return new FooterInputHint(buttonShortcut, AlternativeInputKind.Keyboard);
                }
            }

            if (control is MenuItem menu)
            {
                var menuShortcut = shortcut(menu.Command!, menu.CommandParameter);
                if (menuShortcut is { Length: > 0 })
                {
                    return new FooterInputHint(menuShortcut, AlternativeInputKind.Keyboard);
                }
            }

            // Attached Text beats automation help on the same control. Help text is always
            // reported as a Mouse hint.
            fallback ??=
                AlternativeInputHint.GetText(control) is { Length: > 0 } explicitDescription
                    ? new FooterInputHint(
                        explicitDescription,
                        AlternativeInputHint.GetKind(control))
                    : AutomationProperties.GetHelpText(control) is { Length: > 0 } help
                        ? new FooterInputHint(help, AlternativeInputKind.Mouse)
                        : null;
        }

        return fallback;
    }

    /// <summary>
    /// The window holds delegates that reference this object, so without Dispose it keeps this
    /// object and its callbacks alive.
    /// </summary>
    public void Dispose()
    {
        this.window.RemoveHandler(InputElement.PointerMovedEvent, this.PointerMoved);
        this.window.RemoveHandler(InputElement.GotFocusEvent, this.GotFocus);
        this.window.PointerExited -= this.PointerExited;
        this.window.Deactivated -= this.Deactivated;
    }
}
