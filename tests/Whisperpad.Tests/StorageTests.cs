/*
 * Tests the persistence of settings, the API key vault and the history store, plus byte
 * formatting. SettingsStore works on the shared AppPaths.SettingsFile, which lies under the
 * temporary root that TestSupport sets. The vault and history tests give each store its own file
 * in a new folder and reopen it with a second instance to prove what was written.
 */
using System.Globalization;
using Whisperpad.Core;

namespace Whisperpad.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SavedSettingsLoadWithEveryValue()
    {
        // Each property is set away from what the missing-file test expects as the default, so a
        // property that is skipped on save or load shows up.
        var saved = new AppSettings
        {
            ModelId = "whisper-small", Language = "de", VocabularyHints = "Kubernetes, Jörg", Hotkey = "Ctrl+Shift+F9",
            HotkeyMode = HotkeyMode.HoldToTalk, MicrophoneId = "mic-2", MaxRecordingMinutes = 12, PlaySounds = false,
            AnnounceWithScreenReader = false, KeepHistory = false, HistoryLimit = 7, AddTrailingSpace = false,
            InsertionMethod = InsertionMethod.Type, RestoreClipboard = false, StartWithWindows = true, StartMinimized = true,
            CloseToTray = false, UseGpu = false, CheckForUpdates = false,
            CloudModels = new() { ["openai"] = "whisper-1" }, ModelsDir = "/models/elsewhere",
        };
        SettingsStore.Save(saved);

        var text = File.ReadAllText(AppPaths.SettingsFile);
        // Enums are written by name, not by number.
        Assert.Contains("\"HoldToTalk\"", text);
        // A newline followed by two spaces shows the JSON is indented.
        Assert.Contains(Environment.NewLine + "  ", text);
        var loaded = SettingsStore.Load();
        // Reflection walks every public property, so a property added to AppSettings is checked
        // without changing this test.
        foreach (var property in typeof(AppSettings).GetProperties())
        {
            var (expected, actual) = (property.GetValue(saved), property.GetValue(loaded));
            // Dictionaries are compared by their contents.
            if (expected is Dictionary<string, string> models) Assert.Equal(models, (Dictionary<string, string>)actual!);
            else Assert.Equal(expected, actual);
        }
        // EffectiveModelsDir follows ModelsDir when it is set; the next test shows the fallback to
        // the default folder.
        Assert.Equal("/models/elsewhere", loaded.EffectiveModelsDir);
    }

    [Fact]
    public void MissingOrDamagedFileGivesTheDefaults()
    {
        File.Delete(AppPaths.SettingsFile);
        var missing = SettingsStore.Load();
        Assert.Equal(ModelCatalog.DefaultModelId, missing.ModelId);
        Assert.Equal(AppPaths.DefaultModelsDir, missing.EffectiveModelsDir);

        // Truncated JSON stands for a damaged file.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"ModelId\": ");
        // The damaged file still yields the default hotkey instead of an exception.
        Assert.Equal("Ctrl+Alt+Space", SettingsStore.Load().Hotkey);
    }
}

public class ApiKeyVaultTests
{
    private const string Key = "sk-test-0123456789abcdef";

    [Fact]
    public void StoresMasksAndRemovesAKey()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "keys.dat");
        var vault = new ApiKeyVault(path);
        var changes = new List<string>();
        vault.Changed += changes.Add;

        // Surrounding spaces and the newline are trimmed off before the key is stored.
        vault.Set("openai", "  " + Key + "\n");
        // A second instance reads the key back from the file.
        Assert.Equal(Key, new ApiKeyVault(path).Get("openai"));
        // The digits of the key do not appear in the file text.
        Assert.DoesNotContain("0123456789", File.ReadAllText(path));
        // The mask keeps the first four and the last four characters with an ellipsis between:
        // "sk-t" and "cdef".
        Assert.Equal("sk-t…cdef", vault.Masked("openai"));

        vault.Remove("openai");
        // The second Remove does not throw and still raises Changed, as the two entries in changes
        // show.
        vault.Remove("openai");
        Assert.False(vault.Has("openai"));
        // Removing the last key deletes the file.
        Assert.False(File.Exists(path));
        Assert.Equal(["openai", "openai"], changes);
    }

    [Theory]
    [InlineData("   ", "The key is empty.")]
    [InlineData("sk-short", "That is too short to be an API key.")]
    [InlineData("sk-test 0123456789abcdef", "API keys cannot contain spaces or line breaks. Check you copied only the key.")]
    public void RefusesAnUnusableKey(string key, string message)
    {
        var vault = new ApiKeyVault(Path.Combine(TestSupport.NewFolder(), "keys.dat"));
        // The exception message is checked word for word.
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => vault.Set("groq", key)).Message);
        Assert.False(vault.Has("groq"));
    }

    [Fact]
    public void AnUndecryptableFileIsMovedAsideAndTheVaultStartsEmpty()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "keys.dat");
        // A 64-byte file that the vault cannot read.
        File.WriteAllBytes(path, new byte[64]);

        var vault = new ApiKeyVault(path);
        Assert.Null(vault.Get("openai"));
        // The unreadable file is renamed with ".unreadable" added.
        Assert.True(File.Exists(path + ".unreadable"));
        vault.Set("openai", Key);
        Assert.Equal(Key, vault.Get("openai"));
    }
}

public class HistoryStoreTests
{
    private static HistoryEntry Entry(string text) => new(DateTime.Now, text, "Test model", 0.5);

    [Fact]
    public void KeepsNewestFirstWithinTheLimitAcrossInstances()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "history.dat");
        var history = new HistoryStore(path);
        // The limit is applied on each Add, so the oldest entry drops out once a fourth arrives.
        foreach (var text in new[] { "one", "two", "three", "four" }) history.Add(Entry(text), limit: 3);

        Assert.Equal(["four", "three", "two"], history.Items.Select(e => e.Text));
        Assert.Equal(["four", "three", "two"], new HistoryStore(path).Items.Select(e => e.Text));
        // Entry text does not appear in plain form in the file.
        Assert.DoesNotContain("three", File.ReadAllText(path));
    }

    [Fact]
    public void ClearEmptiesItAndRaisesChanged()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "history.dat");
        var history = new HistoryStore(path);
        history.Add(Entry("one"), limit: 10);
        var changed = 0;
        // The handler is attached after the Add, so only the Clear is counted.
        history.Changed += () => changed++;

        history.Clear();
        Assert.Empty(history.Items);
        Assert.Empty(new HistoryStore(path).Items);
        Assert.Equal(1, changed);
    }
}

public class FormatTests
{
    [Fact]
    public void BytesUseDecimalUnitsWithOneDecimalBelowAHundred()
    {
        // The invariant culture fixes the decimal point as "." for the asserts.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("512 bytes", Format.Bytes(512));
        // 93,939 / 1000 = 93.939, which is below 100 and keeps one decimal: 93.9 KB.
        Assert.Equal("93.9 KB", Format.Bytes(93_939));
        // 652.18 MB is at least 100, so no decimal is shown.
        Assert.Equal("652 MB", Format.Bytes(652_184_281));
        Assert.Equal("2.7 GB", Format.Bytes(2_731_503_072));
        // 999,999 is 999.999 KB, which rounds to 1000, so it carries up to the next unit as "1
        // MB".
        Assert.Equal("1 MB", Format.Bytes(999_999));
    }
}
