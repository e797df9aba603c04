namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

/// <summary>
/// How a setting is edited.
/// </summary>
public enum DeviceSettingKind
{
    /// <summary>
    /// Free text entry.
    /// </summary>
    Text,
    /// <summary>
    /// On or off value.
    /// </summary>
    Toggle,
    /// <summary>
    /// One of a fixed set of choices.
    /// </summary>
    Choice,
    /// <summary>Read only; reports device state the user cannot change.</summary>
    Information,
    /// <summary>
    /// A plain-text entry rendered obscured — a key, a token, a password.
    /// </summary>
    Secret,
    /// <summary>A navigation action rather than a value; nothing to edit or submit.</summary>
    Link
}
