/*
 * Writes or deletes a launchd property list in the user's LaunchAgents folder so that the running
 * app bundle opens at login. Enabled only reports whether that file exists, not which bundle it
 * names. SetEnabled(true) resolves the bundle path when called and replaces the file through a
 * temporary copy.
 */
using System.Xml.Linq;

namespace ValsaNia.Desktop.Platform;

/// <summary>
/// Installs a per-user launch agent for the copy of HiFi Control currently
/// being run, rather than pointing at a specific checkout or historical app
/// version.
/// </summary>
internal sealed class MacLoginStartup(string agentDirectory, Func<string> currentBundle)
{
    private string AgentPath => Path.Combine(agentDirectory, "com.valsania.login.plist");
    public bool Enabled => File.Exists(AgentPath);

    public static MacLoginStartup ForCurrentUser() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents"),
        DesktopPaths.CurrentMacBundle);

    public void SetEnabled(bool enabled)
    {
        // File.Delete ignores a missing file, so disabling twice does not throw.
        if (!enabled)
        {
            File.Delete(AgentPath);
            return;
        }

        var bundle = currentBundle();
        // An app bundle is a directory, so its absence means the process is not running from an
        // installed bundle.
        if (!Directory.Exists(bundle))
            throw new IOException(
                "Open the installed HiFi Control app before enabling startup at login.");

        // At load, launchd runs /usr/bin/open on the bundle path, limited to graphical Aqua
        // sessions.
        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("plist", new XAttribute("version", "1.0"),
                new XElement("dict",
                    new XElement("key", "Label"),
                    new XElement("string", "com.valsania.login"),
                    new XElement("key", "ProgramArguments"),
                    new XElement("array",
                        new XElement("string", "/usr/bin/open"),
                        new XElement("string", bundle)),
                    new XElement("key", "RunAtLoad"),
                    new XElement("true"),
                    new XElement("key", "LimitLoadToSessionType"),
                    new XElement("string", "Aqua"))));
        Directory.CreateDirectory(agentDirectory);
        // A failed save leaves the previous plist intact; the finally removes the temporary file
        // only when the move did not happen.
        var temporary = AgentPath + ".tmp";
        try
        {
            document.Save(temporary);
            File.Move(temporary, AgentPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
