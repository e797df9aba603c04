/*
 * Hosts navigation pages in a transitioning content control that clips to its own bounds, so
 * sliding pages stay inside it. Whenever AnimationsEnabled changes, it swaps the page transition
 * between a cubic-eased slide and none.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;

namespace ValsaNia.Mac.Controls.Navigation;

/// <summary>
/// Shared navigation-region host. Switches between sliding and plain page
/// changes when <see cref="AnimationsEnabled"/> changes at runtime.
/// </summary>
public sealed class AnimatedPageHost : TransitioningContentControl
{
	public AnimatedPageHost()
	{
		ClipToBounds = true;
		// OnPropertyChanged does not fire for the default value true, so the initial slide
		// transition has to be set here.
		UpdateTransition();
	}

	public static readonly StyledProperty<bool> AnimationsEnabledProperty =
		AvaloniaProperty.Register<AnimatedPageHost, bool>(
			nameof(AnimationsEnabled), true);

	public bool AnimationsEnabled
	{
		get => GetValue(AnimationsEnabledProperty);
		set => SetValue(AnimationsEnabledProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);

		if (change.Property == AnimationsEnabledProperty) UpdateTransition();
	}

	void UpdateTransition()
	{
		// A null PageTransition makes page changes swap content instantly.
		PageTransition = AnimationsEnabled ? new PageSlide(TimeSpan.FromMilliseconds(280))
		{
			SlideInEasing = new CubicEaseOut(),
			SlideOutEasing = new CubicEaseOut()
		} : null;
	}
}
