/*
 * Controls and watches the TIDAL desktop app on macOS through the Accessibility API by reading and
 * pressing items in its menu bar. A timer polls the bridge every two seconds and caches the result
 * as a TidalPlaybackState. It raises SessionAvailabilityChanged only when availability flips.
 * Playback commands run the bridge action on the thread pool and then poll once more so the cache
 * catches up. The bridge finds the app by process name, walks its menu bar with a bounded
 * depth-first search and wraps each Core Foundation object it owns so the object is released on
 * dispose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Platform;

/// <summary>
/// Playing is null when the play state could not be read. A session counts as available only if the
/// app is running and that state is known; for example, (true, null) means running but unavailable.
/// </summary>
internal sealed record TidalPlaybackState(bool Running, bool? Playing)
{
    public bool Available => Running && Playing is not null;
}

internal sealed class MacTidalDesktopApplicationService : ITidalDesktopApplicationService, IDisposable
{
    private readonly ITidalPlaybackBridge bridge;
    private readonly Timer timer;
    /// <summary>
    /// Holds 1 while a Refresh is in progress, so timer ticks and command follow-ups never poll the
    /// bridge at the same time.
    /// </summary>
    private int polling;
    private bool disposed;
    /// <summary>
    /// Holds the last polled result and starts as not running; the status properties and IsPlaying
    /// read it without waiting for a new poll.
    /// </summary>
    private TidalPlaybackState state = new(false, null);

    public MacTidalDesktopApplicationService()
        : this(new TidalAccessibilityBridge())
    {
    }

    internal MacTidalDesktopApplicationService(ITidalPlaybackBridge bridge)
    {
        this.bridge = bridge;
        // The first poll runs at once on a thread-pool thread, then every two seconds until
        // Dispose.
        timer = new Timer(_ => Refresh(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public bool SupportsTrackInformation => false;

    /// <summary>
    /// Checks only for the app bundle in the system Applications folder and in the user's own
    /// Applications folder, and is false on any other OS.
    /// </summary>
    public bool IsTidalDesktopInstalled => OperatingSystem.IsMacOS()
        && (Directory.Exists("/Applications/TIDAL.app") || Directory.Exists(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Applications/TIDAL.app")));

    public bool IsTidalDesktopRunning => state.Running;

    public bool IsTidalSessionAvailable => state.Available;

    public event EventHandler<TidalSessionAvailabilityChangedEventArgs>? SessionAvailabilityChanged;

    /// <summary>
    /// Subscriptions are discarded and the event is never raised, which matches
    /// SupportsTrackInformation being false.
    /// </summary>
    public event EventHandler<CurrentTrackInfo>? CurrentTrackChanged
    {
        add { }
        remove { }
    }

    private void Refresh()
    {
        // A caller that finds a poll already running returns at once instead of waiting, so it
        // relies on that running poll's result.
        if (disposed || Interlocked.Exchange(ref polling, 1) != 0)
            return;
        try
        {
            var next = bridge.ReadState();
            // A dispose during the bridge call stops the result from being stored or announced.
            if (disposed)
                return;
            var previous = state;
            state = next;
            // The event fires only when availability changes; for example, (true, null) to (true,
            // false) raises it with true, while (true, false) to (true, true) does not.
            if (previous.Available != next.Available)
                SessionAvailabilityChanged?.Invoke(this, new TidalSessionAvailabilityChangedEventArgs(next.Available));
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // Only these two exception types are absorbed, and the cache then reports the app as
            // not running.
            state = new TidalPlaybackState(false, null);
        }
        finally
        {
            // The flag is released in finally so a failed poll does not block all later ones.
            Volatile.Write(ref polling, 0);
        }
    }

    public Task StartTidal()
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("TIDAL desktop controls require macOS.");
        // Launches the app by name through open and returns without waiting for it to finish
        // starting.
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/open")
        {
            UseShellExecute = false,
            ArgumentList = { "-a", "TIDAL" }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws once disposed. After the bridge acts, a fresh poll runs so IsPlaying and availability
    /// reflect the command.
    /// </summary>
    private async Task Execute(TidalPlaybackAction action)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await Task.Run(() => bridge.Execute(action));
        await Task.Run(Refresh);
    }

    public Task SendPlayCommand() => Execute(TidalPlaybackAction.Play);

    public Task SendPauseCommand() => Execute(TidalPlaybackAction.Pause);

    /// <summary>
    /// Stop has no separate menu item here, so it is sent as a pause.
    /// </summary>
    public Task SendStopCommand() => SendPauseCommand();

    public Task SendNextTrackCommand() => Execute(TidalPlaybackAction.Next);

    public Task SendPreviousTrackCommand() => Execute(TidalPlaybackAction.Previous);

    /// <summary>
    /// Returns the cached value, which may lag the app by about one polling interval.
    /// </summary>
    public Task<bool?> IsPlaying() => Task.FromResult(state.Playing);

    public Task<int?> GetPositionInSeconds() => Task.FromResult<int?>(null);

    public Task<CurrentTrackInfo?> GetCurrentTrack() => Task.FromResult<CurrentTrackInfo?>(null);

    public Task SeekTo(int positionInSeconds) => throw new NotSupportedException("Seeking in the TIDAL desktop app is not available on macOS.");

    public void Dispose()
    {
        disposed = true;
        timer.Dispose();
    }
}

/// <summary>
/// Reads and drives TIDAL by its English menu titles; every public method returns or throws without
/// keeping any native object.
/// </summary>
internal sealed class TidalAccessibilityBridge : ITidalPlaybackBridge
{
    private const string Accessibility = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Reports whether this process has been granted Accessibility access; the code checks this
    /// before reading or pressing menu items.
    /// </summary>
    [DllImport(Accessibility)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    [DllImport(Accessibility)]
    private static extern nint AXUIElementCreateApplication(int pid);

    [DllImport(Accessibility)]
    private static extern int AXUIElementSetMessagingTimeout(nint element, float timeout);

    [DllImport(Accessibility)]
    private static extern int AXUIElementCopyAttributeValue(
        nint element,
        nint attribute,
        out nint value);

    [DllImport(Accessibility)]
    private static extern int AXUIElementPerformAction(nint element, nint action);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringCreateWithCString(
        nint allocator,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
        uint encoding);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(
        nint value,
        StringBuilder buffer,
        nint size,
        uint encoding);

    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(nint value);

    [DllImport(CoreFoundation)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern nuint CFArrayGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern nuint CFBooleanGetTypeID();

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(nint value);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint value);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint value, nint index);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// There are three outcomes. Off macOS or with no TIDAL process it reports not running. Without
    /// Accessibility access it reports running with unknown state. Otherwise the first enabled Play
    /// or Pause menu item decides, and an enabled Pause means playback is on.
    /// </summary>
    public TidalPlaybackState ReadState()
    {
        if (!OperatingSystem.IsMacOS())
            return new TidalPlaybackState(false, null);
        var pid = FindTidalProcess();
        if (pid is null)
            return new TidalPlaybackState(false, null);
        if (!AXIsProcessTrusted())
            return new TidalPlaybackState(true, null);
        using var app = new OwnedCf(AXUIElementCreateApplication(pid.Value));
        // Limits each Accessibility request to this app to half a second, so a hung app cannot
        // stall the poll for long.
        _ = AXUIElementSetMessagingTimeout(app.Value, .5f);
        bool? playing = null;
        VisitMenu(app.Value, (element, title) =>
        {
            if (title is not ("Play" or "Pause") || !IsEnabled(element))
                return false;
            playing = title == "Pause";
            return true;
        });
        return new TidalPlaybackState(true, playing);
    }

    public void Execute(TidalPlaybackAction action)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("TIDAL desktop controls require macOS.");
        if (!AXIsProcessTrusted())
            throw new InvalidOperationException("Allow HiFi Control in System Settings → Privacy & Security → Accessibility to control TIDAL.");
        var pid = FindTidalProcess() ?? throw new InvalidOperationException("Open TIDAL and start a track first.");
        using var app = new OwnedCf(AXUIElementCreateApplication(pid));
        _ = AXUIElementSetMessagingTimeout(app.Value, .5f);
        var invoked = VisitMenu(app.Value, (element, title) =>
        {
            if (!IsEnabled(element))
                return false;
            // If the opposite title is enabled, the app is already in the requested state, so the
            // search stops as a success without pressing anything.
            if ((action == TidalPlaybackAction.Play && title == "Pause")
                || (action == TidalPlaybackAction.Pause && title == "Play"))
                return true;
            // For example, for Next the search skips an enabled Play item and then presses the
            // first enabled item titled Next or Next Track.
            var matches = action switch
            {
                TidalPlaybackAction.Play => title == "Play",
                TidalPlaybackAction.Pause => title == "Pause",
                TidalPlaybackAction.Next => title is "Next" or "Next Track",
                TidalPlaybackAction.Previous => title is "Previous" or "Previous Track",
                _ => false
            };
            if (!matches)
                return false;
            using var press = String("AXPress");
            // A nonzero result is an Accessibility error and stops the search with an exception.
            if (AXUIElementPerformAction(element, press.Value) != 0)
                throw new InvalidOperationException("TIDAL could not accept the playback command.");
            return true;
        });
        // Reached when no enabled matching item was found within the search limits.
        if (!invoked)
            throw new InvalidOperationException("TIDAL's playback menu is unavailable. Open TIDAL, use its English interface and start a track.");
    }

    /// <summary>
    /// Takes the first process named TIDAL and keeps only its id; all returned Process objects are
    /// disposed.
    /// </summary>
    private static int? FindTidalProcess()
    {
        var processes = Process.GetProcessesByName("TIDAL");
        try
        {
            return processes.FirstOrDefault()?.Id;
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// The menu bar is the root, and one budget of 256 elements is shared across the whole walk.
    /// </summary>
    private static bool VisitMenu(nint app, Func<nint, string, bool> visitor)
    {
        using var menu = Attribute(app, "AXMenuBar");
        if (menu.Value == IntPtr.Zero)
            return false;
        var remaining = 256;
        return Visit(menu.Value, 0, ref remaining, visitor);
    }

    private static bool Visit(nint element, int depth, ref int remaining, Func<nint, string, bool> visitor)
    {
        // Elements more than five levels below the menu bar are skipped without using the budget;
        // every other visit uses one unit, so at most 256 elements are inspected.
        if (depth > 5 || remaining-- <= 0)
            return false;
        using (var role = Attribute(element, "AXRole"))
        {
            // Only menu items reach the visitor; elements with other roles are only searched
            // through.
            if (Text(role.Value) == "AXMenuItem")
            {
                using var title = Attribute(element, "AXTitle");
                if (visitor(element, Text(title.Value)))
                    return true;
            }
        }
        // Children taken from the array are borrowed, not owned, so only the array itself is
        // released, after the loop is done with them.
        using var children = Attribute(element, "AXChildren");
        if (children.Value == IntPtr.Zero || CFGetTypeID(children.Value) != CFArrayGetTypeID())
            return false;
        for (nint index = 0; index < CFArrayGetCount(children.Value); index++)
            if (Visit(CFArrayGetValueAtIndex(children.Value, index), depth + 1, ref remaining, visitor))
                return true;
        return false;
    }

    /// <summary>
    /// A missing or non-boolean AXEnabled value counts as disabled.
    /// </summary>
    private static bool IsEnabled(nint element)
    {
        using var value = Attribute(element, "AXEnabled");
        return value.Value != IntPtr.Zero
            && CFGetTypeID(value.Value) == CFBooleanGetTypeID()
            && CFBooleanGetValue(value.Value);
    }

    private static OwnedCf Attribute(nint element, string name)
    {
        using var attribute = String(name);
        // The status code is ignored, and callers treat a zero value as a missing attribute. The
        // copied value belongs to the caller, so it is wrapped for release.
        _ = AXUIElementCopyAttributeValue(element, attribute.Value, out var value);
        return new OwnedCf(value);
    }

    /// <summary>
    /// Creates an owned CF string from the text, used as an attribute or action name.
    /// </summary>
    private static OwnedCf String(string text) => new(CFStringCreateWithCString(IntPtr.Zero, text, 0x08000100));

    private static string Text(nint value)
    {
        // Anything that is not a CF string, including a missing value, becomes an empty string,
        // which matches no menu title.
        if (value == IntPtr.Zero || CFGetTypeID(value) != CFStringGetTypeID())
            return "";
        var buffer = new StringBuilder(512);
        // If conversion fails, for example because the text does not fit the 512-sized buffer, the
        // result is an empty string.
        return CFStringGetCString(value, buffer, buffer.Capacity, 0x08000100) ? buffer.ToString() : "";
    }

    /// <summary>
    /// Wraps one owned reference and releases it on Dispose. Zero is allowed, so failed lookups can
    /// be wrapped the same way.
    /// </summary>
    private sealed class OwnedCf(nint value) : IDisposable
    {
        public nint Value => value;
        public void Dispose()
        {
            if (value != IntPtr.Zero)
                CFRelease(value);
        }
    }
}
