using System.Text.Json;
using System.Security.Cryptography;

namespace Whisperpad.Core;

/// <summary>
/// Holds provider API keys in an encrypted file.
/// </summary>
public sealed class ApiKeyVault
{
    private const string Purpose = "api-keys/v1";

    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// When no path is given, the vault file resolves from AppPaths, so any root override must
    /// already be in place.
    /// </summary>
    public ApiKeyVault(string? path = null) => _path = path ?? AppPaths.KeyVaultFile;

    public bool Has(string providerId) => Get(providerId) is not null;

    public string? Get(string providerId)
    {
        lock (_gate) return Load().GetValueOrDefault(providerId);
    }

    /// <summary>
    /// A masked form for display: enough to recognise which key is stored,
    /// not enough to use it.
    /// </summary>
    public string? Masked(string providerId)
    {
        var key = Get(providerId);
        return key is null ? null : Mask(key);
    }

    /// <summary>
    /// Validates and saves. This refuses obviously-bad input and stores the rest.
    /// </summary>
    public void Set(string providerId, string key)
    {
        key = Validate(key);
        lock (_gate)
        {
            var all = Load();
            all[providerId] = key;
            Save(all);
        }
        // Logging and the Changed event run outside the lock, so a handler that calls back into
        // the vault cannot deadlock on _gate.
        Log.Info($"API key saved for {providerId}");
        Changed?.Invoke(providerId);
    }

    public void Remove(string providerId)
    {
        lock (_gate)
        {
            var all = Load();
            // Removing an absent provider returns early, so it neither rewrites the file nor
            // raises Changed.
            if (!all.Remove(providerId)) return;
            Save(all);
        }
        Log.Info($"API key removed for {providerId}");
        Changed?.Invoke(providerId);
    }

    /// <summary>Fires after any add/remove, so the settings screen can refresh.</summary>
    public event Action<string>? Changed;

    public static string Validate(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) throw new ArgumentException("The key is empty.");
        // Length is checked after trimming, so surrounding whitespace never counts toward the 16
        // to 512 character range.
        if (key.Length < 16) throw new ArgumentException("That is too short to be an API key.");
        if (key.Length > 512) throw new ArgumentException("That is too long to be an API key.");
        if (key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("API keys cannot contain spaces or line breaks. Check you copied only the key.");
        return key;
    }

    /// <summary>
    /// Keys longer than 10 show at most 4 leading and the last 4 characters, so an 11-character key
    /// shows 2 plus 4 and a 40-character key shows 4 plus 4. Shorter keys are fully hidden so the
    /// mask never reveals most of the key.
    /// </summary>
    public static string Mask(string key) =>
        key.Length > 10 ? key[..Math.Min(4, key.Length / 4)] + "…" + key[^4..]
                        : new string('•', key.Length);

    private Dictionary<string, string> Load()
    {
        try
        {
            var json = ProtectedFile.Read(_path, Purpose);
            return json is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
        }
        catch (CryptographicException e)
        {
            // The file could not be decrypted. Its contents are unrecoverable,
            // so start empty rather than refusing to launch.
            Log.Warn($"API key file could not be decrypted ({e.Message}); starting with no keys");
            // The unreadable file is moved aside, not deleted, so the next Save does not silently
            // overwrite it; a failure to move it is ignored so loading still returns empty.
            try { File.Move(_path, _path + ".unreadable", overwrite: true); } catch { }
            return [];
        }
    }

    private void Save(Dictionary<string, string> all)
    {
        if (all.Count == 0)
        {
            // Leave no empty encrypted file behind.
            File.Delete(_path);
            return;
        }
        ProtectedFile.Write(_path, Purpose, JsonSerializer.Serialize(all));
    }
}
