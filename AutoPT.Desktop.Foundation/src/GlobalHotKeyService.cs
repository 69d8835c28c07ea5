using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace AutoPT.Platform.Windows;

/// <summary>
/// Registers End and Home as system-wide hotkeys on the window's handle, so they reach the app
/// while the game has focus. The window must already have its handle.
/// </summary>
public sealed class GlobalHotKeyService : IDisposable
{
    private const int EndId = 0xA001;
    private const int HomeId = 0xA002;
    private const uint VirtualKeyEnd = 0x23;
    private const uint VirtualKeyHome = 0x24;
    private readonly nint handle;
    private readonly HwndSource source;

    public GlobalHotKeyService(Window window)
    {
        handle = new WindowInteropHelper(window).Handle;
        source = HwndSource.FromHwnd(handle);
        source.AddHook(WndProc);
        // A key that another program already holds fails here, and the caller runs without it.
        if (!NativeMethods.RegisterHotKey(handle, EndId, 0, VirtualKeyEnd) ||
            !NativeMethods.RegisterHotKey(handle, HomeId, 0, VirtualKeyHome))
        {
            var error = new Win32Exception();
            Dispose();
            throw error;
        }
    }

    public event EventHandler? EndPressed;

    public event EventHandler? HomePressed;

    public void Dispose()
    {
        NativeMethods.UnregisterHotKey(handle, EndId);
        NativeMethods.UnregisterHotKey(handle, HomeId);
        source.RemoveHook(WndProc);
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WmHotKey)
        {
            if (wParam == EndId) EndPressed?.Invoke(this, EventArgs.Empty);
            else if (wParam == HomeId) HomePressed?.Invoke(this, EventArgs.Empty);
            handled = true;
        }
        return 0;
    }
}
