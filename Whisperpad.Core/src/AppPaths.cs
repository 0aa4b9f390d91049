namespace Whisperpad.Core;

/// <summary>
/// Where Whisperpad keeps its files.
///
/// The root can be overridden once on startup, before anything reads it, via
/// OverrideRoot. Falls back to the user's Appdata folder otherwise.
///
/// An override (rather than passing a root through every constructor) keeps the
/// paths consistent across the app: the settings, key vault and history files all
/// resolve the same way.
/// </summary>
public static class AppPaths
{
    public const string AppName = "Whisperpad";

    private static string? _rootOverride;

    /// <summary>Call once, before anything reads the paths below.</summary>
    public static void OverrideRoot(string root) => _rootOverride = root;

    /// <summary>
    /// Each read creates the directory if needed, so callers can write to these paths without
    /// checking first.
    /// </summary>
    public static string ConfigDir => Ensure(_rootOverride is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName)
        : Path.Combine(_rootOverride, "config"));

    public static string DataDir => Ensure(_rootOverride is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName)
        : Path.Combine(_rootOverride, "data"));

    public static string SettingsFile => Path.Combine(ConfigDir, "appsettings.json");
    public static string KeyVaultFile => Path.Combine(ConfigDir, "keys.dat");
    /// <summary>
    /// The history file lives under the config directory, not the data directory, so it sits beside
    /// the settings and key vault.
    /// </summary>
    public static string HistoryFile => Path.Combine(ConfigDir, "history.dat");
    public static string LogDir => Ensure(Path.Combine(DataDir, "logs"));
    /// <summary>
    /// The models directory is not created here, unlike the log directory, so whoever uses it must
    /// create it.
    /// </summary>
    public static string DefaultModelsDir => Path.Combine(DataDir, "models");

    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
