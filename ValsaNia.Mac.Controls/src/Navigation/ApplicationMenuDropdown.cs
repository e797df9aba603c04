/*
 * Provides a navigation radio button in the "ApplicationMenu" group with the "navigation" class
 * that ApplicationMenu tracks. Its content is an icon (a vector path or a themed image) above a
 * label and an optional chevron. It can carry a flyout dropdown that is opened with the Down key
 * or through automation. The empty Toggle override keeps the base click path from flipping
 * IsChecked. A click on an already open dropdown only closes it. The "dropdownOpen" class mirrors
 * the flyout's open state for styling, and the automation peer reports that state as
 * expand/collapse.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ValsaNia.Mac.Controls.Navigation;

/// <summary>
/// Shared navigation button for top-level navigation pages. Displays a small
/// glyph or icon above a text label and can open an optional dropdown.
/// </summary>
public sealed class ApplicationMenuDropdown : RadioButton
{
	readonly TextBlock label;
	readonly Avalonia.Controls.Shapes.Path icon;
	readonly ValsaNia.Mac.Controls.General.ThemedIcon image;
	public event Action? DropdownOpening;
	readonly Avalonia.Controls.Shapes.Path chevron;
	public const string PresetsIcon =
		"M3,14 L3,9.5 M3,7 L3,2 M8,14 L8,8 M8,5.5 L8,2 M13,14 L13,11 M13,8.5 L13,2 M1.5,9.5 L4.5,9.5 M6.5,5.5 L9.5,5.5 M11.5,11 L14.5,11";
	public const string ToolsIcon =
		"M2,6 L2,14 L14,14 L14,6 Z M5,6 L5,4 C5,2.5 6.5,1.5 8,1.5 C9.5,1.5 11,2.5 11,4 L11,6 M2,9 L14,9";

	/// <summary>
	/// Styled with the RadioButton styles instead of a style key for this type.
	/// </summary>
	protected override Type? StyleKeyOverride => typeof(RadioButton);

	protected override Avalonia.Automation.Peers.AutomationPeer? OnCreateAutomationPeer()
	{
		return new DropdownAutomationPeer(this);
	}

	/// <summary>
	/// True only while a flyout is assigned and currently open.
	/// </summary>
	public bool IsDropdownOpen => Flyout?.IsOpen == true;

	public ApplicationMenuDropdown()
	{
		label = new TextBlock { FontSize = 12 };
		icon = new Avalonia.Controls.Shapes.Path();
		// Hidden until SetHeader receives an icon URI.
		image = new ValsaNia.Mac.Controls.General.ThemedIcon { Width = 20, Height = 20, Margin = new Thickness(0, -2, 0, -2), IconColorType = ValsaNia.Features.Settings.IconColorType.Color, DecodePixelWidth = 128, IsVisible = false };
		chevron = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M0,0 L4,4 L8,0") };
		chevron.Classes.Add("navigationChevron");
		Classes.Add("navigation");
		GroupName = "ApplicationMenu";
		Content = new StackPanel { Spacing = 4, Children = {
			new Grid { Children = { icon, image } },
			new StackPanel { Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Center,
				Children = { label, chevron } } } };
		// Keeps a flyout from staying open after the button leaves the visual tree.
		DetachedFromVisualTree += (_, _) => CloseDropdown();
	}

	public void SetHeader(string title, string? iconPath,
		bool showChevron = true, string? iconUri = null)
	{
		label.Text = title;
		// A blank path clears the geometry, while malformed path data makes Geometry.Parse throw.
		// The path icon is shown whenever no URI is given, even when it has no geometry.
		icon.Data = string.IsNullOrWhiteSpace(iconPath) ? null : Geometry.Parse(iconPath);
		icon.IsVisible = iconUri is null;
		image.IconUri = iconUri;
		image.IsVisible = iconUri is not null;
		chevron.IsVisible = showChevron;
		// Gives assistive tools the same text as the visible label.
		Avalonia.Automation.AutomationProperties.SetName(this, title);
	}

	public void SetDropdown(Control? content)
	{
		// Any open flyout is hidden before it is replaced; null content removes the dropdown
		// entirely.
		CloseDropdown();
		if (content is null) {
			Flyout = null;
			return;
		}
		var flyout = new Flyout {
			Content = content,
			Placement = PlacementMode.BottomEdgeAlignedLeft,
			VerticalOffset = 4,
		};
		flyout.FlyoutPresenterClasses.Add("applicationMenuDropdown");
		// Lets subscribers react just before the flyout shows.
		flyout.Opening += (_, _) => DropdownOpening?.Invoke();
		// Drives the "dropdownOpen" style class from the flyout's open and closed events.
		flyout.Opened += (_, _) => Classes.Set("dropdownOpen", true);
		flyout.Closed += (_, _) => Classes.Set("dropdownOpen", false);
		Flyout = flyout;
	}

	public void CloseDropdown() => Flyout?.Hide();

	protected override void Toggle()
	{
	}

	protected override void OnClick()
	{
		// A click while the dropdown is open only closes it and skips the base click handling.
		if (IsDropdownOpen) {
			CloseDropdown();
			return;
		}
		base.OnClick();
	}

	protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
	{
		// The Down key opens the flyout when one is assigned and stops further key handling.
		if (e.Key == Avalonia.Input.Key.Down && Flyout is not null) {
			this.OpenFlyout();
			e.Handled = true;
			return;
		}
		base.OnKeyDown(e);
	}

	sealed class DropdownAutomationPeer(ApplicationMenuDropdown me)
		: Avalonia.Automation.Peers.ButtonAutomationPeer(me),
		  Avalonia.Automation.Provider.IExpandCollapseProvider
	{
		/// <summary>
		/// PartiallyExpanded means no flyout is assigned; otherwise the state follows whether the
		/// flyout is open.
		/// </summary>
		public Avalonia.Automation.ExpandCollapseState ExpandCollapseState =>
			me.Flyout is null
				? Avalonia.Automation.ExpandCollapseState.PartiallyExpanded
				: me.IsDropdownOpen
					? Avalonia.Automation.ExpandCollapseState.Expanded
					: Avalonia.Automation.ExpandCollapseState.Collapsed;
		public bool ShowsMenu => me.Flyout is not null;

		public void Expand()
		{
			// Automation can open the dropdown only while the button is effectively enabled.
			if (me.IsEffectivelyEnabled) me.OpenFlyout();
		}

		public void Collapse()
		{
			me.CloseDropdown();
		}
	}
}
