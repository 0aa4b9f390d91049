using System.Diagnostics;
using Whisperpad.Core;
using Whisperpad.Core.Engines;

namespace Whisperpad.Tests;

public class LocalEngineTests
{
    private static TranscriptionRequest Request(string language = "") =>
        new(AudioClip.FromFile(TestSupport.ToneWav()), language, "");

    [Fact]
    public async Task WhisperCppLoadsATinyModelAndTranscribes()
    {
        var model = ModelCatalog.Find("whisper-small")!;
        var store = TestSupport.InstalledStore(model);
        // Needs python3 on the PATH; make_ggml.py, copied next to the test binaries, writes a tiny
        // model into the store's model.bin.
        var make = Process.Start("python3", [Path.Combine(AppContext.BaseDirectory, "make_ggml.py"), store.FilePath(model, "model.bin")]);
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);

        using var engine = EngineFactory.Create(model, store, new ApiKeyVault(), new AppSettings());
        Assert.IsType<WhisperCppEngine>(engine);
        await engine.LoadAsync(CancellationToken.None);
        var result = await engine.TranscribeAsync(Request(), CancellationToken.None);

        Assert.NotNull(result.Text);
        // The engine reports that it runs on the CPU here.
        Assert.StartsWith("CPU", engine.Hardware);
    }

    [Fact]
    public async Task SherpaModelsReadTheirFilesAndCohereTakesTheLanguage()
    {
        var qwen = ModelCatalog.Find("qwen3-asr-0.6b")!;
        using (var engine = EngineFactory.Create(qwen, TestSupport.InstalledStore(qwen), new ApiKeyVault(), new AppSettings()))
        {
            await engine.LoadAsync(CancellationToken.None);
            var result = await engine.TranscribeAsync(Request(), CancellationToken.None);
            Assert.Contains("received 2.00 seconds of audio", result.Text);
        }

        var cohere = ModelCatalog.Find("cohere-transcribe")!;
        using (var engine = EngineFactory.Create(cohere, TestSupport.InstalledStore(cohere), new ApiKeyVault(), new AppSettings()))
        {
            // TranscribeAsync works without an explicit LoadAsync; an empty language comes back as
            // "en", and "fr" is passed through.
            Assert.Equal("en", (await engine.TranscribeAsync(Request(), CancellationToken.None)).Language);
            Assert.Equal("fr", (await engine.TranscribeAsync(Request("fr"), CancellationToken.None)).Language);
        }

        var parakeet = ModelCatalog.Find("parakeet-tdt-0.6b-v2")!;
        var store = TestSupport.InstalledStore(parakeet);
        File.Delete(store.FilePath(parakeet, "joiner.int8.onnx"));
        using var missing = EngineFactory.Create(parakeet, store, new ApiKeyVault(), new AppSettings());
        var error = await Assert.ThrowsAsync<TranscriptionException>(() => missing.LoadAsync(CancellationToken.None));
        Assert.Contains("is not downloaded yet", error.Message);
    }
}

[Collection("WHISPERPAD_CLOUD_URL")]
public class CloudEngineTests
{
    /// <summary>
    /// Contains no "bad", so Server accepts it.
    /// </summary>
    private const string Key = "key-0123456789abcdefghij";

    /// <summary>Rejects any key with "bad" in it; otherwise answers in the provider's own shape.</summary>
    private static LocalServer Server() => new((context, request) =>
    {
        // OpenAI-style providers send Authorization and ElevenLabs sends xi-api-key; with neither
        // header the credentials are "", which the server accepts.
        var credentials = request.Headers["Authorization"] ?? request.Headers["xi-api-key"] ?? "";
        if (credentials.Contains("bad")) return LocalServer.ReplyAsync(context, 401, "{\"error\":\"invalid key\"}");
        // /v1/listen is Deepgram's path and gets Deepgram's nested answer; every other path gets a
        // flat text field.
        return LocalServer.ReplyAsync(context, 200, request.Path == "/v1/listen"
            ? "{\"results\":{\"channels\":[{\"alternatives\":[{\"transcript\":\"hello from deepgram\"}]}]}}"
            : "{\"text\":\"hello from the cloud\",\"data\":[]}");
    });

    /// <summary>
    /// The vault, in a fresh folder, holds only this provider's key, and the store is an empty
    /// folder because cloud models have no files; TestSupport.NewFolder is passed as a method, not
    /// called.
    /// </summary>
    private static ITranscriptionEngine Engine(string providerId, string key, AppSettings? settings = null)
    {
        var vault = new ApiKeyVault(Path.Combine(TestSupport.NewFolder(), "keys.dat"));
        vault.Set(providerId, key);
        return EngineFactory.Create(ModelCatalog.Find("cloud-" + providerId)!, new ModelStore(TestSupport.NewFolder), vault, settings ?? new AppSettings());
    }

