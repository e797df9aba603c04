/*
 * Downloads a macOS update archive into a private stage directory beside the running app bundle,
 * checks it in layers, and hands the replacement to a shell script that runs after this process
 * exits. PrepareAsync checks policy, install location and version, streams the download under a
 * size cap, matches its SHA-256, vets the zip entries, extracts with ditto, then checks the bundle
 * identifier, plist versions, packaged metadata, architecture and code signature, and returns the
 * unpacked bundle path. InstallOnExitAsync takes that path, rechecks it, writes a cleanup receipt
 * and the script into the same stage, and waits for the script's ready marker. Discard removes a
 * stage the script has not claimed, and CleanupPendingDownloadsAsync later deletes the leftover
 * archive once the running version matches the receipt.
 */
using ValsaNia.Features.ApplicationUpdates.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValsaNia.Desktop.Platform;

// Receipt recorded beside the staged update, then used on a later
// startup to safely remove the downloaded ZIP.
internal record MacUpdateCleanupReceipt(string TargetBundle, string Version);

// Installs only a complete, published archive. The running bundle is replaced
// after this process exits, using the exact verified stage directory.
internal sealed partial class MacUpdateInstaller : IDesktopUpdateInstaller
{
    /// <summary>
    /// Cap on the downloaded archive: 1024³ = 1,073,741,824 bytes (1 GiB), enforced against both
    /// the declared Content-Length and the bytes actually copied.
    /// </summary>
    const long MaximumPackageSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// Stage directories are this prefix plus a GUID in "N" format (32 hex digits); IsUpdateStage
    /// relies on exactly that shape.
    /// </summary>
    const string StagePrefix = ".valsania-update-";
    const string CleanupReceiptFile = "cleanup.json";
    /// <summary>
    /// Packaged metadata must report this configuration, so only bundles built with it pass
    /// ValidateMetadata.
    /// </summary>
    internal const string BuildConfiguration = "Release";
    private readonly HttpClient http;
    private readonly DesktopPaths paths;
    /// <summary>
    /// Optional override for the installed bundle path; when null, each caller falls back to
    /// DesktopPaths.CurrentMacBundle().
    /// </summary>
    private readonly Func<string>? bundlePath;
    private readonly MacDistributionPolicy policy;
    // Logger must never break an install/cleanup; use the no-op logger by default.
    private readonly ILogger<MacUpdateInstaller> log;

    /// <summary>
    /// The distribution policy defaults to MacDistributionPolicy.Current and the logger to a no-op,
    /// so only the HTTP client and paths are required.
    /// </summary>
    public MacUpdateInstaller(HttpClient http, DesktopPaths paths, Func<string>? bundlePath = null,
        MacDistributionPolicy? distribution = null, ILogger<MacUpdateInstaller>? logger = null)
    {
        this.http = http;
        this.paths = paths;
        this.bundlePath = bundlePath;
        this.policy = distribution ?? MacDistributionPolicy.Current;
        this.log = logger ?? NullLogger<MacUpdateInstaller>.Instance;
    }

    /// <summary>
    /// Both the policy and the OS must allow it; CleanupPendingDownloadsAsync returns early when
    /// this is false.
    /// </summary>
    public bool SupportsInstallation => policy.AllowsUpdates &&
        OperatingSystem.IsMacOS();

