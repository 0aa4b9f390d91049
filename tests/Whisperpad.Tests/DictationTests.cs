using Whisperpad.Core;

namespace Whisperpad.Tests;

/// <summary>The controller as AppHost builds it, with a UI-thread runner that records what it is handed.</summary>
[Collection("WHISPERPAD_CLOUD_URL")]
public class DictationControllerTests
{
    /// <summary>
    /// Every status text the controller raises, in order; tests read the latest one with
    /// _status[^1].
    /// </summary>
    private readonly List<string> _status = [];
    /// <summary>
    /// Counts the calls to the UI-thread runner, which does nothing but count and completes at
    /// once.
    /// </summary>
    private int _uiCalls;

    /// <summary>
    /// Sounds are off, and the key vault and history live in fresh folders, so no test sees
    /// another's keys or entries; without a store, the model is installed by TestSupport.
    /// </summary>
    private DictationController Controller(string modelId, ModelStore? store = null)
    {
        var settings = new AppSettings { ModelId = modelId, PlaySounds = false };
        var model = ModelCatalog.Find(modelId)!;
        var controller = new DictationController(settings, store ?? TestSupport.InstalledStore(model),
            new ApiKeyVault(Path.Combine(TestSupport.NewFolder(), "keys.dat")),
            new HistoryStore(Path.Combine(TestSupport.NewFolder(), "history.dat")),
            _ => { _uiCalls++; return Task.CompletedTask; });
        // Subscribed before any call, so the statuses from StartAsync onward are all caught.
        controller.StatusChanged += (text, _) => _status.Add(text);
        return controller;
    }

    [Fact]
    public async Task ADictationIsTranscribedKeptAndHandedToTheUiThread()
    {
        Environment.SetEnvironmentVariable("WHISPERPAD_TEST_AUDIO", TestSupport.ToneWav());
        using var controller = Controller("parakeet-tdt-0.6b-v3");
        string? transcribed = null;
        controller.Transcribed += text => transcribed = text;

        await controller.StartAsync();
        Assert.Equal(DictationState.Recording, controller.State);
        await controller.StopAsync();

        Assert.Equal(DictationState.Idle, controller.State);
        // The same tone WAV gives 2.00 seconds through TranscribeFileAsync below, so the recorded
        // audio reaches the engine shorter than the file.
        Assert.StartsWith("The sherpa-onnx stand-in received 1.60 seconds", controller.LastText);
        Assert.Equal(controller.LastText, transcribed);
        var entry = Assert.Single(controller.History.Items);
        Assert.Equal((controller.LastText, "Parakeet TDT 0.6B v3"), (entry.Text, entry.ModelName));
        // A finished dictation is handed to the UI thread exactly once.
        Assert.Equal(1, _uiCalls);
        Assert.StartsWith("Typed 8 words", _status[^1]);
    }

    [Fact]
    public async Task CancellingARecordingReturnsToIdle()
    {
        using var controller = Controller("parakeet-tdt-0.6b-v3");
        await controller.StartAsync();
        await controller.CancelAsync();

        Assert.Equal(DictationState.Idle, controller.State);
        Assert.Equal("Dictation cancelled.", _status[^1]);
        Assert.Null(controller.LastText);
    }

    [Fact]
    public async Task ACancelWhileTheModelLoadsStopsTheDictation()
    {
        Environment.SetEnvironmentVariable("WHISPERPAD_TEST_AUDIO", TestSupport.ToneWav());
        using var controller = Controller("parakeet-tdt-0.6b-v3");
        // The cancel is started, not awaited, as soon as a status beginning "Loading" appears,
        // which happens during StopAsync; the dictation must then end idle, with no text and
        // nothing sent to the UI.
        controller.StatusChanged += (text, error) => { if (text.StartsWith("Loading")) _ = controller.CancelAsync(); };

        await controller.StartAsync();
        await controller.StopAsync();

        Assert.Equal(DictationState.Idle, controller.State);
        Assert.Null(controller.LastText);
        Assert.Equal(0, _uiCalls);
    }

    [Fact]
    public async Task UnloadingWaitsForTheTranscriptionThatUsesTheEngine()
    {
        // RunContinuationsAsynchronously keeps SetResult from running the waiting server handler
        // inline on the thread that sets it.
        var received = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The server holds the request until answer is set, so the transcription is surely still
        // using the engine when the unload is asked for.
        using var server = new LocalServer(async (context, _) =>
        {
            received.TrySetResult();
            await answer.Task;
            await LocalServer.ReplyAsync(context, 200, "{\"text\":\"hello from the cloud\"}");
        });
        Environment.SetEnvironmentVariable("WHISPERPAD_CLOUD_URL", server.Url);
        using var controller = Controller("cloud-openai");
        controller.Vault.Set("openai", "key-0123456789abcdefghij");

        var file = controller.TranscribeFileAsync(TestSupport.ToneWav());
        await received.Task;
        var unload = controller.UnloadEngineAsync("cloud-openai");
        // The unload must wait while the request is in flight.
        Assert.False(unload.IsCompleted);
        answer.SetResult();

        Assert.Equal("hello from the cloud", await file);
        await unload;
        Assert.Null(controller.Hardware);
    }

