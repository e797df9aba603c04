using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ValsaNia.Presentation.ControlCards;

namespace ValsaNia.Mac.Controls.ControlCards;

/// <summary>
/// Card view for one audio component and its collected control destinations.
/// </summary>
public sealed class ComponentControlCard : HeaderedContentControl
{
    /// <summary>Gets or sets the selector owned by the hosting window.</summary>
    public DeviceSelectorModel? Selector
    {
        // Reads the styled value, so a style or binding can supply the selector as well as a
        // direct assignment.
        get => GetValue(SelectorProperty);
        set => SetValue(SelectorProperty, value);
    }

    /// <summary>
    /// Gets or sets whether batch, shortest-path, and edit-mode motion should be played.
    /// </summary>
    public bool AnimationsEnabled
    {
        // Defaults to true when nothing sets it, so motion plays unless a host turns it off.
        get => GetValue(AnimationsEnabledProperty);
        set => SetValue(AnimationsEnabledProperty, value);
    }

    /// <summary>Gets or sets whether at least one component is visible.</summary>
    public bool HasComponents
    {
        // Defaults to true, so the empty state stays hidden until a host explicitly reports that
        // no component is visible.
        get => GetValue(HasComponentsProperty);
        set => SetValue(HasComponentsProperty, value);
    }

    /// <summary>Gets or sets the text shown when no component is visible.</summary>
    public AudioComponentCardText? EmptyState
    {
        // May be null; with no text set, the empty state has nothing to show even when
        // HasComponents is false.
        get => GetValue(EmptyStateProperty);
        set => SetValue(EmptyStateProperty, value);
    }

    /// <summary>Gets or sets the command used by the empty-state action button.</summary>
    public ICommand? OpenFavoritesCommand
    {
        // May be null; the empty-state action button then has no command to run.
        get => GetValue(OpenFavoritesCommandProperty);
        set => SetValue(OpenFavoritesCommandProperty, value);
    }

    /// <summary>Defines the <see cref="Selector"/> property.</summary>
    public static readonly StyledProperty<DeviceSelectorModel?> SelectorProperty =
        AvaloniaProperty.Register<ComponentControlCard, DeviceSelectorModel?>(nameof(Selector));

    /// <summary>Defines the <see cref="AnimationsEnabled"/> property.</summary>
    public static readonly StyledProperty<bool> AnimationsEnabledProperty =
        AvaloniaProperty.Register<ComponentControlCard, bool>(nameof(AnimationsEnabled), true);

    /// <summary>Defines the <see cref="HasComponents"/> property.</summary>
    public static readonly StyledProperty<bool> HasComponentsProperty =
        AvaloniaProperty.Register<ComponentControlCard, bool>(nameof(HasComponents), true);

    /// <summary>Defines the <see cref="EmptyState"/> property.</summary>
    public static readonly StyledProperty<AudioComponentCardText?> EmptyStateProperty =
        AvaloniaProperty.Register<ComponentControlCard, AudioComponentCardText?>(nameof(EmptyState));

    /// <summary>Defines the <see cref="OpenFavoritesCommand"/> property.</summary>
    public static readonly StyledProperty<ICommand?> OpenFavoritesCommandProperty =
        AvaloniaProperty.Register<ComponentControlCard, ICommand?>(nameof(OpenFavoritesCommand));

    private ComboBox? _deviceSelector;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        if (_deviceSelector is not null)
            _deviceSelector.SelectionChanged -= OnDeviceChosen;
        base.OnApplyTemplate(e);
        _deviceSelector = e.NameScope.Find<ComboBox>("PART_DeviceSelector");
        if (_deviceSelector is not null)
            _deviceSelector.SelectionChanged += OnDeviceChosen;
    }

    // A device chosen in the template's selector is confirmed through the selector model, which
    // ignores the current device, a busy selector and ids it does not offer.
    private void OnDeviceChosen(object? sender, SelectionChangedEventArgs e)
    {
        if (_deviceSelector?.SelectedItem is DeviceSelectorItem item && Selector is { } selector)
            _ = selector.ConfirmAsync(item.Id);
    }
}
