/*
 * Draws a rotary plate as a ring around a pivot left of the control, with each choice label
 * rotated about that pivot by 24 degrees per step of distance from a fractional Position.
 * SetSelection stores the options and index, sets Position and may animate it from its old value,
 * while the Position callback keeps RotationAngle at Position times 24. OnRender draws at most
 * five labels around Position after calling UpdateLabelScroll, which starts a looping scroll of
 * the selected label when it is wider than the label area. _scrollState remembers the last scroll
 * inputs so repeated renders do not restart the scroll, and StopLabelScroll clears it on unload,
 * visibility change or selection change.
 */
using ValsaNia.Presentation.General;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValsaNia.Controls.General;
/// <summary>
/// A control resembling a rotary plate mapped to a finite set of ordered choices.
/// </summary>
/// <remarks>
/// The plate is drawn as a circle around a pivot placed to the left of the control. Each choice is rotated
/// about that pivot by a fixed angle per step away from the current position, so switching the selection turns
/// the plate. The current choice uses the foreground brush, its neighbours the secondary brush, and a selected
/// label that is too wide to fit scrolls back and forth.
/// </remarks>
public class RotaryChoicePlate : Control
{
	/// <summary>
	/// Left edge of every label and the x of the label centre point used in OnRender.
	/// </summary>
	private const double LabelLeft = 38;
	private const double PlateEdgeInset = 5;
	/// <summary>
	/// The RotationAngle default of -24 matches the Position default of -1 under this factor.
	/// </summary>
	internal const double DegreesPerOption = 24;
	static RotaryChoicePlate()
	{
		FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
			typeof(RotaryChoicePlate),
			new FrameworkPropertyMetadata(typeof(RotaryChoicePlate)));
	}
	IReadOnlyList<RotaryChoiceOption> _options = Array.Empty<RotaryChoiceOption>();
	/// <summary>
	/// A value of -1 means no selection, which OnRender draws as "Unavailable".
	/// </summary>
	int _selectedIndex = -1;
	(int Index, string? Id, string? Label, double Overflow, bool Animate)? _scrollState;
	/// <summary>
	/// Animated by UpdateLabelScroll, and AffectsRender makes each animation tick redraw the plate.
	/// </summary>
	internal static readonly DependencyProperty LabelScrollOffsetProperty = DependencyProperty.Register(
		"LabelScrollOffset",
		typeof(double),
		typeof(RotaryChoicePlate),
		new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
	public RotaryChoicePlate()
	{
		Loaded += (_, _) => InvalidateVisual();
		Unloaded += (_, _) => StopLabelScroll();
		// Clearing _scrollState here makes the next render recompute the scroll with the new
		// visibility.
		IsVisibleChanged += (_, _) =>
		{
			StopLabelScroll();
			InvalidateVisual();
		};
	}
	/// <summary>
	/// Fractional while a turn animation runs, so labels are drawn between their rest positions.
	/// </summary>
	public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
		nameof(Position),
		typeof(double),
		typeof(RotaryChoicePlate),
		new FrameworkPropertyMetadata(
			-1d,
			FrameworkPropertyMetadataOptions.AffectsRender,
			static (d, e) => d.SetValue(RotationAnglePropertyKey, (double)e.NewValue * DegreesPerOption)));
	public double Position
	{
		get => (double)GetValue(PositionProperty);
		set => SetValue(PositionProperty, value);
	}

	static readonly DependencyPropertyKey RotationAnglePropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(RotationAngle),
		typeof(double),
		typeof(RotaryChoicePlate),
		new PropertyMetadata(-DegreesPerOption));

	public static readonly DependencyProperty RotationAngleProperty = RotationAnglePropertyKey.DependencyProperty;

	public double RotationAngle => (double)GetValue(RotationAngleProperty);

	/// <summary>
	/// When null, OnRender pivots at (-3, half the height).
	/// </summary>
	public static readonly DependencyProperty RotationCenterProperty = DependencyProperty.Register(
		nameof(RotationCenter),
		typeof(Point?),
		typeof(RotaryChoicePlate),
		new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	public Point? RotationCenter
	{
		get => (Point?)GetValue(RotationCenterProperty);
		set => SetValue(RotationCenterProperty, value);
	}

	public static readonly DependencyProperty SecondaryForegroundProperty = DependencyProperty.Register(
		nameof(SecondaryForeground),
		typeof(Brush),
		typeof(RotaryChoicePlate),
		new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

	public Brush SecondaryForeground
	{
		get => (Brush)GetValue(SecondaryForegroundProperty);
		set => SetValue(SecondaryForegroundProperty, value);
	}

	internal void SetSelection(
		IReadOnlyList<RotaryChoiceOption> options,
		int index,
		bool animate)
	{
		// Unchanged index and an element-wise equal option list leave the plate and the running
		// scroll alone.
		if (_selectedIndex == index && _options.SequenceEqual(options))
		{
			return;
		}

		var startValue = Position;
		// Animation needs a valid old and new index, a visible control and client-area animation
		// enabled in system settings.
		var shouldAnimate = animate && _selectedIndex >= 0 && index >= 0
			&& IsVisible && SystemParameters.ClientAreaAnimation;
		// Read before _options is replaced so the old option is taken from the old list.
		var oldSelection = SelectedOption;
		_options = options;
		// The scroll restarts when the index changes or a different option now sits at the same
		// index.
		if (_selectedIndex != index || oldSelection != (index is >= 0 && index < options.Count ? options[index] : null))
		{
			StopLabelScroll();
		}
		_selectedIndex = index;

		// Removing any running turn first makes the new base value visible at once; startValue
		// still holds the animated value read before, so a turn interrupted at 1.4 toward 3
		// resumes from 1.4.
		BeginAnimation(PositionProperty, null);
		Position = index;
		if (shouldAnimate && Math.Abs(startValue - index) > 0.001)
		{
			BeginAnimation(PositionProperty, CreateTurnAnimation(startValue, index), HandoffBehavior.SnapshotAndReplace);
		}

		InvalidateVisual();
	}

	/// <summary>
	/// FillBehavior.Stop hands the value back to the base Position already set by SetSelection once
	/// the 300 ms ease-out ends.
	/// </summary>
	internal static DoubleAnimation CreateTurnAnimation(double from, double to) => new(
		from,
		to,
		TimeSpan.FromMilliseconds(300))
	{
		EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
		FillBehavior = FillBehavior.Stop,
	};

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		if (ActualWidth <= 0 || ActualHeight <= 0)
		{
			return;
		}

		// Runs before drawing so a changed selection, size or label starts or stops its scroll in
		// the same frame.
		UpdateLabelScroll();
		dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
		var centre = new Point(LabelLeft, ActualHeight / 2.0);
		var pivot = RotationCenter ?? new Point(-3, ActualHeight / 2.0);
		var plateRight = ActualWidth - PlateEdgeInset;
		// The ring reaches the right inset but is never smaller than half the height; width 200
		// with the default pivot gives 195 - (-3) = 198.
		var radius = Math.Max(plateRight - pivot.X, ActualHeight / 2.0);
		var outerEdge = new Pen(BorderBrush, 0.8);
		dc.DrawEllipse(Background, outerEdge, pivot, radius, radius);
		dc.DrawEllipse(null, outerEdge, pivot, radius - 2.5, radius - 2.5);

		if (_selectedIndex < 0 || _options.Count == 0)
		{
			DrawLabel(dc, "Unavailable", centre, Foreground);
			dc.Pop();
			return;
		}

		// A window of two options either side; Position 2.5 yields indices 0 to 5, and the
		// distance check drops 0 and 5.
		var firstVisibleOption = Math.Max(0, (int)Math.Floor(Position) - 2);
		var lastVisibleOption = Math.Min(_options.Count - 1, (int)Math.Ceiling(Position) + 2);
		for (var optionIndex = firstVisibleOption; optionIndex <= lastVisibleOption; optionIndex++)
		{
			var relativePosition = Position - optionIndex;
			if (Math.Abs(relativePosition) > 2)
			{
				continue;
			}

			// Each label is rotated about the pivot by its distance from Position times 24
			// degrees.
			dc.PushTransform(new RotateTransform(
				relativePosition * DegreesPerOption,
				pivot.X,
				pivot.Y));
			// Only the option within half a step of Position gets the foreground brush.
			var brush = Math.Abs(relativePosition) < 0.5 ? Foreground : SecondaryForeground;
			// The scroll offset applies only while the plate is at rest on the selected option, so
			// labels do not scroll mid-turn.
			var scrollOffset = optionIndex == _selectedIndex && Math.Abs(relativePosition) < 0.001
				? (double)GetValue(LabelScrollOffsetProperty)
				: 0;
			DrawLabel(dc, _options[optionIndex].Name, centre, brush, scrollOffset);
			dc.DrawLine(outerEdge, new Point(plateRight - 7, centre.Y), new Point(plateRight - 3, centre.Y));
			dc.Pop();
		}

		dc.Pop();
	}

	private RotaryChoiceOption? SelectedOption => _selectedIndex is >= 0 && _selectedIndex < _options.Count
		? _options[_selectedIndex]
		: null;

	/// <summary>
	/// Space right of LabelLeft minus an 8-pixel margin; width 200 gives 200 - 5 - 38 - 8 = 149.
	/// </summary>
	private double LabelWidth => Math.Max(0, ActualWidth - PlateEdgeInset - LabelLeft - 8);

	/// <summary>
	/// Line endings and tabs become spaces so a label always measures and draws as one line.
	/// </summary>
	private FormattedText CreateLabelText(string label, Brush brush) => new(
		label.ReplaceLineEndings(" ").Replace('\t', ' '),
		CultureInfo.CurrentUICulture,
		FlowDirection,
		new Typeface(FontFamily, FontStyle, FontWeights.SemiBold, FontStretch),
		FontSize,
		brush,
		VisualTreeHelper.GetDpi(this).PixelsPerDip);

	private void DrawLabel(DrawingContext dc, string label, Point centre, Brush brush, double scrollOffset = 0)
	{
		var formatted = CreateLabelText(label, brush);
		var y = centre.Y - formatted.Height / 2.0;
		// The clip hides the overflowing part while the text is shifted left by scrollOffset.
		dc.PushClip(new RectangleGeometry(new Rect(
			LabelLeft,
			y,
			LabelWidth,
			formatted.Height)));
		dc.DrawText(formatted, new Point(LabelLeft - scrollOffset, y));
		dc.Pop();
	}

	internal double SelectedLabelOverflow
	{
		get
		{
			var option = SelectedOption;
			if (option is null || LabelWidth <= 0)
			{
				return 0;
			}

			var text = CreateLabelText(option.Name, Foreground);
			// With LabelWidth 149, a 200-pixel label overflows by 51.
			return Math.Max(0, text.WidthIncludingTrailingWhitespace - LabelWidth);
		}
	}

	private void UpdateLabelScroll()
	{
		var option = SelectedOption;
		var overflow = SelectedLabelOverflow;
		var animate = IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation;
		var state = (Index: _selectedIndex, Id: option?.Id, Label: option?.Name, Overflow: overflow, Animate: animate);
		// All five inputs must match the stored state for the running scroll to be kept.
		if (_scrollState.HasValue
			&& _scrollState.Value.Index == state.Index
			&& _scrollState.Value.Id == state.Id
			&& _scrollState.Value.Label == state.Label
			&& _scrollState.Value.Overflow == state.Overflow
			&& _scrollState.Value.Animate == state.Animate)
		{
			return;
		}

		_scrollState = state;
		// Removing the animation returns the offset to 0, which is where it stays when animation
		// is off.
		BeginAnimation(LabelScrollOffsetProperty, null);
		if (!animate)
		{
			return;
		}

		var animation = CreateLabelScrollAnimation(overflow);
		if (animation is not null)
		{
			BeginAnimation(LabelScrollOffsetProperty, animation, HandoffBehavior.SnapshotAndReplace);
		}
	}

	internal static DoubleAnimationUsingKeyFrames? CreateLabelScrollAnimation(double overflow)
	{
		if (overflow <= 0)
		{
			return null;
		}

		// Scrolls at 14 pixels per second but takes at least 2 seconds; overflow 51 gives about
		// 3.64 seconds, overflow 20 gives 2.
		var travelSeconds = Math.Max(2, overflow / 14);
		var animation = new DoubleAnimationUsingKeyFrames
		{
			RepeatBehavior = RepeatBehavior.Forever,
		};
		// Each cycle holds at 0 for 1.5 s, eases out to the overflow, holds 1.5 s, eases back,
		// holds 1.5 s, then repeats; travel 2 gives an 8.5-second cycle.
		animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
		animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5))));
		animation.KeyFrames.Add(new SplineDoubleKeyFrame(
			overflow,
			KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.5 + travelSeconds)),
			new KeySpline(0.25, 0, 0.75, 1)));
		animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
			overflow,
			KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3 + travelSeconds))));
		animation.KeyFrames.Add(new SplineDoubleKeyFrame(
			0,
			KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3 + (2 * travelSeconds))),
			new KeySpline(0.25, 0, 0.75, 1)));
		animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
			0,
			KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5 + (2 * travelSeconds)))));
		// Limits the redraws that the AffectsRender offset triggers.
		Timeline.SetDesiredFrameRate(animation, 30);
		return animation;
	}

	private void StopLabelScroll()
	{
		BeginAnimation(LabelScrollOffsetProperty, null);
		// A null state makes the next UpdateLabelScroll build the scroll from scratch.
		_scrollState = null;
	}
}
