/*
 * Lets the user pick one entry of Options by turning a RotaryDial, pressing the increase or
 * decrease buttons, choosing from the drop-down button's context menu, or through UI Automation,
 * and keeps SelectedOptionId and the read-only SelectedLabel in step with that choice. Every input
 * path ends in SelectIndex, which writes SelectedOptionId. That write runs Synchronize, as does a
 * change to Options or a new template, and Synchronize pushes the resulting index back onto the
 * dial, plate, buttons and menu. The _synchronizing flag stops the dial's own ValueChanged from
 * being read as a new choice while Synchronize moves it. Each template part is optional and is
 * used only when present.
 */
using ValsaNia.Presentation.General;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ValsaNia.Controls.General;

/// <summary>The primary interaction model for rotary-selector user preferences.</summary>
[TemplatePart(Name = DialPart, Type = typeof(RotaryDial))]
[TemplatePart(Name = PlatePart, Type = typeof(RotaryChoicePlate))]
[TemplatePart(Name = IncreasePart, Type = typeof(Button))]
[TemplatePart(Name = DecreasePart, Type = typeof(Button))]
[TemplatePart(Name = DropDownPart, Type = typeof(Button))]
public class RotaryChoiceSelector : Control
{
    private const string DialPart = "PART_Dial";
    private const string PlatePart = "PART_Plate";
    private const string IncreasePart = "PART_Increase";
    private const string DecreasePart = "PART_Decrease";
    private const string DropDownPart = "PART_DropDown";

    private RotaryDial? _dial;
    private RotaryChoicePlate? _plate;
    private Button? _increaseButton;
    private Button? _decreaseButton;
    private Button? _dropDownButton;
    /// <summary>
    /// Not a template part of its own but the ContextMenu of the drop-down button; its items are
    /// rebuilt each time it opens.
    /// </summary>
    private ContextMenu? _optionsMenu;
    /// <summary>
    /// True only while Synchronize writes to the dial, so the ValueChanged events those writes
    /// raise are not read as user choices.
    /// </summary>
    private bool _synchronizing;

    public static readonly DependencyProperty OptionsProperty = DependencyProperty.Register(
        nameof(Options),
        typeof(IReadOnlyList<RotaryChoiceOption>),
        typeof(RotaryChoiceSelector),
        new PropertyMetadata(null, OnOptionsChanged));

