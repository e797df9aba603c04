/*
 * Wraps an audio component utility for display: the constructor copies its title, picks an icon
 * for the current theme and builds a command that calls the utility's Invoke. The icon is fixed at
 * construction, so a later theme change needs a new instance.
 */
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.Settings;

namespace ValsaNia.Features.MediaBrowser.UI
{
	internal sealed class MediaBrowserUtilityViewModel<TImage, TBrush>
		where TImage : class
		where TBrush : class
	{
		public MediaBrowserUtilityViewModel(
			IAudioComponentUtility<TImage> utility,
			IThemeService themeService,
			MediaBrowserUiServices<TImage, TBrush> ui)
		{
			Title = utility.Title;
			Icon = GetThemedIcon(utility, themeService.CurrentTheme, ui);
			InvokeCommand = ui.CreateCommand(_ => utility.Invoke());
		}

		public string Title { get; }

		public TImage? Icon { get; }

		public ICommand InvokeCommand { get; }

		private static TImage? GetThemedIcon(IAudioComponentUtility<TImage> utility, ThemeMode theme, MediaBrowserUiServices<TImage, TBrush> ui)
		{
			if (utility.IconColorType == IconColorType.Color)
				return utility.Icon;

			// Black icons are inverted on the Dark theme and white ones on Light; any other type
			// stays unchanged.
			var shouldInvert = utility.IconColorType switch
			{
				IconColorType.Black => theme == ThemeMode.Dark,
				IconColorType.White => theme == ThemeMode.Light,
				_ => false,
			};

			return shouldInvert ? (ui.InvertImage(utility.Icon) ?? utility.Icon) : utility.Icon;
		}
	}
}
