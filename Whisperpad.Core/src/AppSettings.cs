using System.Text.Json.Serialization;

namespace Whisperpad.Core;

/// <summary>
/// Everything the user can set, kept in <see cref="AppPaths.SettingsFile"/> by
/// <see cref="SettingsStore"/>. One instance is shared by the app; the pages change it and then
/// ask AppHost to save and apply it.
/// </summary>
public sealed class AppSettings
{
    public string ModelId { get; set; } = ModelCatalog.DefaultModelId;

    /// <summary>A code from <see cref="ModelCatalog.Languages"/>; "" lets the model decide.</summary>
    public string Language { get; set; } = "";

    /// <summary>Names and words the model is nudged towards, for models that take a prompt.</summary>
    public string VocabularyHints { get; set; } = "";

    /// <summary>Text that <see cref="Platform.HotkeyGesture.TryParse"/> reads.</summary>
    public string Hotkey { get; set; } = "Ctrl+Alt+Space";

    public HotkeyMode HotkeyMode { get; set; } = HotkeyMode.Toggle;

    /// <summary>"" is the Windows default microphone.</summary>
    public string MicrophoneId { get; set; } = "";

    /// <summary>A forgotten recording stops by itself after this long.</summary>
    public int MaxRecordingMinutes { get; set; } = 5;

    public bool PlaySounds { get; set; } = true;
    public bool AnnounceWithScreenReader { get; set; } = true;
    public bool KeepHistory { get; set; } = true;
    public int HistoryLimit { get; set; } = 100;
    public bool AddTrailingSpace { get; set; } = true;
    public InsertionMethod InsertionMethod { get; set; } = InsertionMethod.Paste;
    public bool RestoreClipboard { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool UseGpu { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>Provider id to the model chosen for it; a provider not listed uses its default.</summary>
    public Dictionary<string, string> CloudModels { get; set; } = new();

    /// <summary>Where the models are kept; "" is <see cref="AppPaths.DefaultModelsDir"/>.</summary>
    public string ModelsDir { get; set; } = "";

    /// <summary>Not saved: it follows the default folder if that ever moves.</summary>
    [JsonIgnore]
    public string EffectiveModelsDir => string.IsNullOrWhiteSpace(ModelsDir) ? AppPaths.DefaultModelsDir : ModelsDir;
}