    public static readonly DependencyProperty SelectedOptionIdProperty = DependencyProperty.Register(
        nameof(SelectedOptionId),
        typeof(string),
        typeof(RotaryChoiceSelector),
        new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnSelectionChanged));

    /// <summary>
    /// Synchronize also writes "Unavailable" whenever SelectedOptionId matches no option, including
    /// when Options is null or empty.
    /// </summary>
    private static readonly DependencyPropertyKey SelectedLabelPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedLabel),
        typeof(string),
        typeof(RotaryChoiceSelector),
        new PropertyMetadata("Unavailable"));

    public static readonly DependencyProperty SelectedLabelProperty = SelectedLabelPropertyKey.DependencyProperty;

    public IReadOnlyList<RotaryChoiceOption>? Options
    {
        get => (IReadOnlyList<RotaryChoiceOption>?)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public string? SelectedOptionId
    {
        get => (string?)GetValue(SelectedOptionIdProperty);
        set => SetValue(SelectedOptionIdProperty, value);
    }

    public string SelectedLabel => (string)GetValue(SelectedLabelProperty);

    static RotaryChoiceSelector()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(RotaryChoiceSelector),
            new FrameworkPropertyMetadata(typeof(RotaryChoiceSelector)));
    }

    public RotaryChoiceSelector()
    {
        // Runs on every layout pass so the plate keeps turning around the dial's center after
        // either part moves or resizes.
        LayoutUpdated += (_, _) => SynchronizeRotationCenter();
        Unloaded += (_, _) => CloseOptionsMenu();
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
                CloseOptionsMenu();
        };
    }

    private void SynchronizeRotationCenter()
    {
        // Waits until both parts exist and have been measured, since a zero-size part has no
        // usable center.
        if (_dial is not { ActualWidth: > 0, ActualHeight: > 0 } ||
            _plate is not { ActualWidth: > 0, ActualHeight: > 0 })
        {
            return;
        }

        // The dial's center is expressed in the plate's coordinates; comparing first means an
        // unchanged center is not written again on every layout pass.
        Point dialCenter = _dial.TranslatePoint(
            new Point(_dial.ActualWidth / 2, _dial.ActualHeight / 2), _plate);
        if (_plate.RotationCenter != dialCenter)
            _plate.SetCurrentValue(RotaryChoicePlate.RotationCenterProperty, dialCenter);
    }

    public override void OnApplyTemplate()
    {
        // Handlers come off the previous template's parts before the new parts are fetched, so a
        // re-templated control stops reacting to discarded elements; the old menu is closed while
        // it is still reachable.
        if (_dial is not null)
            _dial.ValueChanged -= OnDialChanged;
        if (_increaseButton is not null)
            _increaseButton.Click -= OnIncreaseClick;
        if (_decreaseButton is not null)
            _decreaseButton.Click -= OnDecreaseClick;
        if (_dropDownButton is not null)
            _dropDownButton.Click -= OnDropDownClick;
        CloseOptionsMenu();
        if (_optionsMenu is not null)
            _optionsMenu.Opened -= OnOptionsMenuOpened;

        base.OnApplyTemplate();
        _dial = GetTemplateChild(DialPart) as RotaryDial;
        _plate = GetTemplateChild(PlatePart) as RotaryChoicePlate;
        _increaseButton = GetTemplateChild(IncreasePart) as Button;
        _decreaseButton = GetTemplateChild(DecreasePart) as Button;
        _dropDownButton = GetTemplateChild(DropDownPart) as Button;
        _optionsMenu = _dropDownButton?.ContextMenu;
        if (_dial is not null)
            _dial.ValueChanged += OnDialChanged;
        if (_increaseButton is not null)
            _increaseButton.Click += OnIncreaseClick;
        if (_decreaseButton is not null)
            _decreaseButton.Click += OnDecreaseClick;
        if (_dropDownButton is not null)
            _dropDownButton.Click += OnDropDownClick;
        if (_optionsMenu is not null)
            _optionsMenu.Opened += OnOptionsMenuOpened;
        // Counted as an options change so the new plate shows the current selection without
        // animation and any open menu closes.
        Synchronize(optionsChanged: true);
    }

    private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null list counts as empty, so swapping null for an empty list, or for a list with
        // equal elements in the same order, does not resynchronize.
        IReadOnlyList<RotaryChoiceOption> oldOptions = e.OldValue as IReadOnlyList<RotaryChoiceOption> ?? [];
        IReadOnlyList<RotaryChoiceOption> newOptions = e.NewValue as IReadOnlyList<RotaryChoiceOption> ?? [];
        if (!oldOptions.SequenceEqual(newOptions))
            ((RotaryChoiceSelector)d).Synchronize(optionsChanged: true);
    }

    private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((RotaryChoiceSelector)d).Synchronize(optionsChanged: false);

    private void Synchronize(bool optionsChanged)
    {
        if (optionsChanged)
            CloseOptionsMenu();

        IReadOnlyList<RotaryChoiceOption> options = Options ?? [];
        // Index of the first option whose Id equals SelectedOptionId; -1 means no option matches.
        int selectedIndex = -1;
        for (int i = 0; i < options.Count; ++i)
        {
            if (options[i].Id == SelectedOptionId)
            {
                selectedIndex = i;
                break;
            }
        }

        string previousLabel = SelectedLabel;
        SetValue(SelectedLabelPropertyKey, selectedIndex >= 0 ? options[selectedIndex].Name : "Unavailable");
        _synchronizing = true;
        try
        {
            if (_dial is not null)
            {
                // With no selection the range reaches down to -1 so Value can sit below the first
                // option. Example: three options and an unknown Id give Minimum -1, Maximum 2,
                // Value -1; moving to 0 then selects the first option.
                _dial.Minimum = selectedIndex < 0 ? -1 : 0;
                _dial.Maximum = Math.Max(0, options.Count - 1);
                _dial.Value = selectedIndex;
                // The dial is usable only when there is a choice to make: more than one option, or
                // a single option not yet selected. An empty list, or one option already selected,
                // disables it.
                _dial.IsEnabled = options.Count > 1 || selectedIndex < 0 && options.Count == 1;
                AutomationProperties.SetItemStatus(_dial, SelectedLabel);
            }
            if (_plate is not null)
                _plate.SetSelection(options, selectedIndex, animate: !optionsChanged);
            if (_increaseButton is not null)
                _increaseButton.IsEnabled = selectedIndex < options.Count - 1;
            if (_decreaseButton is not null)
                _decreaseButton.IsEnabled = selectedIndex > 0;
            if (_dropDownButton is not null)
                _dropDownButton.IsEnabled = options.Count > 0;
            UpdateMenuSelection();
        }
        finally
        {
            _synchronizing = false;
        }

        // Assistive technology is told about a new value only when the label really changed, using
        // the Value pattern that the automation peer exposes.
        if (previousLabel != SelectedLabel)
        {
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(this);
            peer?.RaisePropertyChangedEvent(
                ValuePatternIdentifiers.ValueProperty,
                previousLabel,
                SelectedLabel);
        }
    }

    private void OnDialChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips moves made by Synchronize and moves while the control or dial is disabled. The
        // double value is rounded to an index; a result of -1 selects nothing because SelectIndex
        // rejects negative indexes.
        if (_synchronizing || !IsEnabled || _dial?.IsEnabled != true)
            return;

        SelectIndex((int)Math.Round(e.NewValue));
    }

    private void OnIncreaseClick(object sender, RoutedEventArgs e) => StepSelection(_increaseButton, 1);

    private void OnDecreaseClick(object sender, RoutedEventArgs e) => StepSelection(_decreaseButton, -1);

    /// <summary>
    /// Steps go through the dial rather than straight to SelectIndex, so SetDialValue clamps and
    /// snaps them and the resulting ValueChanged makes the selection. Each step is one unit,
    /// whatever SmallChange is.
    /// </summary>
    private void StepSelection(Button? button, int direction)
    {
        if (!IsEnabled || button?.IsEnabled != true || _dial?.IsEnabled != true)
            return;

        _dial.Focus();
        _dial.SetDialValue(_dial.Value + direction);
    }

    private void OnDropDownClick(object sender, RoutedEventArgs e)
    {
        if (!IsEnabled || _dropDownButton?.IsEnabled != true || _optionsMenu is null)
            return;

        // Anchored below the button's parent when that is a UIElement, otherwise below the button
        // itself; a second click closes the menu.
        _optionsMenu.PlacementTarget = _dropDownButton.Parent as UIElement ?? _dropDownButton;
        _optionsMenu.Placement = PlacementMode.Bottom;
        _optionsMenu.IsOpen = !_optionsMenu.IsOpen;
    }

    private void OnOptionsMenuOpened(object sender, RoutedEventArgs e)
    {
        if (_optionsMenu is null)
            return;

        IReadOnlyList<RotaryChoiceOption>? options = Options;
        // The menu is shut again when the control is disabled or there is nothing to list.
        if (!IsEnabled || options is null || options.Count == 0)
        {
            CloseOptionsMenu();
            return;
        }

        // Rebuilt on each opening so the items reflect Options at that moment. Every option whose
        // Id is shared gets a disabled item, because that Id cannot identify one option. Example:
        // Ids a, b, a leave only b enabled.
        _optionsMenu.Items.Clear();
        Dictionary<string, int> idCounts = options
            .GroupBy(option => option.Id)
            .ToDictionary(group => group.Key, group => group.Count());
        foreach (RotaryChoiceOption option in options)
        {
            MenuItem item = new()
            {
                Header = option.Name,
                Tag = option.Id,
                IsEnabled = idCounts[option.Id] == 1
            };
            item.Click += OnOptionClick;
            _optionsMenu.Items.Add(item);
        }
        UpdateMenuSelection();
    }

    private void UpdateMenuSelection()
    {
        if (_optionsMenu is null)
            return;

        foreach (MenuItem item in _optionsMenu.Items.OfType<MenuItem>())
        {
            // Tag holds the option Id, so only items whose Id equals SelectedOptionId are checked,
            // and a check-mark icon mirrors that state.
            item.IsChecked = Equals(item.Tag, SelectedOptionId);
            item.Icon = item.IsChecked ? "✓" : string.Empty;
        }
    }

    private void OnOptionClick(object sender, RoutedEventArgs e)
    {
        // Acts only on an enabled item carrying a string Id; the first option with that Id is
        // chosen, then the menu closes and focus returns to the dial.
        if (!IsEnabled || sender is not MenuItem { IsEnabled: true, Tag: string id } ||
            Options is not { } options)
        {
            return;
        }

        for (int i = 0; i < options.Count; ++i)
        {
            if (options[i].Id != id)
                continue;
            SelectIndex(i);
            break;
        }
        CloseOptionsMenu();
        _dial?.Focus();
    }

    private void CloseOptionsMenu()
    {
        if (_optionsMenu is not null)
            _optionsMenu.IsOpen = false;
    }

    /// <summary>
    /// Single gate for user-driven selection. Indexes out of range and options whose Id appears
    /// more than once are ignored, leaving SelectedOptionId as it was. SetCurrentValue keeps any
    /// two-way binding on SelectedOptionId in place, and the change it makes runs Synchronize.
    /// </summary>
    internal void SelectIndex(int index)
    {
        if (!IsEnabled || Options is not { } options || index < 0 || index >= options.Count)
            return;

        string id = options[index].Id;
        if (options.Count(option => option.Id == id) != 1)
            return;
        SetCurrentValue(SelectedOptionIdProperty, id);
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new RotaryChoiceSelectorAutomationPeer(this);

    /// <summary>
    /// Presents the selector to UI Automation as a spinner whose value is the selected option's
    /// Name.
    /// </summary>
    private sealed class RotaryChoiceSelectorAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
    {
        public RotaryChoiceSelectorAutomationPeer(RotaryChoiceSelector owner) : base(owner)
        {
        }

        protected override string GetClassNameCore() => nameof(RotaryChoiceSelector);

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Spinner;

        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);

        public bool IsReadOnly
        {
            // Read-only while the owner is disabled or Options is null or empty.
            get =>
                !Owner.IsEnabled ||
                ((RotaryChoiceSelector)Owner).Options is not { Count: > 0 };
        }

        public string Value => ((RotaryChoiceSelector)Owner).SelectedLabel;

        /// <summary>
        /// Selects by option Name rather than Id. No match, or several options with that Name,
        /// throws ArgumentException; a single match still goes through SelectIndex, which leaves
        /// the selection unchanged when that option's Id is shared.
        /// </summary>
        public void SetValue(string value)
        {
            if (!Owner.IsEnabled)
                throw new ElementNotEnabledException();

            var matches = (((RotaryChoiceSelector)Owner).Options ?? [])
                .Select((option, index) => (option, index))
                .Where(item => item.option.Name == value)
                .ToArray();
            if (matches.Length != 1)
                throw new ArgumentException("Choose an available, unambiguous option.", nameof(value));

            ((RotaryChoiceSelector)Owner).SelectIndex(matches[0].index);
        }
    }
}
