using System.Text.Json;
using System.Text.Json.Serialization;

namespace Whisperpad.Core;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as indented JSON with enums by name, so the file
/// stays readable for the people who edit it by hand.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A missing or unreadable file gives the defaults rather than stopping the app; what was
    /// wrong is logged.
    /// </summary>
    public static AppSettings Load()
    {
        var path = AppPaths.SettingsFile;
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), _options) ?? new AppSettings();
            Log.Info("No settings file yet; using the defaults");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn($"Settings file could not be read ({ex.Message}); using the defaults");
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings) =>
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, _options));
}
