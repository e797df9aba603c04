/*
 * Presents one device in a browsing session: its identity and brand text, a registration icon,
 * flags for selected, included and busy, and a connection status. Setters raise notifications only
 * when the value actually changes, and they also notify each derived property, so bound text,
 * brushes and the reconnect flag refresh together. Brushes and the icon background come from the
 * shared MediaBrowserUiServices.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Presentation;
using System.ComponentModel;
using System.Windows.Input;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class BrowsingSessionDeviceViewModel<TImage, TBrush> : BaseViewModel
    where TImage : class
    where TBrush : class
{
    private readonly MediaBrowserUiServices<TImage, TBrush> _ui;
    private TImage? _registrationIcon;
    private bool _isSelected;
    /// <summary>
    /// Devices start included. When this is cleared, StatusText reads "Excluded" whatever the
    /// Status is.
    /// </summary>
    private bool _isIncluded = true;
    private bool _isBusy;
    private AudioComponentStatus _status;

    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;

    public BrowsingSessionDeviceViewModel(
        MediaBrowserUiServices<TImage, TBrush> ui)
    {
        _ui = ui;
    }

    public ICommand? StreamSelectionCommand { get; set; }
    public ICommand? StreamTreeSelectionCommand { get; set; }

    public TImage? RegistrationIcon
    {
        get => _registrationIcon;
        set
        {
            // SetField returns false when the value is unchanged, so the dependent notifications
            // are raised only on a real change.
            if (!SetField(ref _registrationIcon, value)) return;
            OnPropertyChanged(nameof(HasRegistrationIcon));
            OnPropertyChanged(nameof(ImageSource));
            OnPropertyChanged(nameof(ImageBackgroundBrush));
        }
    }

    public bool HasRegistrationIcon => RegistrationIcon is not null;

    /// <summary>
    /// Blank parts are skipped and duplicates are dropped case-insensitively. For example, Brand
    /// "X" and ProductName "x" give just "X", and two blank values give an empty string.
    /// </summary>
    public string SecondaryText => string.Join(
        " · ",
        new[] { Brand, ProductName }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase));

    public string EcosystemLabel => string.Empty;
    public TImage? ImageSource => RegistrationIcon;
    public TBrush? ImageBackgroundBrush => _ui.GetImageBackground(RegistrationIcon);
    public string FallbackIcon => "\uE7F4";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            if (!SetField(ref _isIncluded, value)) return;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetField(ref _isBusy, value);
    }
    public AudioComponentStatus Status
    {
        get => _status;
        set
        {
            if (!SetField(ref _status, value)) return;
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsReconnectable));
        }
    }

    /// <summary>
    /// A new brush is requested from the UI services on every read. Any status other than the three
    /// listed gets the last brush.
    /// </summary>
    public TBrush StatusColor => Status switch
    {
        AudioComponentStatus.Connected => _ui.CreateBrush(46, 204, 113),
        AudioComponentStatus.Connecting => _ui.CreateBrush(243, 156, 18),
        AudioComponentStatus.NotConnected => _ui.CreateBrush(231, 76, 60),
        _ => _ui.CreateBrush(149, 165, 166)
    };

    public string StatusIcon => "●";
    public TBrush StatusBrush => StatusColor;

    public string StatusText
    {
        get
        {
            if (!IsIncluded) return "Excluded";
            return Status switch
            {
                AudioComponentStatus.Connected => "Connected",
                AudioComponentStatus.Connecting => "Connecting…",
                AudioComponentStatus.NotConnected => "Disconnected",
                _ => "Unknown"
            };
        }
    }

    /// <summary>
    /// Only NotConnected allows a reconnect; Connecting and any other status do not.
    /// </summary>
    public bool IsReconnectable => Status == AudioComponentStatus.NotConnected;
}
