using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Utilities;
using ValsaNia.Features.Settings;
using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls
{
    /// <summary>
    /// View model for one utility entry on a control card; its icon is recomputed whenever the
    /// theme service reports a theme change.
    /// </summary>
    public class UtilityItemViewModel : BaseViewModel
    {
        private readonly Contracts.Features.AudioComponents.IAudioComponentUtility<ImageSource> _utility;
        private readonly IThemeService _themeService;
        private ImageSource _icon;

        public UtilityItemViewModel(Contracts.Features.AudioComponents.IAudioComponentUtility<ImageSource> utility, IThemeService themeService)
        {
            _utility = utility;
            _themeService = themeService;
            InvokeCommand = new RelayCommand(_ => _utility.Invoke.Invoke());
            _icon = GetThemedIcon();
            // The handler keeps this instance reachable from the theme service for as long as the
            // service lives, since nothing here unsubscribes.
            _themeService.ThemeChanged += OnThemeChanged;
        }

        public ImageSource Icon
        {
            get => _icon;
            private set => SetField(ref _icon, value);
        }

        public string Title => _utility.Title;
        public ICommand InvokeCommand { get; }

        private void OnThemeChanged(object? sender, ThemeMode theme)
        {
            Icon = GetThemedIcon();
        }

        private ImageSource GetThemedIcon()
        {
            var colorType = _utility.IconColorType;

            // Colour icons are shown as supplied in every theme.
            if (colorType == IconColorType.Color)
            {
                return _utility.Icon;
            }

            var isDarkTheme = _themeService.CurrentTheme == ThemeMode.Dark;
            // A white-drawn icon is inverted on the light theme and a black-drawn one on the dark
            // theme; any other colour type is never inverted.
            var needsInversion = colorType switch
            {
                IconColorType.White => !isDarkTheme,  // Needs inversion for light theme
                IconColorType.Black => isDarkTheme,   // Needs inversion for dark theme
                _ => false
            };

            // The cast throws if the icon is not a BitmapSource; a null inversion result falls
            // back to the untouched icon.
            return needsInversion
                ? ImageHelper.CreateInvertedImage((System.Windows.Media.Imaging.BitmapSource)_utility.Icon) ?? _utility.Icon
                : _utility.Icon;
        }
    }
}
