/*
 * Keeps a single templated PART_SelectionIndicator under the checked, visible RadioButton that has
 * the "navigation" class among its visual descendants. The indicator moves through a shared
 * TranslateTransform and a width change. Updates come from check changes and attachment (coalesced
 * onto the dispatcher at Loaded priority), from template application and from every layout pass.
 * target and selectedItem remember the last placement, so unchanged layout passes return early.
 * Transitions are toggled so that a first placement, or a move of the same item, jumps instantly,
 * while a change of selection slides.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ValsaNia.Mac.Controls.Navigation;

/// <summary>
/// Composite application navigation control whose radio buttons share a
/// single animated selection indicator.
/// </summary>
public sealed class ApplicationMenu : ContentControl
{
	static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(320);
	readonly TranslateTransform offset = new();
	Control? indicator;
	RadioButton? selectedItem;
	/// <summary>
	/// Last applied indicator rectangle. Null means nothing is placed yet, which makes the next
	/// placement jump instead of slide.
	/// </summary>
	Rect? target;
	bool attached;
	bool updateQueued;

	public ApplicationMenu()
	{
		// Bubble routing lets IsChecked changes from descendant radio buttons reach this control.
		AddHandler(ToggleButton.IsCheckedChangedEvent,
			(_, _) => QueueUpdate(),
			Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
		AttachedToVisualTree += (_, _) =>
		{
			attached = true;
			LayoutUpdated += OnLayoutUpdated;
			QueueUpdate();
		};
		DetachedFromVisualTree += (_, _) =>
		{
			attached = false;
			LayoutUpdated -= OnLayoutUpdated;
			SetTransitions(false);
			target = null;
			selectedItem = null;
		};
	}

	public static readonly StyledProperty<bool> AnimationsEnabledProperty =
		AvaloniaProperty.Register<ApplicationMenu, bool>(
			nameof(AnimationsEnabled), true);

	public bool AnimationsEnabled
	{
		get => GetValue(AnimationsEnabledProperty);
		set => SetValue(AnimationsEnabledProperty, value);
	}

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		// The template may supply a new indicator, so transitions are dropped and state is reset;
		// the next update then places it without animation.
		SetTransitions(false);
		base.OnApplyTemplate(e);
		indicator = e.NameScope.Find<Control>("PART_SelectionIndicator");
		if (indicator is not null) indicator.RenderTransform = offset;
		target = null;
		selectedItem = null;
		QueueUpdate();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == AnimationsEnabledProperty) SetTransitions(AnimationsEnabled);
	}

	void QueueUpdate()
	{
		// Coalesces bursts of check changes into one posted update.
		if (updateQueued) return;
		updateQueued = true;
		Dispatcher.UIThread.Post(() =>
		{
			updateQueued = false;
			UpdateIndicator();
		}, DispatcherPriority.Loaded);
	}

	void OnLayoutUpdated(object? sender, EventArgs e)
	{
		UpdateIndicator();
	}

	void UpdateIndicator()
	{
		if (!attached || indicator is null) return;
		var item = this.GetVisualDescendants().OfType<RadioButton>()
			.FirstOrDefault(item => item.Classes.Contains("navigation") && item.IsChecked == true
				&& item.IsVisible);
		if (item is null)
		{
			indicator.IsVisible = false;
			target = null;
			selectedItem = null;
			SetTransitions(false);
			return;
		}
		// Items 16 wide or narrower, or ones that cannot be positioned relative to this control,
		// leave the indicator where it was.
		if (item.Bounds.Width <= 16
			|| item.TranslatePoint(default, this) is not { } position) return;
		// The indicator is inset by 8 on each side; for example, an item at x=40 and 100 wide
		// gives X=48 and width 84.
		var next = new Rect(position.X + 8, 0, item.Bounds.Width - 16, 11);
		if (next == target && selectedItem == item) return;
		// Slides only between two different items once something has been placed; a resize of the
		// same item snaps.
		var animate = AnimationsEnabled && target is not null
			&& selectedItem != item;
		// Transitions are removed before the values change and restored afterwards, so this change
		// is instant but the next selection change can still slide.
		if (!animate) SetTransitions(false);
		indicator.IsVisible = true;
		offset.X = next.X;
		indicator.Width = next.Width;
		target = next;
		selectedItem = item;
		if (!animate) SetTransitions(AnimationsEnabled);
	}

	/// <summary>
	/// Builds fresh transition objects on each call and clears both transitions when disabled.
	/// </summary>
	void SetTransitions(bool enabled)
	{
		offset.Transitions = enabled ? [
			new DoubleTransition {
				Property = TranslateTransform.XProperty, Duration = SlideDuration,
				Easing = new CubicEaseOut() }
		] : null;
		if (indicator is not null) indicator.Transitions = enabled ? [
			new DoubleTransition {
				Property = WidthProperty, Duration = SlideDuration,
				Easing = new CubicEaseOut() }
		] : null;
	}
}
