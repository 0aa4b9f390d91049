namespace Whisperpad.Core.Platform;

/// <summary>
/// A global shortcut: modifiers as RegisterHotKey takes them, and a Windows virtual-key code. Its
/// text, such as "Ctrl+Alt+Space", is what the settings file keeps.
/// </summary>
public readonly record struct HotkeyGesture(HotkeyModifiers Modifiers, uint VirtualKey)
{
    private const uint VkF1 = 0x70, VkF24 = 0x87;

    /// <summary>In the order Windows writes shortcuts.</summary>
    private static readonly (HotkeyModifiers Flag, string Name)[] _modifiers =
    [
        (HotkeyModifiers.Ctrl, "Ctrl"), (HotkeyModifiers.Alt, "Alt"), (HotkeyModifiers.Shift, "Shift"), (HotkeyModifiers.Win, "Win"),
    ];

    /// <summary>Keys whose names are not their character; letters, digits and F keys are named by rule.</summary>
    private static readonly Dictionary<uint, string> _keyNames = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x14] = "CapsLock",
        [0x1B] = "Escape", [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End",
        [0x24] = "Home", [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete", [0x91] = "ScrollLock",
        [0x6A] = "NumMultiply", [0x6B] = "NumAdd", [0x6D] = "NumSubtract", [0x6E] = "NumDecimal", [0x6F] = "NumDivide",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    /// <summary>
    /// A shortcut with no Ctrl, Alt, Shift or Win would swallow an ordinary key everywhere;
    /// a function key alone is rare enough to allow.
    /// </summary>
    public bool IsValid =>
        (Modifiers & (HotkeyModifiers.Ctrl | HotkeyModifiers.Alt | HotkeyModifiers.Shift | HotkeyModifiers.Win)) != 0
        || VirtualKey is >= VkF1 and <= VkF24;

    /// <summary>Shift, Ctrl, Alt and the Windows keys, in their generic and left and right forms.</summary>
    public static bool IsModifierKey(uint vk) => vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5);

    public override string ToString()
    {
        var modifiers = Modifiers;
        return string.Concat(_modifiers.Where(m => modifiers.HasFlag(m.Flag)).Select(m => m.Name + "+")) + KeyName(VirtualKey);
    }

    /// <summary>Reads what <see cref="ToString"/> writes, ignoring case and spaces around the plus signs.</summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+');
        var modifiers = HotkeyModifiers.None;
        foreach (var part in parts[..^1].Select(p => p.Trim()))
        {
            var match = _modifiers.FirstOrDefault(m => m.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (match.Name is null || modifiers.HasFlag(match.Flag)) return false;
            modifiers |= match.Flag;
        }
        if (KeyCode(parts[^1].Trim()) is not { } key) return false;
        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    private static string KeyName(uint vk) =>
        _keyNames.TryGetValue(vk, out var name) ? name
        : vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A ? ((char)vk).ToString()
        : vk is >= VkF1 and <= VkF24 ? "F" + (vk - VkF1 + 1)
        : vk is >= 0x60 and <= 0x69 ? "Num" + (vk - 0x60)
        : $"0x{vk:X2}";

    private static uint? KeyCode(string name)
    {
        if (name.Length == 0) return null;
        foreach (var (vk, known) in _keyNames)
            if (known.Equals(name, StringComparison.OrdinalIgnoreCase)) return vk;
        var upper = name.ToUpperInvariant();
        if (upper.Length == 1 && upper[0] is >= '0' and <= '9' or >= 'A' and <= 'Z') return upper[0];
        if (upper[0] == 'F' && uint.TryParse(upper[1..], out var f) && f is >= 1 and <= 24) return VkF1 + f - 1;
        if (upper.StartsWith("NUM") && uint.TryParse(upper[3..], out var n) && n <= 9) return 0x60 + n;
        if (upper.StartsWith("0X") && uint.TryParse(upper[2..], System.Globalization.NumberStyles.HexNumber, null, out var hex)
            && hex is > 0 and <= 0xFE) return hex;
        return null;
    }
}
