/*
 * Builds a dropdown panel from a sequence of tool entries. Each entry becomes a button whose
 * content is a two-column grid holding an icon and a bold name, and clicking the button runs the
 * entry's command. The icon is a themed image when a URI is given and a vector path otherwise. The
 * buttons stack vertically inside a styled border with bounded width.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ValsaNia.Mac.Controls.General;
using ValsaNia.Features.Settings;
using System.Collections.Generic;

namespace ValsaNia.Mac.Controls.Navigation;

public sealed record ToolMenuItem(
	string Name,
	string IconPath,
	System.Windows.Input.ICommand Activate,
	string? IconUri = null);

public sealed class ToolsDropdownContent : UserControl
{
	public ToolsDropdownContent(IEnumerable<ToolMenuItem> items)
	{
		StackPanel list = new StackPanel();

		foreach (ToolMenuItem item in items)
		{
			Grid content = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*"),
				ColumnSpacing = item.IconUri == null ? 12 : 8,
			};

			TextBlock nameBlock = new TextBlock
			{
				Text = item.Name,
				FontSize = 13,
				FontWeight = FontWeight.SemiBold,
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid.SetColumn(nameBlock, 1);

			Control iconElement;
			// A non-null IconUri takes precedence, so IconPath is then ignored entirely.
			if (item.IconUri != null)
			{
				iconElement = new ThemedIcon
				{
					IconUri = item.IconUri,
					IconColorType = IconColorType.Color,
					DecodePixelWidth = 128,
					Width = 20,
					Height = 20,
					VerticalAlignment = VerticalAlignment.Center,
				};
			}
			else
			{
				Path iconPath = new Path();
				iconPath.Classes.Add("menuDropdownIcon");
				// Malformed path markup makes Geometry.Parse throw, which aborts the whole
				// constructor.
				iconPath.Data = Geometry.Parse(item.IconPath);
				iconElement = iconPath;
			}

			// The icon stays in the default column 0, the auto-sized column left of the name.
			content.Children.Add(iconElement);
			content.Children.Add(nameBlock);

			Button button = new Button
			{
				Classes = { "menuDropdownItem" },
				Command = item.Activate,
				Content = content,
			};

			list.Children.Add(button);
		}

		// An empty items sequence still yields this border, at least 220 wide, with an empty list.
		Content = new Border
		{
			Classes = { "menuDropdownSurface" },
			MinWidth = 220,
			MaxWidth = 340,
			Child = list,
		};
	}
}
