namespace Whisperpad.Core;

/// <summary>
/// Toggle starts and stops on separate presses; HoldToTalk records only while the key is held.
/// </summary>
public enum HotkeyMode { Toggle, HoldToTalk }

/// <summary>How finished text reaches the app that asked for it.</summary>
public enum InsertionMethod { Paste, Type, ClipboardOnly }

/// <summary>
/// Selects which engine implementation runs a given model.
/// </summary>
public enum ModelKind { SherpaTransducer, SherpaCohere, SherpaQwen3, WhisperCpp, Cloud }

/// <summary>Modifier mask of the global hotkey (RegisterHotKey semantics).</summary>
[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    /// <summary>
    /// Values match the Win32 MOD_ flags so the mask can be passed to RegisterHotKey unchanged.
    /// </summary>
    Alt = 0x0001,
    Ctrl = 0x0002,
    Shift = 0x0004,
    Win = 0x0008
}
