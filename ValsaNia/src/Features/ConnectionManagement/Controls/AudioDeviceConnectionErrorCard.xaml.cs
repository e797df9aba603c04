using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValsaNia.Features.ConnectionManagement.Controls;

/// <summary>
/// Error display card for audio device connection failures.
/// Features an error icon with red ring, error messages,
/// device name display, and action buttons for retry and settings.
/// </summary>
public partial class AudioDeviceConnectionErrorCard : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Dependency property for Title.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(AudioDeviceConnectionErrorCard),
            new PropertyMetadata("Connection Failed", OnTitleChanged));

    /// <summary>
    /// Dependency property for Subtitle.
    /// </summary>
    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(AudioDeviceConnectionErrorCard),
            new PropertyMetadata("Unable to connect to your amplifier", OnSubtitleChanged));

    /// <summary>
    /// Dependency property for DeviceName.
    /// </summary>
    public static readonly DependencyProperty DeviceNameProperty =
        DependencyProperty.Register(nameof(DeviceName), typeof(string), typeof(AudioDeviceConnectionErrorCard),
            new PropertyMetadata(string.Empty, OnDeviceNameChanged));

    /// <summary>
    /// Dependency property for ReconnectCommand.
    /// </summary>
    public static readonly DependencyProperty ReconnectCommandProperty =
        DependencyProperty.Register(nameof(ReconnectCommand), typeof(ICommand), typeof(AudioDeviceConnectionErrorCard),
            new PropertyMetadata(null));

    /// <summary>
    /// Dependency property for OpenSettingsCommand.
    /// </summary>
    public static readonly DependencyProperty OpenSettingsCommandProperty =
        DependencyProperty.Register(nameof(OpenSettingsCommand), typeof(ICommand), typeof(AudioDeviceConnectionErrorCard),
            new PropertyMetadata(null));

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the error title text.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the error subtitle/description text.
    /// </summary>
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the name of the device that failed to connect.
    /// </summary>
    public string DeviceName
    {
        get => (string)GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the command executed when the Reconnect button is clicked.
    /// </summary>
    public ICommand? ReconnectCommand
    {
        get => (ICommand?)GetValue(ReconnectCommandProperty);
        set => SetValue(ReconnectCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the command executed when the Open Settings button is clicked.
    /// </summary>
    public ICommand? OpenSettingsCommand
    {
        get => (ICommand?)GetValue(OpenSettingsCommandProperty);
        set => SetValue(OpenSettingsCommandProperty, value);
    }

    #endregion

    #region Events

    /// <summary>
    /// Occurs when the Reconnect button is clicked.
    /// </summary>
    public event EventHandler? ReconnectRequested;

    /// <summary>
    /// Occurs when the Open Settings button is clicked.
    /// </summary>
    public event EventHandler? SettingsRequested;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="AudioDeviceConnectionErrorCard"/> class.
    /// </summary>
    public AudioDeviceConnectionErrorCard()
    {
        InitializeComponent();
    }

    #endregion

    #region Property Changed Callbacks

    /// <summary>
    /// Called when Title property changes.
    /// </summary>
    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is static and shared by every instance, so the sender is cast back to this
        // card before its named elements are touched.
        if (d is AudioDeviceConnectionErrorCard card)
        {
            // The callback runs only when the value changes, so at startup the text comes from the
            // XAML, not from this default; the fallback here, the metadata default and the XAML
            // text must stay the same string. Setting Title to null shows the default text while
            // the property itself still holds null.
            card.ErrorTitle.Text = e.NewValue as string ?? "Connection Failed";
        }
    }

    /// <summary>
    /// Called when Subtitle property changes.
    /// </summary>
    private static void OnSubtitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AudioDeviceConnectionErrorCard card)
        {
            // Same rule as the title: this fallback, the metadata default and the XAML text must
            // match, because the default value never raises this callback.
            card.ErrorSubtitle.Text = e.NewValue as string ?? "Unable to connect to your amplifier";
        }
    }

    /// <summary>
    /// Called when DeviceName property changes.
    /// </summary>
    private static void OnDeviceNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AudioDeviceConnectionErrorCard card)
        {
            var deviceName = e.NewValue as string;
            card.DeviceNameText.Text = string.IsNullOrEmpty(deviceName) ? string.Empty : deviceName;
            // A null or empty name collapses the line, so it takes no space in the layout. This
            // matches the XAML, which starts collapsed because the empty default never raises this
            // callback.
            card.DeviceNameText.Visibility = string.IsNullOrEmpty(deviceName)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles Reconnect button click.
    /// </summary>
    private void ReconnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The command runs first, with a null parameter, and CanExecute is not checked here, so a
        // bound command must handle a null parameter and its own guard. When no command is bound,
        // only the event is raised.
        ReconnectCommand?.Execute(null);
        // The event is raised after the command, whether or not a command is bound, so code using
        // the command and code using the event both see the click.
        ReconnectRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles Open Settings button click.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Same order as Reconnect: the command runs first with a null parameter and no CanExecute
        // check, then SettingsRequested is raised.
        OpenSettingsCommand?.Execute(null);
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
