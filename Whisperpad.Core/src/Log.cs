namespace Whisperpad.Core;

/// <summary>
/// A plain text log, one file a day in <see cref="AppPaths.LogDir"/>, so that a problem report can
/// come with one file that says what happened.
/// </summary>
public static class Log
{
    /// <summary>Callbacks arrive from the capture, download and UI threads at once.</summary>
    private static readonly object _gate = new();

    /// <summary>Today's file; a new one starts at midnight.</summary>
    public static string CurrentFile => Path.Combine(AppPaths.LogDir, $"whisperpad-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : $"{message}: {exception}");

    private static void Write(string level, string message)
    {
        // Logging must never be the reason something fails, so a full disk or a locked file
        // only loses the line.
        try
        {
            lock (_gate)
            {
                File.AppendAllText(CurrentFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
