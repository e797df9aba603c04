/*
 * One selector entry: fixed id, name, optional subtitle and image URL, plus a bitmap that notifies
 * bindings when assigned later.
 */
namespace ValsaNia.Mac.Controls.General.ItemSelector;

using Avalonia.Media.Imaging;

public class SelectorItem : BaseViewModel
{
	private Bitmap? _image;

	public required string Id { get; init; }

	public required string DisplayName { get; init; }

	public string? Subtitle { get; init; }

	public string? ImageUrl { get; init; }

	public Bitmap? Image
	{
		get
		{
			return _image;
		}
		set
		{
			SetField(ref _image, value, "Image");
		}
	}
}
