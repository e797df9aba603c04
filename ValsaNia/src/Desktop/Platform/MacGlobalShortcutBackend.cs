/*
 * Registers system-wide hot keys through the Carbon event API and runs the callback supplied for
 * each one when it fires. Register checks the gesture and installs one application-level event
 * handler on first use. It then maps the modifiers to Carbon bits and stores the returned hot-key
 * reference under a fresh id. HandleEvent reads the id from each event and looks it up in the
 * shared registrations dictionary, and Registration.Dispose removes that entry and unregisters the
 * hot key. Single-character key names are resolved against the active keyboard layout; other names
 * use a fixed table.
 */
using System.Runtime.InteropServices;
using ValsaNia.Contracts.Features.Hotkeys;

namespace ValsaNia.Desktop.Platform;

internal sealed class MacGlobalShortcutBackend : IGlobalShortcutBackend, IDisposable
{
    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    /// <summary>
    /// Every hot key is registered with this value, and HandleEvent ignores events carrying a
    /// different one.
    /// </summary>
    private const uint Signature = 0x48494649; // HIFI

    /// <summary>
    /// Kept in a field so the delegate given to InstallEventHandler stays reachable; a temporary
    /// delegate could be collected while native code still holds its function pointer.
    /// </summary>
    private readonly EventHandlerCallback callback;
    /// <summary>
    /// Keyed by the id sent with each hot key, this is the only link from a native event to its
    /// managed callback.
    /// </summary>
    private readonly Dictionary<uint, Registration> registrations = [];
    /// <summary>
    /// Zero means no handler is installed yet; Register installs it lazily and Dispose removes it.
    /// </summary>
    private nint handler;
    /// <summary>
    /// Pre-incremented, so the first id is 1; ids are never reused, even when RegisterEventHotKey
    /// fails after the increment.
    /// </summary>
    private uint nextId;
    private bool disposed;

    public MacGlobalShortcutBackend()
    {
        callback = HandleEvent;
    }

