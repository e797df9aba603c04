namespace ValsaNia.MicrosoftSurfaceDialPlugin.Services;

/// <summary>
/// Service for Microsoft Surface Dial hardware integration
/// </summary>
internal interface IMicrosoftSurfaceDialService : IDisposable
{
    /// <summary>
    /// Event raised when the dial is rotated
    /// </summary>
    event EventHandler<DialRotatedEventArgs>? DialRotated;
    
    /// <summary>
    /// Event raised when the dial button state changes
    /// </summary>
    event EventHandler<DialButtonEventArgs>? DialButtonChanged;

    /// <summary>
    /// Event raised when the dial button is clicked (pressed and released)
    /// </summary>
    event EventHandler? DialClicked;

    /// <summary>
    /// Event raised when connection status changes
    /// </summary>
    event EventHandler? StatusChanged;
    
    /// <summary>
    /// Gets whether a dial device is currently detected
    /// </summary>
    bool IsDialDetected { get; }

    /// <summary>
    /// Gets whether the service has successfully registered for input events
    /// </summary>
    bool IsRegistered { get; }
}
