/*
 * Shows a bitmap loaded from an asset URI, and swaps in an inverted copy when the chosen color
 * type does not suit the current light or dark theme. Images exist only while the control is
 * attached: attaching decodes, detaching disposes, and changes in between reload or reselect the
 * source. The inverted copy is built on first need and cached until the next load.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using ValsaNia.Features.Settings;
using System;

namespace ValsaNia.Mac.Controls.General
{
	public sealed class ThemedIcon : Image
	{
		public static readonly StyledProperty<string?> IconUriProperty =
			AvaloniaProperty.Register<ThemedIcon, string?>(nameof(IconUri));

		public static readonly StyledProperty<IconColorType> IconColorTypeProperty =
			AvaloniaProperty.Register<ThemedIcon, IconColorType>(nameof(IconColorType));

		/// <summary>
		/// Zero means decode at the bitmap's own size; the validator rejects negative widths.
		/// </summary>
		public static readonly StyledProperty<int> DecodePixelWidthProperty =
			AvaloniaProperty.Register<ThemedIcon, int>(nameof(DecodePixelWidth), 0, validate: value => value >= 0);

		private Bitmap? original;
		private IImage? inverted;
		private bool attached;

		public ThemedIcon()
		{
			ActualThemeVariantChanged += (_, _) => UpdateTheme();
		}

		public string? IconUri
		{
			get => GetValue(IconUriProperty);
			set => SetValue(IconUriProperty, value);
		}

		public IconColorType IconColorType
		{
			get => GetValue(IconColorTypeProperty);
			set => SetValue(IconColorTypeProperty, value);
		}

		public int DecodePixelWidth
		{
			get => GetValue(DecodePixelWidthProperty);
			set => SetValue(DecodePixelWidthProperty, value);
		}

		protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			attached = true;
			LoadIcon();
		}

		protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
		{
			attached = false;
			ReleaseImages();
			base.OnDetachedFromVisualTree(e);
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			// Changes while detached are skipped, because attaching reloads from the current
			// values anyway.
			if (!attached)
			{
				return;
			}

			if (change.Property == IconUriProperty || change.Property == DecodePixelWidthProperty)
			{
				LoadIcon();
			}
			else if (change.Property == IconColorTypeProperty)
			{
				UpdateTheme();
			}
		}

		private void LoadIcon()
		{
			// Disposes the previous bitmaps before decoding, so a changed URI or width never leaks
			// them; a blank URI leaves the control empty.
			ReleaseImages();
			if (string.IsNullOrWhiteSpace(IconUri))
			{
				return;
			}

			using var stream = AssetLoader.Open(new Uri(IconUri), baseUri: null);
			original = DecodePixelWidth > 0
				? Bitmap.DecodeToWidth(stream, DecodePixelWidth, BitmapInterpolationMode.HighQuality)
				: new Bitmap(stream);

			UpdateTheme();
		}

		private void UpdateTheme()
		{
			if (original is null)
			{
				return;
			}

			var dark = ActualThemeVariant == ThemeVariant.Dark;
			// The original is kept for White on a light theme or Black on a dark one; White on a
			// dark theme, for example, selects the inverted copy.
			var darkThemedIcon = IconColorType == IconColorType.White && !dark || IconColorType == IconColorType.Black && dark;
			Source = darkThemedIcon ? original : inverted ??= ImageUtilities.Invert(original);
		}

		private void ReleaseImages()
		{
			Source = null;

			// Skipping the inverted copy when it is the same object as the original keeps that
			// bitmap from being disposed twice.
			if (!ReferenceEquals(inverted, original))
			{
				(inverted as IDisposable)?.Dispose();
			}
			original?.Dispose();
			original = null;
			inverted = null;
		}
	}
}
