/*
 * Shows one notification area icon (uID 1) on NativeHost's window and keeps it in step with the
 * dictation state. Update swaps the icon file and tooltip, and the loaded icon handles are cached
 * by file name. Clicks and keyboard selection raise OpenRequested. A context menu request builds a
 * fresh popup menu from StateProvider and HotkeyProvider, and the chosen item comes back through
 * NativeHost as a WM_COMMAND carrying one of the Cmd ids. _added records whether the shell
 * currently holds the icon, and it decides between add and modify, including after explorer
 * restarts.
 */
using System.Runtime.InteropServices;
using Whisperpad.Core;

namespace Whisperpad.App.Services;

/// <summary>
/// The tray icon is the whole product: dictation is summoned from the keyboard, but anyone who
/// closes the window needs it back, and anyone who hovers wants to know what state it is in.
///
/// Shell_NotifyIcon with version 4, which reports clicks as NIN_SELECT, keyboard selection as
/// NIN_KEYSELECT and the context menu as WM_CONTEXTMENU with the position to open it at.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_SHOWTIP = 0x80;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint WM_CONTEXTMENU = 0x7B;
    private const uint NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401;

    /// <summary>
    /// These are the menu item ids that NativeHost.MenuCommand reports, and AppHost switches on
    /// them. Id 0 is used only for the separator.
    /// </summary>
    public const int CmdToggle = 1, CmdOpen = 2, CmdQuit = 3, CmdCancel = 4;

    private readonly NativeHost _host;
    private readonly Dictionary<string, nint> _icons = new();
    private bool _added;
    private string _tip = "Whisperpad";
    private string _iconName = "tray-idle.ico";

    public TrayIcon(NativeHost host)
    {
        _host = host;
        host.TrayMessage += OnMessage;
        // A restarted taskbar has forgotten the icon, so _added is cleared to force NIM_ADD again.
        host.TaskbarRestarted += () => { _added = false; Show(); };
    }

    public event Action? OpenRequested;

    /// <summary>Supplies the current state so the context menu can be built fresh on each open.</summary>
    public Func<DictationState>? StateProvider { get; set; }
    public Func<string>? HotkeyProvider { get; set; }

    public void Show()
    {
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        // If the add fails, _added stays false and the next Show tries NIM_ADD again. Once true,
        // it stays true until Dispose.
        var ok = Shell_NotifyIcon(_added ? NIM_MODIFY : NIM_ADD, ref data);
        _added = ok || _added;
        // NIM_SETVERSION follows every add or modify. Version 4 is what makes the shell send the
        // lParam and wParam layout that NativeHost.Proc decodes.
        data.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
    }

    public void Update(DictationState state)
    {
        (_iconName, _tip) = state switch
        {
            DictationState.Recording => ("tray-recording.ico", "Whisperpad: recording"),
            DictationState.Transcribing => ("tray-busy.ico", "Whisperpad: transcribing"),
            _ => ("tray-idle.ico", "Whisperpad: ready"),
        };
        // The new icon and tip are stored even when the icon is not added, so a later Show
        // displays the current state.
        if (!_added) return;
        var data = Data(NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// The marshaller writes the tip into a fixed 128-character buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _host.Handle,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = NativeHost.TrayCallback,
        hIcon = Icon(_iconName),
        szTip = _tip,
    };

    /// <summary>
    /// Loads each file at most once, at the system small-icon width (SM_CXSMICON). Whatever handle
    /// LoadImage returns, zero included, is cached under that file name.
    /// </summary>
    private nint Icon(string name)
    {
        if (_icons.TryGetValue(name, out var existing)) return existing;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", name);
        var size = GetSystemMetrics(SmCxsmicon);
        var handle = LoadImage(nint.Zero, path, ImageIcon, size, size, LrLoadfromfile);
        _icons[name] = handle;
        return handle;
    }

    private void OnMessage(uint evt, int x, int y)
    {
        switch (evt)
        {
            case WM_CONTEXTMENU:
                ShowMenu(x, y);
                break;
            // A click also sends WM_LBUTTONUP before NIN_SELECT; only NIN_SELECT opens the window,
            // so one click opens it once.
            case NIN_SELECT:
            case NIN_KEYSELECT:
                OpenRequested?.Invoke();
                break;
        }
    }

    private void ShowMenu(int x, int y)
    {
        // With no provider set, the menu is built as for Idle with no shortcut text.
        var state = StateProvider?.Invoke() ?? DictationState.Idle;
        var hotkey = HotkeyProvider?.Invoke() ?? "";
        var menu = CreatePopupMenu();
        // The text after the tab is drawn right-aligned as the shortcut, and & marks the access
        // key.
        var toggleText = state switch
        {
            DictationState.Recording => "&Stop and transcribe\t" + hotkey,
            DictationState.Transcribing => "Transcribing…",
            _ => "&Start dictation\t" + hotkey,
        };
        // The toggle item is greyed during Transcribing. Cancel appears only while a dictation is
        // in progress.
        AppendMenu(menu, state == DictationState.Transcribing ? MfGrayed : 0, CmdToggle, toggleText);
        if (state != DictationState.Idle)
            AppendMenu(menu, 0, CmdCancel, "&Cancel dictation\tEscape");
        AppendMenu(menu, 0, CmdOpen, "&Open Whisperpad");
        AppendMenu(menu, MfSeparator, 0, null);
        AppendMenu(menu, 0, CmdQuit, "&Quit");
        // With byPos 0, the item is found by command id, so Open is shown bold as the default.
        SetMenuDefaultItem(menu, CmdOpen, 0);

        // Popup menus from the notification area only close on an outside click if the owner
        // window is in the foreground. TrackPopupMenuEx blocks until the menu closes, then sends
        // the selection as WM_COMMAND to the host window.
        SetForegroundWindow(_host.Handle);
        TrackPopupMenuEx(menu, TpmLeftalign, x, y, _host.Handle, nint.Zero);
        // Posting WM_NULL to the owner after the menu closes is the usual Win32 step that lets the
        // next right-click open the menu normally.
        PostMessage(_host.Handle, 0, nint.Zero, nint.Zero);
        DestroyMenu(menu);
    }

    /// <summary>
    /// NIM_DELETE is sent only if the icon was added, and then every cached icon handle is freed.
    /// </summary>
    public void Dispose()
    {
        if (_added)
        {
            var d = Data(0);
            Shell_NotifyIcon(NIM_DELETE, ref d);
            _added = false;
        }
        foreach (var h in _icons.Values) DestroyIcon(h);
        _icons.Clear();
    }

    // ── Win32 ─────────────────────────────────────────────────────────────────────────────────

    private const uint MfGrayed = 0x1, MfSeparator = 0x800;
    private const uint TpmLeftalign = 0x0000;
    private const int SmCxsmicon = 49;
    private const uint ImageIcon = 1, LrLoadfromfile = 0x10;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint msg, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint inst, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] private static extern bool SetMenuDefaultItem(nint menu, uint item, uint byPos);
    [DllImport("user32.dll")] private static extern bool TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);
}
