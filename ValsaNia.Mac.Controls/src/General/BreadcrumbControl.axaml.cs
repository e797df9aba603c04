/*
 * A path bar that shows a clickable trail of segments (Trail) and can swap it for a text box
 * (PathEditor) where a full path is typed. Clicking any segment but the last runs
 * ItemClickedCommand and raises ItemClicked with that segment's data context. Clicking or hovering
 * the last segment enters edit mode, but only when IsPathEditingSupported is true. Enter ends
 * editing, keeps the typed EditablePath and passes it to NavigatePathCommand. Escape or losing
 * focus ends editing and puts back the path saved on entry. The _editing flag makes each begin and
 * end step happen once per session.
 */
using System;
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ValsaNia.Presentation.General;

namespace ValsaNia.Mac.Controls.General;

public partial class BreadcrumbControl : UserControl
{
    /// <summary>
    /// True only while the editor is shown; it stops repeated clicks or hovers from re-saving the
    /// path, and makes EndEditing do nothing once the session is already over.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// EditablePath as it was when edit mode began, written back when editing is cancelled.
    /// </summary>
    private string _previousPath = string.Empty;

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<BreadcrumbControl, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<ICommand?> ItemClickedCommandProperty =
        AvaloniaProperty.Register<BreadcrumbControl, ICommand?>(nameof(ItemClickedCommand));

    public static readonly StyledProperty<bool> IsPathEditingSupportedProperty =
        AvaloniaProperty.Register<BreadcrumbControl, bool>(nameof(IsPathEditingSupported));

    /// <summary>
    /// Two-way by default, so text typed in edit mode flows back to whatever the property is bound
    /// to.
    /// </summary>
    public static readonly StyledProperty<string> EditablePathProperty =
        AvaloniaProperty.Register<BreadcrumbControl, string>(nameof(EditablePath), defaultValue: string.Empty, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> NavigatePathCommandProperty =
        AvaloniaProperty.Register<BreadcrumbControl, ICommand?>(nameof(NavigatePathCommand));

    public static readonly StyledProperty<string> PathEditorToolTipProperty =
        AvaloniaProperty.Register<BreadcrumbControl, string>(nameof(PathEditorToolTip),
            defaultValue: "Enter a full path and press Enter");

    public BreadcrumbControl()
    {
        InitializeComponent();
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? ItemClickedCommand
    {
        get => GetValue(ItemClickedCommandProperty);
        set => SetValue(ItemClickedCommandProperty, value);
    }

    public event EventHandler<object?>? ItemClicked;

    public bool IsPathEditingSupported
    {
        get => GetValue(IsPathEditingSupportedProperty);
        set => SetValue(IsPathEditingSupportedProperty, value);
    }

    public string EditablePath
    {
        get => GetValue(EditablePathProperty);
        set => SetValue(EditablePathProperty, value);
    }

    public ICommand? NavigatePathCommand
    {
        get => GetValue(NavigatePathCommandProperty);
        set => SetValue(NavigatePathCommandProperty, value);
    }

    public string PathEditorToolTip
    {
        get => GetValue(PathEditorToolTipProperty);
        set => SetValue(PathEditorToolTipProperty, value);
    }

    private void CrumbClicked(object? sender, RoutedEventArgs e)
    {
        // Only buttons with a non-null data context are handled; any other sender is ignored.
        if (sender is not Button { DataContext: { } dataContext })
        {
            return;
        }

        // The last segment opens the editor instead of navigating; when editing is unsupported,
        // BeginEditing returns and the click has no effect.
        if (dataContext is IBreadcrumbItem crumb && crumb.IsLast)
        {
            BeginEditing();
            return;
        }

        // The command runs only if it accepts this item, but the ItemClicked event below is raised
        // either way.
        if (ItemClickedCommand?.CanExecute(dataContext) == true)
        {
            ItemClickedCommand.Execute(dataContext);
        }

        ItemClicked?.Invoke(this, dataContext);
    }

    private void CrumbEntered(object? sender, PointerEventArgs e)
    {
        // Hovering the last segment opens the editor just as clicking it does.
        if (sender is Button { DataContext: IBreadcrumbItem crumb } && crumb.IsLast)
        {
            BeginEditing();
        }
    }

    private void BeginEditing()
    {
        if (!IsPathEditingSupported || _editing)
        {
            return;
        }

        // Saved before anything changes so Escape or focus loss can restore it.
        _previousPath = EditablePath;
        _editing = true;
        Trail.IsVisible = false;
        PathEditor.IsVisible = true;
        // Focus comes first, then select all, so typing replaces the whole path at once.
        PathEditor.Focus();
        PathEditor.SelectAll();
    }

    private void PathKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Read before EndEditing, and restore is false, so the typed text is what gets
            // navigated to.
            var path = EditablePath;
            // Ending first clears _editing, so if focus loss follows, PathLostFocus returns early
            // and does not undo the committed path.
            EndEditing(restore: false);

            if (NavigatePathCommand?.CanExecute(path) == true)
            {
                NavigatePathCommand.Execute(path);
            }

            // Marks Enter as consumed so the key is not processed further.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            EndEditing(restore: true);
            e.Handled = true;
        }
    }

    private void PathLostFocus(object? sender, RoutedEventArgs e)
    {
        // Losing focus cancels, so the path reverts to the saved value just as with Escape.
        EndEditing(restore: true);
    }

    private void EndEditing(bool restore)
    {
        if (!_editing)
        {
            return;
        }

        _editing = false;
        
        // Restore the original value if requested.
        // Do not trigger any "navigate to this path" side effects when exiting edit mode.
        if (restore)
        {
            // SetCurrentValue changes the value without replacing an existing binding, so the
            // two-way link stays in place after a cancel.
            SetCurrentValue(EditablePathProperty, _previousPath);
        }
        
        PathEditor.IsVisible = false;
        Trail.IsVisible = true;
    }
}
