namespace ValsaNia.Mac.Controls.Behaviors;

/// <summary>
/// Input kind used as an alternative to the primary one (Avalonia twin of the WPF enum in ValsaNia.Controls).
/// </summary>
public enum AlternativeInputKind
{
    Mouse,
    Keyboard
}
