using System;
using System.Windows.Input;
using Avalonia.Media;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.Settings;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Mac.Controls.General;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

/// <summary>
/// Exposes one component utility for binding. Subscribes to the theme service in the constructor,
/// so Dispose must be called or the service keeps this instance alive.
/// </summary>
public class UtilityItemViewModel : BaseViewModel, IDisposable
{
    private readonly IAudioComponentUtility<IImage> _utility;
	private readonly IThemeService _themeService;

	private IImage _icon;

	public UtilityItemViewModel(IAudioComponentUtility<IImage> utility, IThemeService themeService)
	{
		_utility = utility;
		_themeService = themeService;
		// The command ignores its parameter and always runs the utility.
		InvokeCommand = new RelayCommand(_ => _utility.Invoke());

		// Initialize icon with theme-aware color
		_icon = GetThemedIcon();

		// Subscribe to theme changes
		_themeService.ThemeChanged += OnThemeChanged;
	}

	public IImage Icon
	{
		get => _icon;
		// SetField raises change notification so bound views pick up the recoloured icon.
		private set => SetField(ref _icon, value);
	}

	public string Title => _utility.Title;

	public ICommand InvokeCommand { get; }

	private void OnThemeChanged(object? sender, ThemeMode theme)
	{
		// Reapply theme-aware icon when theme changes
		Icon = GetThemedIcon();
	}

	private IImage GetThemedIcon()
	{
		var iconColorType = _utility.IconColorType;

		// For Color, just return the icon as-is without any color processing
		if (iconColorType == IconColorType.Color)
			return _utility.Icon;

		// Any theme other than Light, including dark or future modes, counts as non-light here.
		var isLightTheme = _themeService.CurrentTheme == ThemeMode.Light;

		// Determine if this component needs color adjustment based on its current theme
		var needsColorAdjustment = iconColorType switch
		{
			IconColorType.White => !isLightTheme,  // Light icons need invert in non-light theme
			IconColorType.Black => isLightTheme,     // Dark icons need invert in light theme
			_ => false
		};

		if (needsColorAdjustment)
			return _utility.Icon.Invert() ?? _utility.Icon;

		return _utility.Icon;
	}

	public void Dispose()
	{
		_themeService.ThemeChanged -= OnThemeChanged;
	}
}
