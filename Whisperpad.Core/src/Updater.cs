using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;

namespace Whisperpad.Core;

/// <summary>A newer release, as the update feed describes it.</summary>
/// <param name="Size">Bytes of the zip, for the offer and as the progress total.</param>
/// <param name="Url">Where the zip is downloaded from.</param>
public sealed record UpdateInfo(string Version, string Notes, long Size, string Url);

/// <summary>
/// Self-update for the portable build: a JSON feed names the newest release, whose zip holds the
/// app's whole folder. Installing swaps the files in place and starts the new version.
/// </summary>
public static class Updater
{
    private const string FeedUrl = "https://whisperpad.example/updates/latest.json";

    /// <summary>When set, the feed's address instead, so that tests reach a server on this machine.</summary>
    private const string FeedOverride = "WHISPERPAD_UPDATE_URL";

    /// <summary>Arguments the restarted app reads: the version it was updated to, and whether to stay hidden.</summary>
    public const string UpdatedToArgument = "--updated-to", HiddenArgument = "--hidden";

    /// <summary>A file the install moved aside keeps this ending until the next install replaces it.</summary>
    private const string OldSuffix = ".old";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Debug builds are development builds: they run from a build folder that an update must not
    /// overwrite. Release builds on Windows update themselves.
    /// </summary>
    public static bool CanSelfUpdate =>
        OperatingSystem.IsWindows() && Assembly.GetEntryAssembly() is { } app &&
        app.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled != true;

    /// <summary>The app's version as three numbers, such as "1.4.0".</summary>
    public static string CurrentVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The newer release, or null when this one is the newest. Network errors are thrown.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        var feed = Environment.GetEnvironmentVariable(FeedOverride) is { Length: > 0 } url ? url : FeedUrl;
        var update = await _http.GetFromJsonAsync<UpdateInfo>(feed, ct).ConfigureAwait(false)
                     ?? throw new InvalidDataException("The update feed was empty.");
        if (!Version.TryParse(update.Version, out var offered))
            throw new InvalidDataException($"The update feed names an unreadable version, \u201C{update.Version}\u201D.");
        return offered > Version.Parse(CurrentVersion) ? update : null;
    }

    /// <summary>Downloads the release zip into the temporary folder and returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct)
    {
        var zip = Path.Combine(Path.GetTempPath(), $"Whisperpad-{update.Version}.zip");
        using var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? update.Size;

        await using (var output = File.Create(zip))
        await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        {
            var buffer = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                if (total > 0) progress.Report(Math.Min(1, (double)done / total));
            }
        }
        progress.Report(1);
        Log.Info($"Downloaded update {update.Version} to {zip}");
        return zip;
    }

    /// <summary>
    /// Replaces the app's files with the zip's, all or nothing: each old file is moved aside
    /// (Windows allows renaming a running program's files, not overwriting them), and if any step
    /// is refused every file is put back before the error is thrown. Then the new version starts,
    /// told the version it was updated to and whether to stay hidden; the caller quits.
    /// </summary>
    public static void InstallAndRestart(string zip, string version, bool wasHidden)
    {
        var appDir = AppContext.BaseDirectory;
        var staging = Path.Combine(Path.GetTempPath(), "Whisperpad-update-" + version);
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        ZipFile.ExtractToDirectory(zip, staging);

        var installed = new List<string>();
        var movedAside = new List<string>();
        try
        {
            foreach (var source in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(appDir, Path.GetRelativePath(staging, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    File.Move(target, target + OldSuffix, overwrite: true);
                    movedAside.Add(target);
                }
                File.Move(source, target);
                installed.Add(target);
            }
        }
        catch
        {
            foreach (var target in installed) File.Delete(target);
            foreach (var target in movedAside) File.Move(target + OldSuffix, target, overwrite: true);
            throw;
        }

        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Whisperpad could not find its own program file.");
        var arguments = new List<string> { UpdatedToArgument, version };
        if (wasHidden) arguments.Add(HiddenArgument);
        Log.Info($"Installed update {version}; restarting");
        Process.Start(exe, arguments);
    }
}