    [Fact]
    public async Task AMissingModelOrKeyStopsTheStart()
    {
        var model = ModelCatalog.Find("whisper-small")!;
        var empty = TestSupport.NewFolder();
        // An empty folder as the store means the model's files are missing.
        using (var controller = Controller(model.Id, new ModelStore(() => empty)))
        {
            await controller.StartAsync();
            Assert.Equal(DictationState.Idle, controller.State);
            Assert.Equal("Whisper small is not downloaded yet. Open Whisperpad's Models page to download it.", _status[^1]);
        }

        // The fresh vault holds no OpenAI key.
        using (var controller = Controller("cloud-openai"))
        {
            await controller.StartAsync();
            Assert.Equal(DictationState.Idle, controller.State);
            Assert.Equal("No OpenAI API key is saved. Add one on the Cloud and API keys page.", _status[^1]);
        }
    }

    [Fact]
    public async Task ASilentMicrophoneIsReported()
    {
        Environment.SetEnvironmentVariable("WHISPERPAD_TEST_AUDIO", null);
        using var controller = Controller("parakeet-tdt-0.6b-v3");
        await controller.StartAsync();
        // Lets the recording run a while before stopping, with no test audio set.
        await Task.Delay(200);
        await controller.StopAsync();

        Assert.Equal(DictationState.Idle, controller.State);
        Assert.StartsWith("The microphone picked up no sound at all.", _status[^1]);
        Assert.Empty(controller.History.Items);
    }

    [Fact]
    public async Task AFileIsTranscribedUnlessBusy()
    {
        using var controller = Controller("qwen3-asr-0.6b");
        var wav = TestSupport.ToneWav();

        var text = await controller.TranscribeFileAsync(wav);
        Assert.Equal("The sherpa-onnx stand-in received 2.00 seconds of audio.", text);
        Assert.Equal(text, Assert.Single(controller.History.Items).Text);

        await controller.StartAsync();
        // While a dictation is recording, a file transcription is refused with null rather than
        // queued.
        Assert.Null(await controller.TranscribeFileAsync(wav));
        await controller.CancelAsync();
    }

    [Fact]
    public void CleanFoldsSpacesAndTidiesPunctuation()
    {
        // Runs of spaces and newlines fold to one space, the ends are trimmed, and the space
        // before , . and ! is removed; no space is added after the comma, so "world ,ok" becomes
        // "world,ok".
        Assert.Equal("hello world,ok. Yes!", DictationController.Clean("  hello \n  world ,ok . Yes !  "));
    }
}

public class AudioClipTests
{
    /// <summary>
    /// A sine at 0.3 radians per sample, with level as its peak.
    /// </summary>
    private static float[] Tone(int count, float level) =>
        Enumerable.Range(0, count).Select(i => level * MathF.Sin(i * 0.3f)).ToArray();

    [Fact]
    public void TrimSilenceKeepsThreeHundredMillisecondsEitherSide()
    {
        // Three seconds with a tone only in the middle second, from 1.0 s to 2.0 s.
        var samples = new float[3 * AudioClip.Rate];
        Tone(AudioClip.Rate, 0.5f).CopyTo(samples, AudioClip.Rate);

        var trimmed = new AudioClip(samples).TrimSilence();

        // Keeping 0.3 s either side of the tone leaves 0.7 s to 2.3 s.
        Assert.Equal(samples[(AudioClip.Rate * 7 / 10)..(AudioClip.Rate * 23 / 10)], trimmed.Samples);
        var silent = new AudioClip(new float[AudioClip.Rate]);
        // A clip with no sound is returned as the same instance, not as an empty copy.
        Assert.Same(silent, silent.TrimSilence());
    }

    [Fact]
    public void SplitAtPausesKeepsChunksWithinTheLimitAndLosesNothing()
    {
        var samples = Tone(95 * AudioClip.Rate, 0.4f);
        // Adds 0.1 s of silence every 7 s, starting at 0 s, giving 14 pauses in 95 s of tone.
        for (var i = 0; i < samples.Length; i += 7 * AudioClip.Rate) Array.Clear(samples, i, AudioClip.Rate / 10);

        var chunks = new AudioClip(samples).SplitAtPauses(30);

        // 95 s in chunks of at most 30 s needs at least 4 chunks.
        Assert.True(chunks.Count >= 4);
        Assert.All(chunks, c => Assert.InRange(c.Length, 1, 30 * AudioClip.Rate));
        // Joined back together, the chunks equal the input, so no sample is dropped or repeated.
        Assert.Equal(samples, chunks.SelectMany(c => c));
    }

    [Fact]
    public void AWavRoundTripGivesTheSamplesBack()
    {
        var samples = Tone(AudioClip.Rate / 2, 0.7f);
        var path = Path.Combine(TestSupport.NewFolder(), "clip.wav");
        File.WriteAllBytes(path, new AudioClip(samples).ToWav());

        var read = AudioClip.FromFile(path).Samples;

        Assert.Equal(samples.Length, read.Length);
        // The tolerance allows for the precision lost in the WAV encoding.
        Assert.All(samples.Zip(read), p => Assert.InRange(p.Second - p.First, -1e-4f, 1e-4f));
    }
}
