/*
 * Shows a small hint border while the pointer moves over an element that carries hint text, or
 * over a button or menu item bound to a service command that has a configured hotkey. The control
 * hooks the parent window's PreviewMouseMove on Loaded and unhooks it on Unloaded. On each move it
 * walks up from the element under the pointer. Explicit hint text is checked first. Otherwise it
 * looks for a ServiceCommand id and fetches that command's binding from the hotkey configuration
 * service. If nothing matches, the border is collapsed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNia.Controls.Behaviors;
using ValsaNia.Controls.Commands;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Controls;

/// <summary>
/// A small overlay that shows hotkey hints when the user hovers over controls.
/// Uses a preview mouse handler on the parent window to detect elements with service commands.
/// </summary>
public partial class HotkeyHint : UserControl
{
    /// <summary>
    /// Resolved once in the constructor; stays null when the running application is not
    /// ValsaNia.App or the service is not registered, and then command hotkeys are never shown.
    /// </summary>
    private readonly IHotkeyConfigurationService? _hotkeyConfigurationService;
    /// <summary>
    /// Kept so that Unloaded detaches the handler from the same window it was attached to.
    /// </summary>
    private Window? _parentWindow;

    public HotkeyHint()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        if (Application.Current is ValsaNia.App app)
        {
            _hotkeyConfigurationService = app.Services.Value.GetService(typeof(IHotkeyConfigurationService)) as IHotkeyConfigurationService;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The window is looked up on Loaded because the control is not yet in a window's tree when
        // the constructor runs.
        _parentWindow = Window.GetWindow(this);
        if (_parentWindow != null)
        {
            _parentWindow.PreviewMouseMove += OnWindowMouseMove;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_parentWindow != null)
        {
            _parentWindow.PreviewMouseMove -= OnWindowMouseMove;
            _parentWindow = null;
        }
    }

    private void OnWindowMouseMove(object sender, MouseEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            HideHint();
            return;
        }

        // Hint text takes priority over command hotkeys, so a button with both help text and a
        // ServiceCommand shows the help text.
        if (FindAlternativeInputHintDetails(source) is { } alternativeInputHint)
        {
            ShowHint(alternativeInputHint.Text, alternativeInputHint.IsMouseInteraction);
            return;
        }

        var commandId = FindAssociatedCommandId(source);
        if (string.IsNullOrEmpty(commandId))
        {
            HideHint();
            return;
        }

        var binding = GetHotkeyForCommand(commandId);
        if (binding != null)
        {
            ShowHint(binding.DisplayString, false);
        }
        else
        {
            HideHint();
        }
    }

    internal static string? FindAlternativeInputHint(DependencyObject element)
        => FindAlternativeInputHintDetails(element)?.Text;

    /// <summary>
    /// The nearest ancestor with non-blank text wins, and at each level AutomationProperties help
    /// text is checked before AlternativeInputHint text. Help text always counts as a mouse
    /// interaction, while AlternativeInputHint text counts as one unless its kind is Keyboard.
    /// </summary>
    internal static (string Text, bool IsMouseInteraction)? FindAlternativeInputHintDetails(DependencyObject element)
    {
        var current = element;
        while (current != null)
        {
            var helpText = AutomationProperties.GetHelpText(current);
            if (!string.IsNullOrWhiteSpace(helpText))
            {
                return (helpText, true);
            }

            var alternativeInputText = Behaviors.AlternativeInputHint.GetText(current);
            if (!string.IsNullOrWhiteSpace(alternativeInputText))
            {
                return (
                    alternativeInputText,
                    Behaviors.AlternativeInputHint.GetKind(current) != AlternativeInputKind.Keyboard);
            }

            current = GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Returns the nearest ButtonBase or MenuItem whose Command is a ServiceCommand; an ancestor
    /// with any other command type is passed over and the walk goes on.
    /// </summary>
    private string? FindAssociatedCommandId(DependencyObject element)
    {
        // Walk up the visual/logical tree to find elements with ServiceCommand
        var current = element;
        while (current != null)
        {
            // Check if this element has a ServiceCommand as its Command
            if (current is ButtonBase button)
            {
                if (button.Command is ServiceCommand svcCmd)
                {
                    return svcCmd.CommandId;
                }
            }

            if (current is MenuItem menuItem)
            {
                if (menuItem.Command is ServiceCommand svcCmd)
                {
                    return svcCmd.CommandId;
                }
            }

            current = GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Gets the parent element, checking both visual and logical tree.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element)
    {
        // Visuals use the visual parent. Content elements such as inline text have no visual
        // parent, so ContentOperations is tried first and then the logical Parent. Anything else
        // uses the logical tree.
        return element switch
        {
            Visual => VisualTreeHelper.GetParent(element),
            _ => element is ContentElement content ? ContentOperations.GetParent(content) ?? (content as FrameworkContentElement)?.Parent : LogicalTreeHelper.GetParent(element)
        };
    }

    private HotkeyBinding? GetHotkeyForCommand(string commandId)
    {
        if (_hotkeyConfigurationService == null)
            return null;

        // Searches every binding on each mouse move; if several bindings share the command id, the
        // first one wins.
        return _hotkeyConfigurationService.GetBindings()
            .FirstOrDefault(b => b.Command.Id == commandId);
    }

    private void ShowHint(string hintText, bool isMouseInteraction)
    {
        // The icon glyph depends only on whether the hint is a mouse interaction or a keyboard
        // one.
        HintIcon.Text = isMouseInteraction ? "\uE962" : "\uE765";
        HotkeyText.Text = hintText;
        HintBorder.Visibility = Visibility.Visible;
    }

    private void HideHint()
    {
        // Collapsed rather than Hidden, so the border takes no layout space while no hint is
        // shown.
        HintBorder.Visibility = Visibility.Collapsed;
    }
}
