using System.Runtime.InteropServices;

namespace Whisperpad.Core.Platform;

/// <summary>
/// Puts finished text into the app that has focus, through the Win32 clipboard and SendInput.
/// The controller calls it on the UI thread, which owns the clipboard while it is open.
/// </summary>
public sealed class TextInserter
{
    /// <summary>
    /// How long the target app gets to read the clipboard after Ctrl+V before the earlier text is
    /// put back; slow apps paste the restored text instead if this is too short.
    /// </summary>
    private static readonly TimeSpan _pasteSettle = TimeSpan.FromMilliseconds(500);

    public Task CopyAsync(string text) => SetClipboardTextAsync(text);

    public async Task InsertAsync(string text, InsertionMethod method, bool restoreClipboard)
    {
        switch (method)
        {
            case InsertionMethod.ClipboardOnly:
                await SetClipboardTextAsync(text).ConfigureAwait(true);
                break;
            case InsertionMethod.Type:
                Send(text.SelectMany(c => new[] { Unicode(c, up: false), Unicode(c, up: true) }).ToArray());
                break;
            default:
                // Only text can be put back; an image or files on the clipboard are replaced.
                var previous = restoreClipboard ? await GetClipboardTextAsync().ConfigureAwait(true) : null;
                await SetClipboardTextAsync(text).ConfigureAwait(true);
                Send([Key(VkControl, up: false), Key(VkV, up: false), Key(VkV, up: true), Key(VkControl, up: true)]);
                if (previous is not null)
                {
                    await Task.Delay(_pasteSettle).ConfigureAwait(true);
                    await SetClipboardTextAsync(previous).ConfigureAwait(true);
                }
                break;
        }
    }

    private static async Task SetClipboardTextAsync(string text)
    {
        await OpenClipboardAsync().ConfigureAwait(true);
        try
        {
            EmptyClipboard();
            var bytes = (text.Length + 1) * 2;
            var handle = GlobalAlloc(GmemMoveable, (nuint)bytes);
            if (handle == 0) throw new OutOfMemoryException("The clipboard text could not be allocated.");
            var target = GlobalLock(handle);
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            Marshal.WriteInt16(target, text.Length * 2, 0);
            GlobalUnlock(handle);
            // The clipboard owns the memory once this succeeds.
            if (SetClipboardData(CfUnicodeText, handle) == 0)
            {
                GlobalFree(handle);
                throw new InvalidOperationException("Windows did not accept the text on the clipboard.");
            }
        }
        finally { CloseClipboard(); }
    }

    private static async Task<string?> GetClipboardTextAsync()
    {
        if (!IsClipboardFormatAvailable(CfUnicodeText)) return null;
        await OpenClipboardAsync().ConfigureAwait(true);
        try
        {
            var handle = GetClipboardData(CfUnicodeText);
            if (handle == 0) return null;
            var source = GlobalLock(handle);
            try { return Marshal.PtrToStringUni(source); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another app may hold the clipboard for a moment, such as a clipboard manager reading it.</summary>
    private static async Task OpenClipboardAsync()
    {
        for (var attempt = 0; !OpenClipboard(0); attempt++)
        {
            if (attempt == 10) throw new InvalidOperationException("Another app is holding the clipboard. Try again.");
            await Task.Delay(20).ConfigureAwait(true);
        }
    }

    private static void Send(INPUT[] inputs)
    {
        if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            throw new InvalidOperationException("Windows blocked the keystrokes. The app in front may be running as administrator.");
    }

    private static INPUT Key(ushort vk, bool up) =>
        new() { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KeyeventfKeyup : 0 } } };

    private static INPUT Unicode(char c, bool up) =>
        new() { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KeyeventfUnicode | (up ? KeyeventfKeyup : 0) } } };

    // ── Win32 ─────────────────────────────────────────────────────────────────────────────────

    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const uint InputKeyboard = 1;
    private const uint KeyeventfKeyup = 0x0002, KeyeventfUnicode = 0x0004;
    private const ushort VkControl = 0x11, VkV = 0x56;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>SendInput checks the size, so the union must be as wide as MOUSEINPUT, its largest member.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public MOUSEINPUT mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
