/*
 * Declares the user32 window, hotkey and message imports and the message constants. The locator,
 * session, input driver and hotkey service all call Windows through these.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AutoPT.Platform.Windows;

/// <summary>
/// The user32 calls the Windows platform classes share.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// These are the standard Win32 message ids that the hotkey hook matches and the input driver
    /// posts.
    /// </summary>
    public const int WmHotKey = 0x0312;
    public const uint WmKeyDown = 0x0100;
    public const uint WmKeyUp = 0x0101;
    public const uint WmMouseMove = 0x0200;
    public const uint WmLButtonDown = 0x0201;
    public const uint WmLButtonUp = 0x0202;
    public const uint WmRButtonDown = 0x0204;
    public const uint WmRButtonUp = 0x0205;

    /// <summary>
    /// EnumWindows keeps calling this callback for as long as it returns true.
    /// </summary>
    public delegate bool EnumWindowsProc(nint handle, nint parameter);

    /// <summary>
    /// The sequential layout matches the native RECT, with four ints in the order left, top, right,
    /// bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// SetLastError lets a Win32Exception created after a failure pick up the system error code.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint handle, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint handle, int id);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    /// <summary>
    /// The Unicode charset makes the StringBuilder receive UTF-16 text.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint handle, out Rect rect);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint handle);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint handle);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessage(nint handle, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Map type 0 converts a virtual key to a scan code, which the input driver shifts into lParam.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint MapVirtualKey(uint code, uint mapType);
}
