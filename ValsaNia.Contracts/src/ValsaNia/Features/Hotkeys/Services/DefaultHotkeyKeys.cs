namespace ValsaNia.Features.Hotkeys.Services;

/// <summary>
/// Virtual-key codes of the single keys used by the default hotkeys.
/// </summary>
public static class DefaultHotkeyKeys
{
    /// <summary>
    /// Decimal 110 and Plus 187 are distinct codes, so the keypad and main-keyboard keys are not
    /// interchangeable here.
    /// </summary>
    public const uint Space = 32;
    public const uint Decimal = 110;
    public const uint Left = 37;
    public const uint Right = 39;
    public const uint Plus = 187;
    public const uint Minus = 189;
}