    public async Task<string> PrepareAsync(PlatformUpdate update,
        IProgress<double> progress, CancellationToken token)
    {
        policy.EnsureCanUpdate();
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException(
                "Install updates from the Mac application.");
        }
        // The target is the bundle that will be replaced; its own update-info.json supplies the
        // installed version for the upgrade check.
        var target = bundlePath?.Invoke() ?? DesktopPaths.CurrentMacBundle();
        ValidateInstallLocation(target);
        var installed = await ReadMetadataAsync(target, token);
        // Rejects equal and older versions before anything is downloaded.
        ValidateUpgrade(installed.Version, update.Version);
        var minimum = PlatformUpdateCatalog.ParseMacOSVersion(
            update.MinimumMacOSVersion);
        if (!PlatformUpdateCatalog.SupportsMacOS(minimum))
        {
            throw new IOException(
                $"This update requires macOS {update.MinimumMacOSVersion} or newer.");
        }
        // The parent must be writable; the current bundle remains untouched.
        var siblings = Directory.GetParent(target)?.FullName;
        if (siblings is null)
        {
            throw new IOException("The application folder could not be found.");
        }
        // A fresh GUID per attempt keeps parallel or failed attempts from sharing a directory.
        var stage = Path.Combine(siblings, $"{StagePrefix}{Guid.NewGuid():N}");
        try
        {
            try
            {
                Directory.CreateDirectory(stage);
                // Mode 0700 restricts the stage to the current user before any downloaded file is
                // written into it.
                File.SetUnixFileMode(stage,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite |
                    UnixFileMode.UserExecute);
            }
            catch (Exception exception) when (exception is
                UnauthorizedAccessException or IOException)
            {
                throw new IOException(
                    "HiFi Control cannot update this installation folder. Move the app to your own Applications folder, open it there, and try again.",
                    exception);
            }
            var archive = Path.Combine(stage, "update.zip");
            using (var response = await DownloadResponse(update.DownloadUri, token))
            {
                // DownloadResponse returns a 3xx without a Location header as-is, so this call is
                // what rejects it.
                response.EnsureSuccessStatusCode();
                var redirect = response.RequestMessage?.RequestUri;
                // RequestUri of the final request is checked again here; a null value also fails,
                // because null is not equal to "https".
                if (redirect?.Scheme != Uri.UriSchemeHttps)
                {
                    throw new IOException("The update download must use HTTPS.");
                }
                var total = response.Content.Headers.ContentLength;
                // A missing Content-Length makes this lifted comparison false, so the running byte
                // count below is the only limit in that case.
                if (total > MaximumPackageSize)
                {
                    throw new IOException("The update package is too large.");
                }
                await using var source = await response.Content.ReadAsStreamAsync(token);
                // CreateNew fails if update.zip already exists, so an archive is never appended to
                // or overwritten.
                await using var destination = new FileStream(archive,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    copied += read;
                    if (copied > MaximumPackageSize)
                    {
                        throw new IOException("The update package is too large.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                    // Download covers 0–90% of progress; for example 45 MB copied of 90 MB reports
                    // 45. With no known length nothing is reported until the final 100.
                    if (total > 0) progress.Report(copied * 90.0 / total.Value);
                }
            }
            await using (var source = File.OpenRead(archive))
            {
                // ToHexString yields uppercase hex, so the comparison ignores case to accept
                // lowercase digests in the update record.
                if (Convert.ToHexString(await SHA256.HashDataAsync(source, token))
                    .Equals(update.Sha256, StringComparison.OrdinalIgnoreCase) is false)
                {
                    throw new IOException(
                        "The downloaded update failed its integrity check. Please download it again.");
                }
            }
            var unpacked = Path.Combine(stage, "unpacked");
            // Entries are vetted before ditto runs; notarized builds may contain the framework
            // dylib links that IsFrameworkLibraryLink allows.
            ValidateArchive(archive, unpacked, policy.RequiresNotarization);
            await RunAsync("/usr/bin/ditto", ["-x", "-k", archive, unpacked], token);
            // The search is recursive, so a bundle nested inside another .app also counts and
            // makes the package fail.
            var bundles = Directory.EnumerateDirectories(unpacked, "*.app",
                SearchOption.AllDirectories).ToArray();
            if (bundles.Length != 1)
            {
                throw new IOException(
                    "The package must contain exactly one HiFi Control application.");
            }
            var candidate = bundles[0];
            var plist = Path.Combine(candidate, "Contents", "Info.plist");
            // plutil prints the raw key value to stdout; RunAsync throws if the key is missing,
            // because plutil then exits nonzero.
            var bundleId = (await RunAsync("/usr/bin/plutil", [
                "-extract", "CFBundleIdentifier", "raw", "-o", "-", plist], token)).Trim();
            if (bundleId != "com.valsania.desktop")
            {
                throw new IOException("This update is for a different application.");
            }
            var infoVersion = (await RunAsync("/usr/bin/plutil", [
                "-extract", "CFBundleShortVersionString", "raw", "-o", "-", plist],
                token)).Trim();
            // Info.plist holds only the release part: for a cleaned update version of
            // "2.1.0-beta.3", the plist must say "2.1.0".
            if (VersionComparer.CleanVersion(infoVersion) !=
                VersionComparer.CleanVersion(update.Version).Split('-')[0])
            {
                throw new IOException(
                    "The package version does not match the update information.");
            }
            // The package's own LSMinimumSystemVersion is checked too, in case it is stricter than
            // the update record's minimum.
            var minimumText = (await RunAsync("/usr/bin/plutil", [
                "-extract", "LSMinimumSystemVersion", "raw", "-o", "-", plist],
                token)).Trim();
            if (!PlatformUpdateCatalog.SupportsMacOS(
                PlatformUpdateCatalog.ParseMacOSVersion(minimumText)))
            {
                throw new IOException($"This package requires macOS {minimumText} or newer.");
            }
            var metadata = await ReadMetadataAsync(candidate, token);
            // Unlike the plist check, this compares the full cleaned version, including any
            // prerelease suffix, plus the runtime identifier for this process architecture, the
            // build configuration and the distribution channel.
            ValidateMetadata(metadata, update.Version,
                RuntimeInformation.ProcessArchitecture is Architecture.Arm64
                    ? "osx-arm64" : "osx-x64", BuildConfiguration,
                policy.Channel);
            // The main executable under Contents/MacOS must pass SupportsArchitecture for the
            // current process architecture.
            if (!SupportsArchitecture(Path.Combine(candidate, "Contents", "MacOS",
                "ValsaNia"),
                RuntimeInformation.ProcessArchitecture))
            {
                throw new IOException("The update package is for a different kind of Mac.");
            }
            await VerifySignatureAsync(candidate, token);
            progress.Report(100);
            return candidate;
        }
        catch
        {
            // Any failure, including cancellation, removes the whole stage so no partial download
            // or unpacked bundle is left beside the app.
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, recursive: true);
            }
            throw;
        }
    }

    /// <summary>
    /// Checks every entry's name and type without extracting. Limits: 15,000 entries and 4 GiB of
    /// declared uncompressed size in total.
    /// </summary>
    internal static void ValidateArchive(string archive, string destination, bool signedBundleLayout = false)
    {
        // The trailing separator keeps a sibling such as ".../unpacked2" from passing the prefix
        // test for ".../unpacked".
        var destinationPrefix = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 15000 || zip.Entries.Sum(entry => entry.Length) > 4L * 1024 * 1024 * 1024)
        {
            throw new IOException("The update archive is too large.");
        }
        foreach (var entry in zip.Entries)
        {
            // An absolute entry name makes Path.Combine return that name unchanged, so it fails
            // the prefix test.
            var target = Path.GetFullPath(Path.Combine(destinationPrefix, entry.FullName));
            // Shift binds tighter than &, so this takes the Unix file-type bits from the upper 16
            // bits; 0xA000 marks a symbolic link.
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            if (!target.StartsWith(destinationPrefix, StringComparison.Ordinal) ||
                entry.FullName.Contains('\\') || entry.FullName.Contains(':') ||
                entry.FullName.TrimEnd('/').Split('/').Any(part =>
                    part.Length == 0 || part is "." or "..") ||
                (mode == 0xA000 &&
                 !(signedBundleLayout && IsFrameworkLibraryLink(zip, entry))))
            {
                throw new IOException("The update archive contains an unsafe path or link.");
            }
        }
    }

    /// <summary>
    /// Allows a symlink only if it sits directly under the bundle's Resources/DotNet, is named
    /// *.dylib, has no directory part ending in .dylib, and points at a regular file (0x8000) of
    /// the same name in Contents/Frameworks.
    /// </summary>
    static bool IsFrameworkLibraryLink(ZipArchive zip, ZipArchiveEntry entry)
    {
        if (!entry.FullName.StartsWith("HiFi Control.app/Contents/Resources/DotNet/", StringComparison.Ordinal) ||
            !entry.Name.EndsWith(".dylib", StringComparison.Ordinal) ||
            entry.FullName.Split('/').SkipLast(1).Any(
                part => part.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        var target = zip.GetEntry("HiFi Control.app/Contents/Frameworks/" + entry.Name);
        if (target is null || (target.ExternalAttributes >> 16 & 0xF000) != 0x8000)
        {
            return false;
        }
        // The expected link text is the relative path between the two entries: for
        // DotNet/libfoo.dylib it is "../../Frameworks/libfoo.dylib".
        var relative = Path.GetRelativePath(Path.GetDirectoryName(entry.FullName)!,
            target.FullName).Replace('\\', '/');
        var expected = System.Text.Encoding.UTF8.GetBytes(relative);
        // A symlink entry's data is its target text, so a length mismatch rejects it before any
        // bytes are read.
        if (entry.Length != expected.Length)
        {
            return false;
        }
        using var stream = entry.Open();
        var actual = new byte[expected.Length];
        stream.ReadExactly(actual);
        return actual.AsSpan().SequenceEqual(expected);
    }

    /// <summary>
    /// Managed extraction that rejects every symlink: ValidateArchive is called without the
    /// signed-layout allowance, and the loop checks again.
    /// </summary>
    internal static void ExtractArchive(string archive, string destination)
    {
        ValidateArchive(archive, destination);
        Directory.CreateDirectory(destination);
        var destinationPrefix = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 15000 || zip.Entries.Sum(entry => entry.Length) > 4L * 1024 * 1024 * 1024)
        {
            throw new IOException("The update archive is too large.");
        }
        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destinationPrefix, entry.FullName));
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            if (!target.StartsWith(destinationPrefix, StringComparison.Ordinal) ||
                entry.FullName.Contains('\\') || mode == 0xA000)
            {
                throw new IOException("The update archive contains an unsafe path or link.");
            }
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // ExtractToFile without the overwrite flag throws if the file exists, so a duplicate
            // entry name aborts extraction.
            entry.ExtractToFile(target);
            if (!OperatingSystem.IsWindows())
            {
                // Uses the entry's low nine Unix permission bits; when they are zero, the file
                // falls back to owner read/write only.
                var permissions = (UnixFileMode)(entry.ExternalAttributes >> 16 & 0x1FF);
                File.SetUnixFileMode(target, permissions == 0 ? UnixFileMode.UserRead | UnixFileMode.UserWrite : permissions);
            }
        }
    }

    /// <summary>
    /// Expects the path returned by PrepareAsync; policy, location, upgrade and signature are
    /// checked again because the stage may have changed since.
    /// </summary>
    public async Task InstallOnExitAsync(string candidate)
    {
        policy.EnsureCanUpdate();
        var target = bundlePath?.Invoke() ?? DesktopPaths.CurrentMacBundle();
        ValidateInstallLocation(target);
        var metadata = await ReadMetadataAsync(candidate, CancellationToken.None);
        ValidateUpgrade((await ReadMetadataAsync(target, CancellationToken.None)).Version,
            metadata.Version);
        await VerifySignatureAsync(candidate, CancellationToken.None);
        var stage = new DirectoryInfo(candidate);
        // Walks up from the candidate to the first ancestor with the stage prefix; if there is
        // none, the loop stops at the root and the check below throws.
        while (stage.Parent is not null && stage.Name.StartsWith(StagePrefix, StringComparison.Ordinal) is false)
        {
            stage = stage.Parent;
        }
        if (stage.Name.StartsWith(StagePrefix, StringComparison.Ordinal) is false ||
            stage.Parent?.FullName != Directory.GetParent(target)?.FullName)
        {
            throw new IOException("The staged update is not beside the installed application.");
        }
        var backup = Path.Combine(stage.FullName, "previous.app");
        // The receipt must exist before the script starts, since the script may remove the archive
        // and a later startup uses the receipt to retry.
        await WriteCleanupReceiptAsync(stage.FullName, target, metadata.Version);
        var script = Path.Combine(stage.FullName, "install.sh");
        File.WriteAllText(script, InstallScript);
        var ready = Path.Combine(stage.FullName, "ready");
        var start = new System.Diagnostics.ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false
        };
        // The order must match the script's positional parameters: the script path first, then $1
        // pid through $8 version.
        foreach (var argument in new[]
        {
            script, Environment.ProcessId.ToString(), target, candidate,
            backup, Path.Combine(paths.LogDirectory, "update-install.log"), ready,
            policy.SigningRequirement, metadata.Version
        })
        {
            start.ArgumentList.Add(argument);
        }
        using var process = System.Diagnostics.Process.Start(start)
            ?? throw new IOException("The update installer could not start.");
        // The script creates the ready marker only after its first candidate check, so polling
        // every 50 ms for up to 10 seconds confirms it accepted the candidate.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(ready) && !process.HasExited && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }
        if (!File.Exists(ready))
        {
            // Without the marker the script is stopped and this process stays open; Discard can
            // still remove the stage because no marker exists.
            if (!process.HasExited) process.Kill();
            throw new IOException("The update installer could not prepare the replacement. HiFi Control will remain open.");
        }
    }

    /// <summary>
    /// All four fields must match exactly. The distribution default is "Development", but
    /// PrepareAsync always passes the policy channel.
    /// </summary>
    internal static void ValidateMetadata(MacPackageMetadata metadata, string version,
        string runtime, string configuration, string distribution = "Development")
    {
        if (VersionComparer.CleanVersion(metadata.Version) != VersionComparer.CleanVersion(version) ||
            metadata.Runtime != runtime || metadata.Configuration != configuration ||
            metadata.Distribution != distribution)
        {
            throw new IOException("The package version, architecture or build channel does not match this application.");
        }
    }
    /// <summary>
    /// The script logs to $5, then verifies the candidate with codesign (and with the requirement
    /// and spctl when $7 is non-empty) and checks its metadata version against $8. It touches the
    /// ready marker, then waits up to 60 one-second polls for the app's pid to exit. It verifies
    /// again, moves the old bundle to the backup, moves the candidate into place and opens it,
    /// undoing both moves if open fails. An EXIT trap puts the backup back whenever the target is
    /// missing. CRLF is normalised so /bin/sh reads plain lines.
    /// </summary>
    internal static readonly string InstallScript = """
    #!/bin/sh
    set -eu
    pid="$1"; target="$2"; candidate="$3"; backup="$4"; log="$5"; ready="$6"
    requirement="${7:-}"; version="${8:-}"
    exec >>"$log" 2>&1
    restore_if_missing() {
      if [ ! -e "$target" ] && [ -d "$backup" ]; then /bin/mv "$backup" "$target"; fi
    }
    trap restore_if_missing EXIT
    trap 'exit 1' HUP INT TERM
    verify_candidate() {
      /usr/bin/codesign --verify --deep --strict "$candidate"
      if [ -n "$requirement" ]; then
        /usr/bin/codesign --verify --strict -R "$requirement" "$candidate"
        /usr/sbin/spctl --assess --type execute "$candidate"
      fi
      if [ -n "$version" ]; then
        test "$(/usr/bin/plutil -extract Version raw -o - "$candidate/Contents/Resources/update-info.json")" = "$version"
      fi
    }
    test -d "$target"
    test -d "$candidate"
    test ! -e "$backup"
    verify_candidate
    touch "$ready"
    count=0
    while kill -0 "$pid" 2>/dev/null; do
      count=$((count + 1))
      if [ "$count" -gt 60 ]; then echo "Application did not close; update was not installed."; exit 1; fi
      sleep 1
    done
    verify_candidate
    /bin/mv "$target" "$backup"
    if ! /bin/mv "$candidate" "$target"; then /bin/mv "$backup" "$target"; exit 1; fi
    if ! /usr/bin/open -n "$target"; then
      /bin/mv "$target" "$candidate"
      /bin/mv "$backup" "$target"
      /usr/bin/open -n "$target"
      exit 1
    fi
    # The newly launched release may predate startup cleanup support.
    # Try deleting only the downloaded ZIP here; the receipt allows a later retry.
    archive="$(/usr/bin/dirname "$backup")/update.zip"
    if /bin/rm -f "$archive"; then
      echo "Removed downloaded update archive."
    else
      echo "Could not remove the download; startup cleanup can retry."
    fi
    echo "Update installed; the previous application is retained at $backup"
    """.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Uses semantic-release ordering, so for example 1.2.0 after 1.2.0-beta counts as an upgrade,
    /// while reinstalling the same version throws.
    /// </summary>
    internal static void ValidateUpgrade(string installedVersion, string updateVersion)
    {
        if (SemanticReleaseVersion.Parse(updateVersion).CompareTo(
            SemanticReleaseVersion.Parse(installedVersion)) <= 0)
        {
            throw new IOException("Only a newer version of HiFi Control can be installed as an update.");
        }
    }

    /// <summary>
    /// Paths under /Volumes/ (mounted disks) or App Translocation are rejected, since the bundle
    /// there cannot be replaced in place.
    /// </summary>
    internal static void ValidateInstallLocation(string target)
    {
        if (target.StartsWith("/Volumes/", StringComparison.Ordinal) ||
            target.Contains("/AppTranslocation/", StringComparison.Ordinal))
        {
            throw new IOException("Move HiFi Control to Applications and open it there before updating.");
        }
    }

    /// <summary>
    /// Malformed JSON surfaces as JsonException; a literal null document becomes IOException.
    /// </summary>
    private static async Task<MacPackageMetadata> ReadMetadataAsync(string app,
        CancellationToken token)
    {
        var json = await File.ReadAllTextAsync(Path.Combine(app, "Contents",
            "Resources", "update-info.json"), token);
        return JsonSerializer.Deserialize<MacPackageMetadata>(json)
            ?? throw new IOException("The update package metadata is missing.");
    }

    /// <summary>
    /// A deep strict codesign check always runs; the designated-requirement and Gatekeeper
    /// assessments run only when the policy requires notarization.
    /// </summary>
    private async Task VerifySignatureAsync(string candidate, CancellationToken token)
    {
        await RunAsync("/usr/bin/codesign", ["--verify", "--deep",
            "--strict", candidate], token);
        if (policy.RequiresNotarization is false) return;
        await RunAsync("/usr/bin/codesign", ["--verify", "--strict",
            "-R", policy.SigningRequirement, candidate], token);
        await RunAsync("/usr/sbin/spctl", ["--assess", "--type", "execute", candidate],
            token);
    }

    // The optional redirect hop must remain HTTPS and never carries credentials.
    private async Task<HttpResponseMessage> DownloadResponse(Uri uri,
        CancellationToken token)
    {
        // Allows at most six requests, the original plus five redirects. Every hop is rechecked
        // for HTTPS and for the absence of user info.
        for (var redirect = 0; redirect < 6; redirect++)
        {
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new IOException("Update downloads must use HTTPS.");
            }
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is >= 300 and < 400 &&
                response.Headers.Location is { } next)
            {
                // A relative Location is resolved against the current URI before the next request.
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                response.Dispose();
                continue;
            }
            return response;
        }
        throw new IOException("The update download redirected too many times.");
    }

    public void Discard(string? candidate)
    {
        // A null candidate means nothing was prepared.
        if (candidate is null) return;
        try
        {
            var platformBundle = bundlePath?.Invoke() ?? DesktopPaths.CurrentMacBundle();
            var siblings = Directory.GetParent(platformBundle)!.FullName;
            var stage = new DirectoryInfo(candidate);
            while (stage.Parent is not null &&
                stage.Name.StartsWith(StagePrefix, StringComparison.Ordinal) is false)
            {
                stage = stage.Parent;
            }
            // Deletes only a well-formed stage directly beside the bundle; a stage with the ready
            // marker belongs to the running script and is kept.
            if (stage.Parent?.FullName != siblings || !IsUpdateStage(stage) ||
                File.Exists(Path.Combine(stage.FullName, "ready"))) return;
            if (stage.Exists) stage.Delete(recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(exception, "Could not remove an uninstalled update at {Candidate}",
                candidate);
        }
    }

    // The receipt lives inside the stage and is written before the installer
    // script starts.
    internal static async Task WriteCleanupReceiptAsync(string stage, string target,
        string version)
    {
        var path = Path.Combine(stage, CleanupReceiptFile);
        // The full target path is stored so CleanupPendingDownloads can compare it with its own
        // GetFullPath result.
        var json = JsonSerializer.Serialize(
            new MacUpdateCleanupReceipt(Path.GetFullPath(target), version));
        await File.WriteAllTextAsync(path, json);
    }

    // Startup sweep; the file work runs on the thread pool.
    public async Task CleanupPendingDownloadsAsync()
    {
        // Skipped when updates are unsupported; read or parse failures are logged and left for the
        // next startup.
        if (!SupportsInstallation) return;
        try
        {
            var target = bundlePath?.Invoke() ?? DesktopPaths.CurrentMacBundle();
            var installed = await ReadMetadataAsync(target, CancellationToken.None);
            await Task.Run(() => CleanupPendingDownloads(target, installed.Version, log));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException)
        {
            log.LogWarning(exception, "Could not clean up downloaded Mac updates; will retry on the next startup.");
        }
    }

    // Only the normal ZIP download, and only for the already-installed version,
    // so this guarantees the update was actually installed first.
    internal static void CleanupPendingDownloads(string target, string currentVersion,
        ILogger log)
    {
        // Each stage beside the bundle is handled on its own, so one bad stage is logged and the
        // loop moves on to the next.
        var fullTarget = Path.GetFullPath(target);
        var siblings = Directory.GetParent(fullTarget)!.FullName;
        foreach (var stagePath in Directory.EnumerateDirectories(siblings, StagePrefix + "*"))
        {
            try
            {
                var stage = new DirectoryInfo(stagePath);
                if (!IsUpdateStage(stage)) continue;
                var receiptPath = Path.Combine(stage.FullName, CleanupReceiptFile);
                if (!File.Exists(receiptPath) || IsLink(receiptPath)) continue;
                var receipt = JsonSerializer.Deserialize<MacUpdateCleanupReceipt>(File.ReadAllText(receiptPath));
                // The receipt's target and version must equal the running bundle's, which shows
                // this stage's update is the one now running.
                if (receipt?.TargetBundle != fullTarget ||
                    receipt.Version != currentVersion) continue;
                var archive = Path.Combine(stage.FullName, "update.zip");
                if (IsLink(archive)) continue;
                // File.Delete does not throw for a missing file, so an archive the script already
                // removed still lets the receipt be deleted; the rest of the stage, including
                // previous.app, stays.
                File.Delete(archive);
                File.Delete(receiptPath);
                log.LogInformation("Removed downloaded update archive {Archive}", archive);
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or JsonException)
            {
                log.LogWarning(exception, "Could not clean up downloaded update at {Stage}; will retry on the next startup.", stagePath);
            }
        }
    }

    /// <summary>
    /// Requires the exact prefix-plus-32-hex name and a real directory, so a symlinked or renamed
    /// folder is ignored.
    /// </summary>
    static bool IsUpdateStage(DirectoryInfo directory) =>
        directory.Name.StartsWith(StagePrefix, StringComparison.Ordinal) &&
        Guid.TryParseExact(directory.Name[StagePrefix.Length..], "N", out _) &&
        IsLink(directory.FullName) is false;

    /// <summary>
    /// For an existing path the reparse-point attribute marks a link; otherwise LinkTarget can
    /// still reveal a link whose target is missing.
    /// </summary>
    static bool IsLink(string path) =>
        (File.Exists(path) || Directory.Exists(path))
            ? (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
            : new FileInfo(path).LinkTarget is not null;

    private static async Task<string> RunAsync(string executable, string[] arguments,
        CancellationToken token)
    {
        var start = new System.Diagnostics.ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)
            ?? throw new IOException("The update could not be verified.");
        // Both pipes are read while the process runs so a full output buffer cannot stall it
        // before it exits.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch
        {
            // On cancellation or a failed wait, the child is killed before the exception
            // propagates.
            if (!process.HasExited) process.Kill();
            throw;
        }
        // A nonzero exit turns the tool's stderr text into the exception message; otherwise stdout
        // is returned untrimmed.
        if (process.ExitCode != 0)
        {
            var detail = await error;
            throw new IOException($"The update verification failed: {detail}");
        }
        return await output;
    }
}
