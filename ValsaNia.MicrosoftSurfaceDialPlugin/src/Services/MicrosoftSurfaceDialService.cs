/*
 * Reads Surface Dial input through the Win32 Raw Input API and raises it as .NET events. When the
 * main window loads, the service hooks the window's message procedure and enumerates HID devices
 * to set the detected flag. It then registers the window for two dial usage pairs. Each WM_INPUT
 * block is copied out of native memory, and its leading report is parsed for a button bit and a
 * signed rotation. These become DialButtonChanged, DialClicked and DialRotated. StatusChanged
 * fires after enumeration, after registration and on the first detecting input. Dispose removes
 * the hook and the registrations.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Services;

/// <summary>
/// Signed rotation from one HID report, passed on unscaled.
/// </summary>
public class DialRotatedEventArgs : EventArgs
{
    public int RotationDelta { get; init; }
}

/// <summary>
/// Carries the new button state; raised only when it differs from the previous report.
/// </summary>
public class DialButtonEventArgs : EventArgs
{
    public bool IsPressed { get; init; }
}

internal class MicrosoftSurfaceDialService : IMicrosoftSurfaceDialService
{
    // Raw Input API constants
    private const int WM_INPUT = 0x00FF;
    /// <summary>
    /// Makes GetRawInputData return the whole RAWINPUT block, header plus data, rather than the
    /// header alone.
    /// </summary>
    private const int RID_INPUT = 0x10000003;
    /// <summary>
    /// Lets the window receive dial input even when it is not in the foreground.
    /// </summary>
    private const int RIDEV_INPUTSINK = 0x00000100;
    /// <summary>
    /// Asks Windows for device arrival and removal messages; WndProc acts only on WM_INPUT.
    /// </summary>
    private const int RIDEV_DEVNOTIFY = 0x00002000;
    /// <summary>
    /// Used only in Dispose; Windows requires a zero target window when removing a registration.
    /// </summary>
    private const int RIDEV_REMOVE = 0x00000001;
    /// <summary>
    /// dwType value for HID devices; keyboard and mouse entries carry other values and are skipped.
    /// </summary>
    private const int RIM_TYPEHID = 0x00000002;

    // HID Usage for Surface Dial
    private const ushort HID_USAGE_PAGE_GENERIC_DESKTOP = 0x01;
    private const ushort HID_USAGE_SYSTEM_MULTI_AXIS_CONTROLLER = 0x0E;
    private const ushort HID_USAGE_PAGE_DIGITIZER = 0x0D;
    /// <summary>
    /// Both pairs use usage 0x0E, so only the usage page tells them apart.
    /// </summary>
    private const ushort HID_USAGE_RADIAL_CONTROLLER = 0x0E;

    // Device information constants
    private const uint RIDI_DEVICENAME = 0x20000007;
    /// <summary>
    /// Asks GetRawInputDeviceInfo for an RID_DEVICE_INFO structure.
    /// </summary>
    private const uint RIDI_DEVICEINFO = 0x2000000B;

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RAWINPUTDEVICELIST
    {
        public IntPtr hDevice;
        public uint dwType;
    }

    /// <summary>
    /// The handle fields follow pointer size, so Marshal.SizeOf gives 24 bytes in a 64-bit process
    /// and 16 in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    /// <summary>
    /// Declares only the two counts; the dwCount reports of dwSizeHid bytes each follow in memory
    /// and are read by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWHID
    {
        public uint dwSizeHid;
        public uint dwCount;
    }

    /// <summary>
    /// Fixed at 32 bytes, the native size including the largest union member, so cbSize passes the
    /// API's size check though only the HID member is declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct RID_DEVICE_INFO
    {
        [FieldOffset(0)] public uint cbSize;
        [FieldOffset(4)] public uint dwType;
        /// <summary>
        /// The native union starts at byte 8, after cbSize and dwType.
        /// </summary>
        [FieldOffset(8)] public RID_DEVICE_INFO_HID hid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RID_DEVICE_INFO_HID
    {
        public uint dwVendorId;
        public uint dwProductId;
        public uint dwVersionNumber;
        public ushort usUsagePage;
        public ushort usUsage;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] RAWINPUTDEVICE[] pRawInputDevices,
        uint uiNumDevices,
        uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(
        IntPtr hRawInput,
        uint uiCommand,
        IntPtr pData,
        ref uint pcbSize,
        uint cbSizeHeader);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(
        [Out] RAWINPUTDEVICELIST[]? pRawInputDeviceList,
        ref uint puiNumDevices,
        uint cbSize);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern uint GetRawInputDeviceInfo(
        IntPtr hDevice,
        uint uiCommand,
        IntPtr pData,
        ref uint pcbSize);

    private IntPtr _hwnd;
    private HwndSource? _hwndSource;
    private bool _isDisposed;
    /// <summary>
    /// Button state from the previous report; events fire only when a new report differs from it.
    /// </summary>
    private bool _buttonWasPressed;
    /// <summary>
    /// True once either registration call succeeds; Dispose unregisters only then.
    /// </summary>
    private bool _isRegistered;
    /// <summary>
    /// Set by enumeration or by the first button change or nonzero rotation, and never reset to
    /// false.
    /// </summary>
    private bool _isDialDetected;

    public event EventHandler<DialRotatedEventArgs>? DialRotated;
    public event EventHandler<DialButtonEventArgs>? DialButtonChanged;
    public event EventHandler DialClicked;
    public event EventHandler? StatusChanged;

    public bool IsDialDetected => _isDialDetected;
    public bool IsRegistered => _isRegistered;

    /// <summary>
    /// Nothing is hooked or registered until Loaded supplies the window, whose handle both steps
    /// need.
    /// </summary>
    public MicrosoftSurfaceDialService(IMainWindowStub mainWindowStub)
    {
        mainWindowStub.Loaded += OnMainWindowLoaded;
    }

    private void OnMainWindowLoaded(System.Windows.Window mainWindow)
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
        // Without a handle there is no window to receive WM_INPUT, so detection and registration
        // are skipped.
        if (_hwnd == IntPtr.Zero)
            return;
        _hwndSource = HwndSource.FromHwnd(_hwnd);
        // The hook is added before registering so the first WM_INPUT after registration reaches
        // WndProc.
        _hwndSource?.AddHook(WndProc);
        ListHidDevices();
        RegisterForSurfaceDialInput();
    }

    private void ListHidDevices()
    {
        uint deviceCount = 0;
        uint structSize = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();

        // Get number of devices
        if (GetRawInputDeviceList(null, ref deviceCount, structSize) != 0)
            return;

        // The count query returns 0 on success; a failed query or zero devices ends early, and
        // both exits skip StatusChanged.
        if (deviceCount == 0)
            return;

        RAWINPUTDEVICELIST[] deviceList = new RAWINPUTDEVICELIST[deviceCount];
        // The second call fills the array; uint.MaxValue is the API's error result, for example
        // when a device appears between the two calls.
        if (GetRawInputDeviceList(deviceList, ref deviceCount, structSize) == uint.MaxValue)
            return;

        foreach (RAWINPUTDEVICELIST device in deviceList)
        {
            if (device.dwType != RIM_TYPEHID)
                continue;

            // Get device info
            RID_DEVICE_INFO deviceInfo = new RID_DEVICE_INFO();
            // cbSize must hold the structure size before the call, so the struct is copied into
            // the native buffer first.
            deviceInfo.cbSize = (uint)Marshal.SizeOf<RID_DEVICE_INFO>();
            uint deviceInfoSize = deviceInfo.cbSize;

            IntPtr ptr = Marshal.AllocHGlobal((int)deviceInfoSize);
            try
            {
                Marshal.StructureToPtr(deviceInfo, ptr, false);
                // A zero result leaves the device unchecked; the buffer is freed in finally either
                // way.
                if (GetRawInputDeviceInfo(device.hDevice, RIDI_DEVICEINFO, ptr, ref deviceInfoSize) > 0)
                {
                    deviceInfo = Marshal.PtrToStructure<RID_DEVICE_INFO>(ptr);

                    // Check for ANY device with HID usage that could be Surface Dial
                    // Surface Dial typically uses:
                    // - Generic Desktop (0x01) with Multi-axis Controller (0x0E)
                    // - Digitizer (0x0D) with Radial Controller (0x0E)
                    // - Vendor-specific usage pages

                    if (deviceInfo.hid.usUsagePage == HID_USAGE_PAGE_GENERIC_DESKTOP &&
                        deviceInfo.hid.usUsage == HID_USAGE_SYSTEM_MULTI_AXIS_CONTROLLER)
                    {
                        // The flag is only ever set, so one match among all devices is enough and
                        // later non-matches do not clear it.
                        _isDialDetected = true;
                    }
                    else if (deviceInfo.hid.usUsagePage == HID_USAGE_PAGE_DIGITIZER &&
                        deviceInfo.hid.usUsage == HID_USAGE_RADIAL_CONTROLLER)
                    {
                        _isDialDetected = true;
                    }
                    else if (deviceInfo.hid.dwVendorId == 0x045E && deviceInfo.hid.dwProductId == 0x0917)
                    {
                        // Known Surface Dial product ID
                        _isDialDetected = true;
                    }
                    else if (deviceInfo.hid.dwVendorId == 0x045E) // Microsoft vendor ID
                    {
                        // Any Microsoft device might be the Dial
                        if (deviceInfo.hid.usUsagePage == HID_USAGE_PAGE_DIGITIZER)
                        {
                            _isDialDetected = true;
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
        // Raised after the loop whether or not a device matched; listeners read IsDialDetected.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RegisterForSurfaceDialInput()
    {
        // Try multiple formats
        var devices = new List<RAWINPUTDEVICE>
        {
            new() {
                // Listed first because the fallback registers this element alone.
                usUsagePage = HID_USAGE_PAGE_GENERIC_DESKTOP,
                usUsage = HID_USAGE_SYSTEM_MULTI_AXIS_CONTROLLER,
                dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY,
                hwndTarget = _hwnd
            }
        };

        // Add Digitizer format too
        devices.Add(new RAWINPUTDEVICE
        {
            usUsagePage = HID_USAGE_PAGE_DIGITIZER,
            usUsage = HID_USAGE_RADIAL_CONTROLLER,
            dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY,
            hwndTarget = _hwnd
        });

        // Both pairs go in one call; _isRegistered becomes true if this call or the fallback
        // succeeds, and stays false otherwise.
        bool result = RegisterRawInputDevices(devices.ToArray(), (uint)devices.Count, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());

        if (!result)
        {
            // Retry with the Generic Desktop format only
            if (RegisterRawInputDevices(new[] { devices[0] }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            {
                _isRegistered = true;
            }
        }
        else
        {
            _isRegistered = true;
        }
        // Raised whatever the outcome; IsRegistered reports it.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_INPUT)
        {
            // For WM_INPUT, lParam is the raw-input handle that GetRawInputData reads.
            ProcessRawInput(lParam);
        }

        // handled is never set and zero is returned, so WPF and the default procedure still
        // process every message, WM_INPUT included.
        return IntPtr.Zero;
    }

    private void ProcessRawInput(IntPtr hRawInput)
    {
        uint size = 0;
        // Passed to GetRawInputData and reused as the offset of the RAWHID block.
        uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();

        // Get required buffer size
        if (GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize) != 0)
            return;

        // The size query returns 0 on success and writes the needed byte count; a zero size leaves
        // nothing to read.
        if (size == 0)
            return;

        // The finally block frees this buffer on every later path, including early returns and
        // caught exceptions.
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // uint.MaxValue signals failure, and the message is dropped.
            if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, headerSize) == uint.MaxValue)
            {
                int lastError = Marshal.GetLastWin32Error();
                return;
            }

            // Parse RAWINPUTHEADER
            RAWINPUTHEADER header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);

            // Only HID blocks are parsed.
            if (header.dwType != RIM_TYPEHID)
                return;

            // RAWINPUT structure: [Header][RAWHID][Data...]
            int rawhidOffset = (int)headerSize;

            // Parse RAWHID structure
            RAWHID rawhid = Marshal.PtrToStructure<RAWHID>(IntPtr.Add(buffer, rawhidOffset));

            // A zero report size or count means no report bytes follow.
            if (rawhid.dwSizeHid == 0 || rawhid.dwCount == 0)
                return;

            // Copy the data to managed memory before the buffer is freed
            int hidReportOffset = rawhidOffset + Marshal.SizeOf<RAWHID>();
            // Report bytes follow the header and the 8-byte RAWHID counts: offset 32 in a 64-bit
            // process, 24 in a 32-bit one.
            IntPtr dataPtr = IntPtr.Add(buffer, hidReportOffset);
            // All reports are copied, so two 5-byte reports give 10 bytes; ParseHidReport indexes
            // from the start, so the first report decides the result.
            int dataSize = (int)(rawhid.dwSizeHid * rawhid.dwCount);
            byte[] hidData = new byte[dataSize];

            // Parsing then works on the managed copy while finally frees the native buffer.
            Marshal.Copy(dataPtr, hidData, 0, dataSize);

            // Now process the copied data
            ParseHidReport(hidData, rawhid.dwSizeHid);
        }
        catch (Exception)
        {
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Picks a layout from reportSize and the first byte, then passes button state and rotation to
    /// the handlers, button first.
    /// </summary>
    private void ParseHidReport(byte[] hidData, uint reportSize)
    {
        if (hidData.Length < 1)
            return;

        // HID reports for Surface Dial are typically:
        // Byte 0: Report ID (optional, depends on configuration)
        // Byte 1: Button state (bit 0 = button pressed)
        // Bytes 2-3: Rotation delta (little-endian 16-bit signed)

        int buttonByteIndex = 0;
        int rotationByteIndex = 1;

        // Check if first byte is report ID
        if (reportSize >= 4 && hidData[0] >= 0x01 && hidData[0] <= 0x10)
        {
            buttonByteIndex = 1;
            rotationByteIndex = 2;
        }

        // Only a report without an ID can be this short. Two bytes such as 01 FF give pressed and
        // -1, and a single byte raises nothing.
        if (hidData.Length < rotationByteIndex + 2)
        {
            // Short report: button state in byte 0, single byte signed rotation in byte 1
            if (hidData.Length >= 2)
            {
                bool shortButtonPressed = (hidData[0] & 0x01) != 0;
                int shortRotationDelta = (sbyte)hidData[1];
                HandleButtonState(shortButtonPressed);
                HandleRotation(shortRotationDelta);
            }
            return;
        }

        // Parse button state
        bool buttonPressed = (hidData[buttonByteIndex] & 0x01) != 0;

        // Parse rotation as little-endian 16-bit signed integer
        int rotationDelta = (short)(hidData[rotationByteIndex] | (hidData[rotationByteIndex + 1] << 8));

        HandleButtonState(buttonPressed);
        HandleRotation(rotationDelta);
    }

    /// <summary>
    /// Acts only on a change, so a held button or repeated release reports raise nothing.
    /// </summary>
    private void HandleButtonState(bool buttonPressed)
    {
        if (buttonPressed != _buttonWasPressed)
        {
            // Any input from a registered device can mark the dial detected, even when enumeration
            // matched nothing.
            if (!_isDialDetected)
            {
                _isDialDetected = true;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
            DialButtonChanged?.Invoke(this, new DialButtonEventArgs { IsPressed = buttonPressed });

            // Also trigger single click event on button release
            if (!buttonPressed && _buttonWasPressed)
            {
                // A click is the pressed-to-released transition, raised after DialButtonChanged; a
                // press alone raises no click.
                DialClicked?.Invoke(this, EventArgs.Empty);
            }

            // Updated last so the release check above still sees the previous state.
            _buttonWasPressed = buttonPressed;
        }
    }

    private void HandleRotation(int rotationDelta)
    {
        // Zero rotation, as in a button-only report, raises nothing; MicrosoftSurfaceDialFeature
        // uses only the sign of a nonzero delta.
        if (rotationDelta != 0)
        {
            if (!_isDialDetected)
            {
                _isDialDetected = true;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
            DialRotated?.Invoke(this, new DialRotatedEventArgs { RotationDelta = rotationDelta });
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here and does nothing.
        if (_isDisposed)
            return;
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;

        // Unregister raw input
        if (_isRegistered)
        {
            // Removal lists both usage pairs with RIDEV_REMOVE and a zero target window.
            var devices = new RAWINPUTDEVICE[]
            {
                new() {
                    usUsagePage = HID_USAGE_PAGE_GENERIC_DESKTOP,
                    usUsage = HID_USAGE_SYSTEM_MULTI_AXIS_CONTROLLER,
                    dwFlags = RIDEV_REMOVE,
                    hwndTarget = IntPtr.Zero
                },
                new() {
                    usUsagePage = HID_USAGE_PAGE_DIGITIZER,
                    usUsage = HID_USAGE_RADIAL_CONTROLLER,
                    dwFlags = RIDEV_REMOVE,
                    hwndTarget = IntPtr.Zero
                }
            };
            RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        }

        _isDisposed = true;
    }
}