    /// <summary>
    /// One second of silence.
    /// </summary>
    private static TranscriptionRequest Request() => new(new AudioClip(new float[AudioClip.Rate]), "", "");

    [Theory]
    [InlineData("openai", "/v1/audio/transcriptions", "Authorization", "Bearer " + Key, "model", "whisper-1", "hello from the cloud")]
    [InlineData("elevenlabs", "/v1/speech-to-text", "xi-api-key", Key, "model_id", "scribe_v2", "hello from the cloud")]
    [InlineData("deepgram", "/v1/listen", "Authorization", "Token " + Key, null, "nova-3", "hello from deepgram")]
    public async Task SendsEachProvidersRequestShape(string provider, string path, string header, string credentials,
        string? field, string model, string text)
    {
        using var server = Server();
        Environment.SetEnvironmentVariable("WHISPERPAD_CLOUD_URL", server.Url);
        // Only OpenAI is switched to whisper-1; the others keep scribe_v2 and nova-3.
        var settings = new AppSettings { CloudModels = { ["openai"] = "whisper-1" } };
        using var engine = Engine(provider, Key, settings);

        var result = await engine.TranscribeAsync(Request(), CancellationToken.None);

        Assert.Equal(text, result.Text);
        var sent = Assert.Single(server.Requests);
        Assert.Equal(("POST", path, credentials), (sent.Method, sent.Path, sent.Headers[header]));
        if (field is null)
        {
            Assert.Equal("?model=" + model, sent.Query);
            // A WAV file begins with "RIFF".
            Assert.Equal("RIFF", sent.Text[..4]);
        }
        else
        {
            // Matches the multipart part whose name, quoted or not, is the field, then its header
            // lines and a blank line, then the model value on its own line.
            Assert.Matches($"name=\"?{field}\"?\\r\\n(.*\\r\\n)*?\\r\\n{model}\\r\\n", sent.Text);
        }
    }

    [Theory]
    [InlineData("bad-0123456789abcdefghij", "OpenAI rejected the API key.")]
    [InlineData(null, "Could not reach OpenAI.")]
    public async Task AFailureGivesAPlainMessage(string? key, string message)
    {
        using var server = Server();
        // Port 1 on the loopback address has nothing listening, so the connection fails and the
        // engine says it could not reach OpenAI.
        Environment.SetEnvironmentVariable("WHISPERPAD_CLOUD_URL", key is null ? "http://127.0.0.1:1" : server.Url);
        using var engine = Engine("openai", key ?? Key);

        var error = await Assert.ThrowsAsync<TranscriptionException>(() => engine.TranscribeAsync(Request(), CancellationToken.None));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public async Task RateLimitingIsExplained()
    {
        // Every request gets HTTP 429, which the engine explains as rate limiting.
        using var server = new LocalServer((context, _) => LocalServer.ReplyAsync(context, 429, "{}"));
        Environment.SetEnvironmentVariable("WHISPERPAD_CLOUD_URL", server.Url);
        using var engine = Engine("mistral", Key);

        var error = await Assert.ThrowsAsync<TranscriptionException>(() => engine.TranscribeAsync(Request(), CancellationToken.None));
        Assert.StartsWith("Mistral is limiting requests", error.Message);
        // Mistral posts to the same transcription path as OpenAI.
        Assert.Equal("/v1/audio/transcriptions", Assert.Single(server.Requests).Path);
    }

    [Fact]
    public async Task TestKeyTellsAnAcceptedKeyFromARejectedOne()
    {
        using var server = Server();
        Environment.SetEnvironmentVariable("WHISPERPAD_CLOUD_URL", server.Url);

        // Testing a key lists something instead of transcribing: Groq asks for its models and
        // Deepgram for its projects. The calls are awaited one after the other, so the request
        // order below is fixed.
        var accepted = await CloudEngine.TestKeyAsync("groq", Key, CancellationToken.None);
        var rejected = await CloudEngine.TestKeyAsync("deepgram", "bad-key-0123456789abc", CancellationToken.None);

        Assert.True(accepted.ok);
        Assert.False(rejected.ok);
        // The server answers 401 because the key contains "bad".
        Assert.StartsWith("Deepgram rejected the API key", rejected.message);
        Assert.Equal(["/openai/v1/models", "/v1/projects"], server.Requests.Select(r => r.Path));
    }
}
