using System.Security.Cryptography;
using System.Text.Json;

namespace Whisperpad.Core;

/// <summary>One finished dictation, as the History page lists it.</summary>
public sealed record HistoryEntry(DateTime When, string Text, string ModelName, double Seconds);

/// <summary>
/// Recent dictations, newest first, kept encrypted in <see cref="AppPaths.HistoryFile"/> because
/// they hold whatever the user said.
/// </summary>
public sealed class HistoryStore
{
    private const string Purpose = "history/v1";

    private readonly string _path;
    /// <summary>The controller adds from a worker thread while the page reads on the UI thread.</summary>
    private readonly object _gate = new();
    private List<HistoryEntry>? _items;

    /// <summary>As with ApiKeyVault, no path means the file from AppPaths.</summary>
    public HistoryStore(string? path = null) => _path = path ?? AppPaths.HistoryFile;

    /// <summary>Fires after an add or a clear, on the thread that made it.</summary>
    public event Action? Changed;

    /// <summary>A copy, newest first, so a reader never sees the list change under it.</summary>
    public IReadOnlyList<HistoryEntry> Items
    {
        get { lock (_gate) return Load().ToList(); }
    }

    /// <summary>Adds at the top and drops the oldest entries past <paramref name="limit"/>.</summary>
    public void Add(HistoryEntry entry, int limit)
    {
        lock (_gate)
        {
            var items = Load();
            items.Insert(0, entry);
            var keep = Math.Max(0, limit);
            if (items.Count > keep) items.RemoveRange(keep, items.Count - keep);
            // A history that cannot be written must not stop the dictation from reaching the app.
            try
            {
                ProtectedFile.Write(_path, Purpose, JsonSerializer.Serialize(items));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                Log.Error("Could not save the history", ex);
            }
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _items = [];
            File.Delete(_path);
        }
        Log.Info("History cleared");
        Changed?.Invoke();
    }

    private List<HistoryEntry> Load()
    {
        if (_items is not null) return _items;
        try
        {
            var json = ProtectedFile.Read(_path, Purpose);
            _items = json is null ? [] : JsonSerializer.Deserialize<List<HistoryEntry>>(json) ?? [];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Past dictations are not worth refusing to start over; the next add replaces the file.
            Log.Warn($"History file could not be read ({ex.Message}); starting with an empty history");
            _items = [];
        }
        return _items;
    }
}