    public IDisposable Register(ShortcutGesture gesture, Action pressed)
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(MacGlobalShortcutBackend));
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Global shortcuts are available in the Mac application.");
        if (!TryGetKeyCode(gesture.Key, out var keyCode))
            throw new ArgumentException("Choose a supported shortcut key.");
        if (gesture.Modifiers == ShortcutModifiers.None)
            throw new ArgumentException("Choose at least one modifier key.");

        // One handler serves all hot keys; it is installed on the first registration and kept for
        // later ones.
        if (handler == 0)
        {
            var type = new EventType { Class = 0x6B657962, Kind = 6 }; // keyboard, hot key released
            Check(InstallEventHandler(GetApplicationEventTarget(), callback, 1, ref type, 0, out handler));
        }

        var id = ++nextId;
        // Each modifier flag sets its own bit and the results are OR-ed, so Command plus Shift
        // gives 0x100 | 0x200 = 0x300.
        uint modifiers =
            ((gesture.Modifiers & ShortcutModifiers.Command) != 0 ? 1u << 8 : 0)
            | ((gesture.Modifiers & ShortcutModifiers.Shift) != 0 ? 1u << 9 : 0)
            | ((gesture.Modifiers & ShortcutModifiers.Alt) != 0 ? 1u << 11 : 0)
            | ((gesture.Modifiers & ShortcutModifiers.Control) != 0 ? 1u << 12 : 0);
        // The signature and id come back in the fired event, which is how HandleEvent finds this
        // registration; a nonzero status throws before the dictionary is touched, so a failed call
        // leaves no entry.
        Check(RegisterEventHotKey(
            keyCode,
            modifiers,
            new HotKeyId { Signature = Signature, Id = id },
            GetApplicationEventTarget(),
            0,
            out var reference));
        var registration = new Registration(this, id, reference, pressed);
        registrations.Add(id, registration);
        return registration;
    }

    private int HandleEvent(nint next, nint incoming, nint data)
    {
        // Size 8 matches HotKeyId's two 32-bit fields; a failed read, a foreign signature or an id
        // already disposed all report not-handled so other handlers can take the event.
        if (GetEventParameter(incoming, 0x2D2D2D2D, 0x686B6964, 0, 8, 0, out var id) != 0
            || id.Signature != Signature
            || !registrations.TryGetValue(id.Id, out var registration))
        {
            return -9874; // eventNotHandledErr
        }

        try { registration.Pressed(); }
        catch { /* A UI rejection must not destabilize the native event callback. */ }
        // Zero reports the event as handled, even when the callback threw.
        return 0;
    }

    /// <summary>
    /// Shared by handler installation and hot-key registration, so either failure surfaces as the
    /// same exception carrying the native status.
    /// </summary>
    private static void Check(int status)
    {
        if (status != 0)
            throw new InvalidOperationException($"This shortcut could not be registered (macOS {status}). It may already be used by macOS or another application. Choose another combination.");
    }

    public void Dispose()
    {
        // Setting disposed first makes repeated Dispose calls no-ops and makes later Register
        // calls throw.
        if (disposed) return;
        disposed = true;
        // Copied to an array because each Registration.Dispose removes itself from the dictionary
        // being enumerated; hot keys are unregistered before the handler is removed.
        foreach (var registration in registrations.Values.ToArray()) registration.Dispose();
        if (handler != 0)
        {
            RemoveEventHandler(handler);
            handler = 0;
        }
    }

    /// <summary>
    /// On macOS a one-character name is matched against the current layout, so a letter maps to
    /// whichever physical key produces it. Longer names such as "Space" or "F5", and all names on
    /// other systems, use KeyCodes. A single character the layout cannot produce returns false
    /// without consulting the table.
    /// </summary>
    internal static bool TryGetKeyCode(string name, out uint code)
    {
        if (OperatingSystem.IsMacOS() && name.Length == 1)
        {
            var layout = TISCopyCurrentKeyboardLayoutInputSource();
            try
            {
                // The property key is a data symbol, so its address is looked up and the pointer
                // stored there is read; the library handle is freed whether or not the lookup
                // succeeds.
                var keys = NativeLibrary.Load(Carbon);
                nint property;
                try { property = Marshal.ReadIntPtr(NativeLibrary.GetExport(keys, "kTISPropertyUnicodeKeyLayoutData")); }
                finally { NativeLibrary.Free(keys); }
                // With no layout source or no Unicode layout data, the scan is skipped and false
                // is returned.
                var propertyData = layout == 0 ? 0 : TISGetInputSourceProperty(layout, property);
                if (propertyData != 0)
                {
                    var bytes = CFDataGetBytePtr(propertyData);
                    // Virtual keys 0–127 are translated with no modifiers. The first one yielding
                    // exactly one UTF-16 unit equal to name[0], ignoring case, wins, so "q" and
                    // "Q" resolve to the same key.
                    for (ushort virtualKey = 0; virtualKey < 128; virtualKey++)
                    {
                        // Dead-key state is reset per key so one key's translation cannot affect
                        // the next.
                        uint dead = 0;
                        var buffer = new ushort[4];
                        if (UCKeyTranslate(bytes, virtualKey, 3, 0, LMGetKbdType(), 1, ref dead, (nuint)buffer.Length,
                            out var length, buffer) == 0
                            && length == 1
                            && char.ToUpperInvariant((char)buffer[0]) == char.ToUpperInvariant(name[0]))
                        {
                            code = virtualKey;
                            return true;
                        }
                    }
                }
                code = 0;
                return false;
            }
            finally
            {
                // The copied layout source is owned here under the Core Foundation copy rule and
                // released on every path; the property data is only borrowed and is not released.
                if (layout != 0) CFRelease(layout);
            }
        }
        return KeyCodes.TryGetValue(name, out code);
    }

    /// <summary>
    /// Lookups are case-sensitive, so "space" is never found, and a lowercase letter resolves only
    /// through the layout scan on macOS.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, uint> KeyCodes = new Dictionary<string, uint>(StringComparer.Ordinal)
    {
        ["A"] = 0, ["S"] = 1, ["D"] = 2, ["F"] = 3, ["H"] = 4, ["G"] = 5, ["Z"] = 6, ["X"] = 7,
        ["C"] = 8, ["V"] = 9, ["B"] = 11, ["Q"] = 12, ["W"] = 13, ["E"] = 14, ["R"] = 15,
        ["Y"] = 16, ["T"] = 17, ["1"] = 18, ["2"] = 19, ["3"] = 20, ["4"] = 21, ["6"] = 22,
        ["5"] = 23, ["9"] = 25, ["7"] = 26, ["8"] = 28, ["0"] = 29, ["O"] = 31, ["U"] = 32,
        ["I"] = 34, ["P"] = 35, ["L"] = 37, ["J"] = 38, ["K"] = 40, ["N"] = 45, ["M"] = 46,
        ["Space"] = 49, ["F1"] = 122, ["F2"] = 120, ["F3"] = 99, ["F4"] = 118, ["F5"] = 96,
        ["F6"] = 97, ["F7"] = 98, ["F8"] = 100, ["F9"] = 101, ["F10"] = 109, ["F11"] = 103,
        ["F12"] = 111, ["Left"] = 123, ["Right"] = 124, ["Down"] = 125, ["Up"] = 126,
    };

    /// <summary>
    /// Remove succeeds only once, so a second Dispose, or one after the owner's Dispose, does not
    /// unregister the same reference again.
    /// </summary>
    private sealed class Registration(MacGlobalShortcutBackend owner, uint id, nint reference, Action pressed) : IDisposable
    {
        public Action Pressed { get; } = pressed;

        public void Dispose()
        {
            if (owner.registrations.Remove(id))
                UnregisterEventHotKey(reference);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventHandlerCallback(nint next, nint incoming, nint data);

    [DllImport(Carbon)] private static extern nint TISCopyCurrentKeyboardLayoutInputSource();
    [DllImport(Carbon)] private static extern nint TISGetInputSourceProperty(nint source, nint property);
    [DllImport(Carbon)] private static extern byte LMGetKbdType();
    [DllImport(Carbon)]
    private static extern int UCKeyTranslate(nint layout, ushort key, ushort action, uint modifiers,
        uint keyboardType, uint options, ref uint deadKey, nuint maximum, out nuint actual, [Out] ushort[] characters);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern nint CFDataGetBytePtr(nint data);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern void CFRelease(nint value);

    [DllImport(Carbon)] private static extern nint GetApplicationEventTarget();
    [DllImport(Carbon)] private static extern int InstallEventHandler(
        nint target, EventHandlerCallback handler, uint count, ref EventType type,
        nint data, out nint reference);
    [DllImport(Carbon)] private static extern int RegisterEventHotKey(
        uint key, uint modifiers, HotKeyId id, nint target, uint options, out nint reference);
    [DllImport(Carbon)] private static extern int UnregisterEventHotKey(nint reference);
    [DllImport(Carbon)] private static extern int RemoveEventHandler(nint reference);
    [DllImport(Carbon)] private static extern int GetEventParameter(
        nint incoming, uint name, uint type, nint actualType, uint size,
        nint actualSize, out HotKeyId data);

    private struct EventType
    {
        public uint Class;
        public uint Kind;
    }

    /// <summary>
    /// Passed by value to RegisterEventHotKey and read back in HandleEvent; Id is the registrations
    /// key.
    /// </summary>
    private struct HotKeyId
    {
        public uint Signature;
        public uint Id;
    }
}
