namespace ValsaNia.Desktop.Platform;

/// <summary>
/// How this copy is distributed, which decides whether it updates itself. Channel is the build
/// channel a package must name; signed channels also need notarisation and a signing requirement.
/// </summary>
internal sealed record MacDistributionPolicy(string Channel, bool AllowsUpdates, bool RequiresNotarization, string SigningRequirement)
{
    /// <summary>
    /// This build: a development build that updates itself from direct downloads, without a
    /// signing identity.
    /// </summary>
    public static MacDistributionPolicy Current { get; } = new("Development", true, false, "");

    public void EnsureCanUpdate()
    {
        if (!AllowsUpdates)
            throw new InvalidOperationException("This copy of HiFi Control receives updates through the App Store.");
    }
}

/// <summary>
/// The update-info.json a packaged application carries in Contents/Resources.
/// </summary>
internal sealed record MacPackageMetadata(string Version, string Runtime, string Configuration, string Distribution);
