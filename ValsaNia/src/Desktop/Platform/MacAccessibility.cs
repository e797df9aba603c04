using System.Diagnostics;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// The macOS accessibility preferences the app follows. Read once; off macOS, or when the
/// preference cannot be read, motion is not reduced.
/// </summary>
internal static class MacAccessibility
{
    private static readonly Lazy<bool> reduceMotion = new(ReadReduceMotion);

    public static bool ReduceMotion => reduceMotion.Value;

    private static bool ReadReduceMotion()
    {
        if (!OperatingSystem.IsMacOS()) return false;
        try
        {
            var start = new ProcessStartInfo("/usr/bin/defaults", ["read", "com.apple.universalaccess", "reduceMotion"])
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var process = Process.Start(start);
            if (process is null) return false;
            var output = process.StandardOutput.ReadToEnd().Trim();
            return process.WaitForExit(2000) && process.ExitCode == 0 && output == "1";
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
