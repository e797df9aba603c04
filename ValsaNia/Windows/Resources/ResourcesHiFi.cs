namespace ValsaNia.Resources;

/// <summary>
/// The program's display strings (the string resources the code names; only these keys are used).
/// </summary>
internal static class ResourcesHiFi
{
    public static string Hotkeys => "Hotkeys";
}
