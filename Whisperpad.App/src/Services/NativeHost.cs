/*
 * Gives the process one hidden Win32 window with its own window class and turns the messages it
 * receives into .NET events. The window procedure handles four kinds of message: global hotkeys,
 * tray icon callbacks, menu commands, and the shell's TaskbarCreated broadcast. Every other
 * message goes to DefWindowProc. Hotkeys are registered against the same Handle, so each WM_HOTKEY
 * arrives here with the id it was registered under, and Dispose destroys that window.
 */
using System.Runtime.InteropServices;
using Whisperpad.Core;
using Whisperpad.Core.Platform;

namespace Whisperpad.App.Services;

/// <summary>
/// The bits Win32 message loops are needed for: a hidden window that owns the global
/// hotkey and the tray icon, plus explorer.exe restart handling.
///
/// WinUI's message pump does forward messages to a registered window procedure, but owning
/// one native HWND for the whole process is far less to reason about than hitching a
/// subclass onto whatever window happens to be focused.
/// </summary>
internal sealed class NativeHost : IDisposable
{
    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Held in a field because the native window class keeps only a raw function pointer to this
    /// delegate. If nothing managed referenced it, the garbage collector could reclaim it while
    /// Windows still calls through the pointer.
    /// </summary>
    private readonly WndProc _proc;
    private readonly uint _taskbarCreated;
    public nint Handle { get; }

    public event Action<int>? HotkeyPressed;
    public event Action<uint, int, int>? TrayMessage;
    public event Action<int>? MenuCommand;
    public event Action? TaskbarRestarted;

    public NativeHost()
    {
        _proc = Proc;
        // RegisterWindowMessage returns 0 when it fails. Proc checks for that before matching, so
        // an ordinary message numbered 0 is not treated as a taskbar restart.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandle(null),
            lpszClassName = "Whisperpad.NativeHost",
        };
        RegisterClassEx(ref wc);

        // Not message-only (HWND_MESSAGE parent): those miss broadcasts such as TaskbarCreated,
        // which is needed to re-add the tray icon after explorer restarts. Stays hidden.
        Handle = CreateWindowEx(WsExToolWindow, wc.lpszClassName!, "Whisperpad",
            WsPopup, 0, 0, 0, 0, nint.Zero, nint.Zero, wc.hInstance, nint.Zero);
        // On failure the Win32 error code is logged and Handle stays zero.
        if (Handle == nint.Zero)
        {
            Log.Error($"CreateWindowEx failed: {Marshal.GetLastWin32Error()}", null);
        }
    }

    /// <summary>
    /// MOD_NOREPEAT is always added, so holding the keys produces one WM_HOTKEY rather than a
    /// stream. Returns false when the shortcut cannot be registered, for example when another app
    /// already owns it.
    /// </summary>
    public bool RegisterHotkey(int id, HotkeyGesture gesture) =>
        RegisterHotKey(Handle, id, (uint)gesture.Modifiers | MOD_NOREPEAT, gesture.VirtualKey);

    public void UnregisterHotkey(int id) => UnregisterHotKey(Handle, id);

    private nint Proc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case WM_HOTKEY:
                    HotkeyPressed?.Invoke((int)wParam);
                    return nint.Zero;
                case TrayCallback:
                    // Under tray icon version 4, the low word of lParam carries the event, such as
                    // NIN_SELECT or WM_CONTEXTMENU, and wParam packs the anchor x and y. The short
                    // casts keep negative coordinates on monitors left of the primary: a low word
                    // of 0xFFF6 becomes -10, not 65526.
                    TrayMessage?.Invoke((uint)(lParam & 0xFFFF), (short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
                    return nint.Zero;
                case WM_COMMAND:
                    // The low word is the menu item id, one of TrayIcon's Cmd constants.
                    MenuCommand?.Invoke((int)(wParam & 0xFFFF));
                    return nint.Zero;
                // Uses break rather than return so the broadcast still reaches DefWindowProc.
                case var m when m == _taskbarCreated && _taskbarCreated != 0:
                    TaskbarRestarted?.Invoke();
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception must not unwind into the native frames that called this procedure, so
            // it is logged and default processing continues.
            Log.Error("Native message handler failed", ex);
        }

        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose() => DestroyWindow(Handle);

    /// <summary>
    /// 0x8001 sits in the WM_APP range, which is free for private use. TrayIcon passes it as its
    /// callback message.
    /// </summary>
    public const int TrayCallback = WM_APP + 1;

    // ── Win32 ─────────────────────────────────────────────────────────────────────────────────

    private const int WM_HOTKEY = 0x0312;
    private const int WM_COMMAND = 0x0111;
    private const int WM_APP = 0x8000;
    private const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Field order and Unicode strings follow WNDCLASSEXW, and cbSize is computed from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string? lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// A zero-sized popup window. The tool window extended style keeps it off the taskbar and out
    /// of Alt+Tab.
    /// </summary>
    private const uint WsPopup = 0x80000000;
    private const uint WsExToolWindow = 0x00000080;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string cls, string name, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint w, nint l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
}
