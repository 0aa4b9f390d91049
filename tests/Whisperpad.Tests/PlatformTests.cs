/*
 * Tests HotkeyGesture's text round trip, its validity rule and its modifier-key check. It also
 * tests Updater's feed check and its download from a LocalServer that serves a JSON feed and a
 * zip. The Updater tests steer the app to that feed through the WHISPERPAD_UPDATE_URL environment
 * variable, which has to be set before CheckAsync is called.
 */
using Whisperpad.Core;
using Whisperpad.Core.Platform;

namespace Whisperpad.Tests;

public class HotkeyGestureTests
{
    [Theory]
    [InlineData(HotkeyModifiers.Ctrl | HotkeyModifiers.Alt, 0x20u, "Ctrl+Alt+Space")]
    [InlineData(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift | HotkeyModifiers.Win, 0x44u, "Ctrl+Shift+Win+D")]
    [InlineData(HotkeyModifiers.None, 0x78u, "F9")]
    [InlineData(HotkeyModifiers.Alt, 0xBAu, "Alt+;")]
    [InlineData(HotkeyModifiers.Shift, 0xE2u, "Shift+0xE2")]
    public void TextReadsBackToTheSameGesture(HotkeyModifiers modifiers, uint key, string text)
    {
        var gesture = new HotkeyGesture(modifiers, key);
        Assert.Equal(text, gesture.ToString());
        // Parsing the lower-cased text must still give the same gesture, so key and modifier names
        // match whatever their case.
        Assert.True(HotkeyGesture.TryParse(text.ToLowerInvariant(), out var parsed));
        Assert.Equal(gesture, parsed);
    }

    [Fact]
    public void OnlyAModifierOrAFunctionKeyMakesItValid()
    {
        // 0x41 alone is invalid, 0x7B alone is valid, and 0x41 becomes valid once Shift is added.
        Assert.False(new HotkeyGesture(HotkeyModifiers.None, 0x41).IsValid);
        Assert.True(new HotkeyGesture(HotkeyModifiers.None, 0x7B).IsValid);
        Assert.True(new HotkeyGesture(HotkeyModifiers.Shift, 0x41).IsValid);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Hyper+K")]
    [InlineData("Ctrl+Ctrl+K")]
    [InlineData("Ctrl+F25")]
    public void UnknownTextDoesNotParse(string text) => Assert.False(HotkeyGesture.TryParse(text, out _));

    [Fact]
    public void ModifierKeysAreRecognised()
    {
        // Every code in the first list counts as a modifier. None in the second does, and 0x20
        // among them is the key shown as Space above.
        Assert.All(new uint[] { 0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA5 }, vk => Assert.True(HotkeyGesture.IsModifierKey(vk)));
        Assert.All(new uint[] { 0x20, 0x41, 0x70, 0x1B }, vk => Assert.False(HotkeyGesture.IsModifierKey(vk)));
    }
}

public class UpdaterTests
{
    /// <summary>
    /// 200,000 bytes cycling through the values 0 to 250.
    /// </summary>
    private static readonly byte[] _zip = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();

    /// <summary>
    /// The feed's url points back at the same server, and every path other than /feed.json gets the
    /// zip.
    /// </summary>
    private static LocalServer Feed(string version) => new(async (context, request) =>
    {
        if (request.Path == "/feed.json")
        {
            await LocalServer.ReplyAsync(context, 200,
                $"{{\"version\":\"{version}\",\"notes\":\"Faster start.\",\"size\":{_zip.Length},\"url\":\"http://{context.Request.Url!.Authority}/release.zip\"}}");
            return;
        }
        context.Response.ContentLength64 = _zip.Length;
        await context.Response.OutputStream.WriteAsync(_zip);
    });

    [Fact]
    public async Task ANewerVersionIsOfferedAndDownloaded()
    {
        var current = Version.Parse(Updater.CurrentVersion);
        // Raising the major number makes the feed version newer than the current one, whatever
        // that is.
        using var server = Feed($"{current.Major + 1}.0.0");
        // The variable is process-wide, so each test sets it to its own server before checking.
        Environment.SetEnvironmentVariable("WHISPERPAD_UPDATE_URL", server.Url + "/feed.json");

        var update = await Updater.CheckAsync(CancellationToken.None);
        Assert.NotNull(update);
        Assert.Equal(("Faster start.", _zip.Length), (update.Notes, update.Size));

        var fractions = new List<double>();
        var zip = await Updater.DownloadAsync(update, new SyncProgress<double>(fractions.Add), CancellationToken.None);
        Assert.Equal(_zip, File.ReadAllBytes(zip));
        Assert.Equal(1, fractions[^1]);
        // Comparing with the sorted list proves the fractions never went down.
        Assert.Equal(fractions.Order(), fractions);
    }

    [Fact]
    public async Task TheSameVersionIsNotOffered()
    {
        using var server = Feed(Updater.CurrentVersion);
        Environment.SetEnvironmentVariable("WHISPERPAD_UPDATE_URL", server.Url + "/feed.json");

        // A feed version equal to the current one yields null, so only a newer version is offered.
        Assert.Null(await Updater.CheckAsync(CancellationToken.None));
    }
}
