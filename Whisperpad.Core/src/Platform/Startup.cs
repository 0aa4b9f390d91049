using Microsoft.Win32;

namespace Whisperpad.Core.Platform;

/// <summary>"Start with Windows", as a value in the current user's Run key.</summary>
public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppPaths.AppName) is not null;
        }
    }

    /// <summary>Writes the path every time it is enabled, so a moved executable is picked up.</summary>
    public static void Set(bool enabled, string? exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled && !string.IsNullOrEmpty(exePath))
            key.SetValue(AppPaths.AppName, $"\"{exePath}\"");
        else
            key.DeleteValue(AppPaths.AppName, throwOnMissingValue: false);
    }
}
