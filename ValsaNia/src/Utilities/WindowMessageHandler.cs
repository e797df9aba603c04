/*
 * Hooks a WPF window's message procedure and republishes every message as a WindowMessage event,
 * passing the subscriber's Handled flag back to WPF. Dispose removes the hook and drops all
 * subscribers; it can be called more than once.
 */
namespace ValsaNia.Utilities;

using System;
using System.Windows.Interop;

public class WindowMessageHandler : IDisposable
{
    private readonly HwndSource _source;
    /// <summary>
    /// Kept in a field so the same delegate instance can be passed to RemoveHook.
    /// </summary>
    private readonly HwndSourceHook _hook;
    private bool _isDisposed;

    public WindowMessageHandler(nint hwnd)
    {
        if (hwnd == nint.Zero)
        {
            throw new ArgumentException("A valid WPF window handle is required.", nameof(hwnd));
        }

        // FromHwnd returns null for handles not owned by a WPF HwndSource.
        _source = HwndSource.FromHwnd(hwnd)
            ?? throw new ArgumentException("The handle does not belong to a WPF HwndSource.", nameof(hwnd));

        _hook = WndProc;
        _source.AddHook(_hook);
    }

    public event EventHandler<WindowMessageEventArgs>? WindowMessage;

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _source.RemoveHook(_hook);
        WindowMessage = null;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Messages that slip in after disposal are ignored and left unhandled.
        if (_isDisposed)
        {
            return nint.Zero;
        }

        // msg and wParam are cast to unsigned types, keeping their bits while changing the sign.
        var args = new WindowMessageEventArgs
        {
            MessageId = (uint)msg,
            WParam = (nuint)wParam,
            LParam = lParam,
            Handled = false,
        };

        WindowMessage?.Invoke(this, args);
        handled = args.Handled;

        // The result is always zero; only the handled flag tells WPF whether to keep processing.
        return nint.Zero;
    }
}
