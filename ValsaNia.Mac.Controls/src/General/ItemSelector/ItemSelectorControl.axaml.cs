/*
 * A dropdown selector that works with an ItemSelectorViewModel taken from its DataContext. The
 * view model is attached when the DataContext changes or the control enters the visual tree. On
 * leaving the tree the control closes, cancels the view model and detaches it. Toggling opens a
 * popup and focuses its search box. Closing the popup records the time, clears the filter, and
 * blocks toggles for 200 ms. Picking an item writes it to the view model and closes the popup.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ValsaNia.Mac.Controls.General.ItemSelector;

public partial class ItemSelectorControl : UserControl
{
    public static readonly Avalonia.StyledProperty<string> EmptyMessageProperty =
        Avalonia.AvaloniaProperty.Register<ItemSelectorControl, string>(nameof(EmptyMessage), "No items available.");

    public static readonly Avalonia.StyledProperty<string> PlaceholderIconProperty =
        Avalonia.AvaloniaProperty.Register<ItemSelectorControl, string>(nameof(PlaceholderIcon), "music");

    public static readonly Avalonia.StyledProperty<string> SearchWatermarkProperty =
        Avalonia.AvaloniaProperty.Register<ItemSelectorControl, string>(nameof(SearchWatermark), "Search...");

    public static readonly Avalonia.StyledProperty<string> PlaceholderTextProperty =
        Avalonia.AvaloniaProperty.Register<ItemSelectorControl, string>(nameof(PlaceholderText), "Select an item...");

    /// <summary>
    /// Binds two-way by default, so a bound source sees the open state this control sets.
    /// </summary>
    public static readonly Avalonia.StyledProperty<bool> IsDropdownOpenProperty =
        Avalonia.AvaloniaProperty.Register<ItemSelectorControl, bool>(nameof(IsDropdownOpen), false, false,
            Avalonia.Data.BindingMode.TwoWay);

    private ItemSelectorViewModel? _viewModel;
    /// <summary>
    /// Holds DateTime.MinValue until the first close, so the first toggle is never suppressed.
    /// </summary>
    private DateTime _lastClose;

    public string EmptyMessage
    {
        get => GetValue(EmptyMessageProperty);
        set => SetValue(EmptyMessageProperty, value);
    }
    public string PlaceholderIcon
    {
        get => GetValue(PlaceholderIconProperty);
        set => SetValue(PlaceholderIconProperty, value);
    }
    public string SearchWatermark
    {
        get => GetValue(SearchWatermarkProperty);
        set => SetValue(SearchWatermarkProperty, value);
    }
    public string PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public bool IsDropdownOpen
    {
        get => GetValue(IsDropdownOpenProperty);
        set => SetValue(IsDropdownOpenProperty, value);
    }

    public ItemSelectorControl()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachViewModel();
        AttachedToVisualTree += (_, _) => AttachViewModel();
        DetachedFromVisualTree += (_, _) =>
        {
            IsDropdownOpen = false;
            _viewModel?.Cancel();
            DetachViewModel();
        };
    }

    private void AttachViewModel()
    {
        // Unsubscribing the previous view model first means repeated attach events never add a
        // second PropertyChanged handler.
        DetachViewModel();
        _viewModel = DataContext as ItemSelectorViewModel;

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += ViewModelChanged;
        }

        UpdatePlaceholder();
    }

    private void DetachViewModel()
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= ViewModelChanged;
        }

        _viewModel = null;
    }

    private void ViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        // With no view model both checks pass, so the placeholder shows; with a view model,
        // SelectedItem null and IsLoading true hides it.
        Placeholder.IsVisible = _viewModel?.SelectedItem == null && _viewModel?.IsLoading != true;
    }

    private void ToggleDropdown(object? sender, RoutedEventArgs e)
    {
        // A close at t=0 followed by a toggle at t=150 ms returns here, so the popup is not
        // reopened.
        if ((DateTime.UtcNow - _lastClose).TotalMilliseconds < 200)
        {
            return;
        }

        SetCurrentValue(IsDropdownOpenProperty, !IsDropdownOpen);

        if (IsDropdownOpen)
        {
            // Posted to the dispatcher, so focus runs after this handler has applied the open
            // state.
            Dispatcher.UIThread.Post(() => PART_SearchBox.Focus());
        }
    }

    private void PopupClosed(object? sender, EventArgs e)
    {
        _lastClose = DateTime.UtcNow;
        SetCurrentValue(IsDropdownOpenProperty, false);

        if (_viewModel != null)
        {
            // The next opening starts with an unfiltered list.
            _viewModel.FilterText = string.Empty;
        }
    }

    private void ItemSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel == null || e.AddedItems.Count == 0 || e.AddedItems[0] is not SelectorItem item)
        {
            return;
        }

        _viewModel.SelectedItem = item;
        SetCurrentValue(IsDropdownOpenProperty, false);
        // The resulting SelectionChanged has no added items and returns early; clearing lets the
        // same item be picked again later.
        ItemsList.SelectedItem = null;
    }
}
