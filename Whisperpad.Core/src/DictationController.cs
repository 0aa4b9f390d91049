/*
 * Runs a dictation session: it starts the microphone, stops it, transcribes the audio with the
 * loaded speech engine and delivers the text by typing, by clipboard or as a return value. Two
 * semaphores split the work. _transition makes changes into and out of Recording and Transcribing
 * one at a time, and it is released before transcription so CancelAsync can still get in and
 * signal the token. _engineGate makes loading, unloading and each transcription exclusive on the
 * engine. The constructor wires up the recorder's events, so a reached limit or a device failure
 * goes to StopAsync or FailRecordingAsync without the UI. Each transcription path ends in Idle
 * from its finally block, and what the user sees goes through Status, Speak and Fail.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Whisperpad.Core.Engines;
using Whisperpad.Core.Platform;

namespace Whisperpad.Core;

public sealed partial class DictationController : IDisposable
{
    /// <summary>
    /// Owned by the controller; Dispose disposes it.
    /// </summary>
    private readonly AudioRecorder _recorder = new();
    private readonly TextInserter _inserter = new();
    /// <summary>
    /// Supplied by the host. Insertion and clipboard work are passed through it, so they run where
    /// the host decides.
    /// </summary>
    private readonly Func<Func<Task>, Task> _onUiThread;
    /// <summary>
    /// Held while StartAsync, StopAsync, CancelAsync, FailRecordingAsync and the start of
    /// TranscribeFileAsync check and change State, so two hotkey presses cannot both start or both
    /// stop a session.
    /// </summary>
    private readonly SemaphoreSlim _transition = new(1, 1);
    /// <summary>
    /// Serialises loading and unloading, so _engine and _engineSettings change together. A
    /// transcription holds it while it uses the engine, so neither disposes the engine under it.
    /// </summary>
    private readonly SemaphoreSlim _engineGate = new(1, 1);
    /// <summary>
    /// Exists only while State is Transcribing: it is created together with that state and disposed
    /// and nulled in the transcription's finally block.
    /// </summary>
    private CancellationTokenSource? _transcribeCts;
    private Stopwatch _recordClock = new();
    /// <summary>
    /// ToggleAsync reads this without the semaphore, so a press that arrives while StartAsync is
    /// still opening the device counts as a stop. That StopAsync then waits on _transition for the
    /// start to finish and stops the new recording.
    /// </summary>
    private volatile bool _starting;
    /// <summary>
    /// Set per session by StartAsync; false sends the result to the clipboard only.
    /// </summary>
    private bool _insertResult = true;
    private ITranscriptionEngine? _engine;
    /// <summary>
    /// The exact settings object the engine was built with; ReloadEngineAsync compares it by
    /// reference, not by value.
    /// </summary>
    private AppSettings? _engineSettings;

    public DictationController(AppSettings settings, ModelStore models, ApiKeyVault vault, HistoryStore history,
        Func<Func<Task>, Task> onUiThread)
    {
        Settings = settings;
        Models = models;
        Vault = vault;
        History = history;
        _onUiThread = onUiThread;

        _recorder.LevelChanged += level => LevelChanged?.Invoke(level);
        // The tasks are discarded. StopAsync and FailRecordingAsync both re-check State under
        // _transition, so repeated limit events after the first stop do nothing.
        _recorder.LimitReached += () => _ = StopAsync();
        _recorder.Failed += ex => _ = FailRecordingAsync(ex);
    }

    public AppSettings Settings { get; private set; }
    public ModelStore Models { get; }
    public ApiKeyVault Vault { get; }
    public HistoryStore History { get; }
    public TextInserter Inserter => _inserter;
    public DictationState State { get; private set; } = DictationState.Idle;
    /// <summary>
    /// An unknown model id falls back to the first local model in the catalogue instead of failing.
    /// </summary>
    public ModelInfo Model => ModelCatalog.Find(Settings.ModelId) ?? ModelCatalog.LocalModels[0];
    public string? Hardware => _engine?.Hardware;

    /// <summary>The last transcript, kept so the tray menu can recopy it.</summary>
    public string? LastText { get; private set; }

    /// <summary>Fired with status text and whether it should be announced as an error.</summary>
    public event Action<string, bool>? StatusChanged;
    public event Action<DictationState>? StateChanged;
    public event Action<string>? Announce;
    public event Action<float>? LevelChanged;
    public event Action<string>? Transcribed;

    public void ApplySettings(AppSettings settings)
    {
        // Even when the check below skips a reload, a settings object other than the one the
        // engine was built with makes the next ReloadEngineAsync rebuild the engine, for example
        // the one run before each transcription.
        Settings = settings;
        // Reload the model in the background if the selection changed or it is not local.
        if (_engine == null || _engine.Model.Id != Model.Id || !_engine.Model.IsLocal)
            _ = ReloadEngineAsync();
    }

    /// <summary>
    /// Loads (or switches) the model. Called at startup and after settings change. Switching
    /// models is serialised so a slow load for model A cannot finish after a quick load for
    /// model B and silently revert the selection.
    /// </summary>
    public async Task ReloadEngineAsync()
    {
        await _engineGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Reuse needs both the same model id and the very same settings instance; anything
            // else disposes the engine and rebuilds it.
            if (_engine is not null && _engine.Model.Id == Model.Id && ReferenceEquals(_engineSettings, Settings))
                return;

            // The old engine is released before the new one is created, so here the two models are
            // not held together, and a failed build leaves _engine null.
            _engine?.Dispose();
            _engine = null;

            var model = Model;
            // A local model that is not downloaded is reported as a normal status, not an error,
            // and leaves no engine loaded.
            if (model.IsLocal && !Models.IsInstalled(model))
            {
                Status($"{model.Name} is not downloaded. Open the Models page to download it.", error: false);
                return;
            }

            var engine = EngineFactory.Create(model, Models, Vault, Settings);
            if (model.IsLocal) Status($"Loading {model.Name}…", error: false);

            var sw = Stopwatch.StartNew();
            // Uses CancellationToken.None, so cancelling a transcription does not cut a load
            // short; only the later wait for _engineGate sees the token.
            try { await engine.LoadAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { engine.Dispose(); throw; }
            // The engine is stored only after LoadAsync succeeds, so a failed load leaves _engine
            // null and its own resources are released above.
            _engine = engine;
            _engineSettings = Settings;
            Status($"Ready. Press {Settings.Hotkey} to dictate with {model.Name}.", error: false);
            Log.Info($"Engine ready: {model.Id} in {sw.ElapsedMilliseconds} ms on {engine.Hardware}");
        }
        catch (Exception ex)
        {
            Log.Error("Model load failed", ex);
            // TranscriptionException messages are shown as they are, and other failures get a
            // prefix. Nothing is rethrown, so callers such as TranscribeAndInsertAsync learn of
            // the failure only from _engine being null.
            Status(ex is TranscriptionException ? ex.Message : "Could not load the model: " + ex.Message,
                error: true);
        }
        finally
        {
            _engineGate.Release();
        }
    }

    /// <summary>
    /// Frees a local model's memory if it is the loaded one, without the status churn a
    /// reload would show. Used after a model is deleted.
    /// </summary>
    public async Task UnloadEngineAsync(string modelId)
    {
        await _engineGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Does nothing unless the loaded engine is the given model, and also when no engine is
            // loaded.
            if (_engine?.Model.Id != modelId) return;
            _engine.Dispose();
            _engine = null;
            _engineSettings = null;
        }
        finally
        {
            _engineGate.Release();
        }
    }

    /// <summary>
    /// While Transcribing, a press does nothing; that phase is ended through CancelAsync.
    /// </summary>
    public Task ToggleAsync() =>
        (_starting || State == DictationState.Recording) ? StopAsync() : State == DictationState.Idle ? StartAsync() : Task.CompletedTask;

    public async Task StartAsync(bool insertIntoFocusedApp = true)
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only Idle can start; in any other state this returns silently.
            if (State != DictationState.Idle) return;
            _starting = true;

            var model = Model;
            // These checks run before the microphone is touched, so a missing model or key fails
            // without a recording sound or a state change.
            if (model.IsLocal && !Models.IsInstalled(model))
            {
                Fail($"{model.Name} is not downloaded yet. Open Whisperpad's Models page to download it.");
                return;
            }
            if (!model.IsLocal && !Vault.Has(model.ProviderId))
            {
                Fail($"No {ModelCatalog.Provider(model.ProviderId)?.Name} API key is saved. Add one on the Cloud and API keys page.");
                return;
            }

            // NAudio capture setup can fail for plenty of machine-specific reasons that must
            // never crash the app; surface them as an ordinary dictation error instead.
            try
            {
                // Start is synchronous and opens the device, so it runs on the thread pool; the
                // limit is given in minutes, so a setting of 5 becomes a 5-minute TimeSpan.
                await Task.Run(() => _recorder.Start(Settings.MicrophoneId, TimeSpan.FromMinutes(Settings.MaxRecordingMinutes)))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("Could not start recording", ex);
                Fail(ex.Message);
                return;
            }
            _insertResult = insertIntoFocusedApp;
            _recordClock = Stopwatch.StartNew();
            // The state changes only after capture has really started, so a failed Start leaves
            // the controller Idle.
            SetState(DictationState.Recording);
            if (Settings.PlaySounds) Sounds.Start();
            Speak("Recording");
            Status($"Recording from {_recorder.DeviceName}. Press {Settings.Hotkey} again to finish, or Escape to cancel.", error: false);
        }
        finally
        {
            // Cleared on every exit, failures included, so ToggleAsync goes back to deciding by
            // State.
            _starting = false;
            _transition.Release();
        }
    }

    public async Task StopAsync()
    {
        AudioClip raw;
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Guards against a second stop, such as a limit event racing a hotkey press.
            if (State != DictationState.Recording) return;
            raw = await _recorder.StopAsync().ConfigureAwait(false);

            // Test hook: let the harness feed a WAV file through the whole pipeline without a
            // microphone. Never set in normal use.
            string? testAudio = Environment.GetEnvironmentVariable("WHISPERPAD_TEST_AUDIO");
            if (!string.IsNullOrEmpty(testAudio)) raw = AudioClip.FromFile(testAudio);

            // The token and the Transcribing state are set together under _transition, and
            // CancelAsync relies on that.
            _transcribeCts = new CancellationTokenSource();
            SetState(DictationState.Transcribing);
        }
        finally { _transition.Release(); }

        if (Settings.PlaySounds) Sounds.Stop();
        // Runs after _transition is released, so CancelAsync can take it during transcription; the
        // returned task completes only once transcription and delivery finish.
        await TranscribeAndInsertAsync(raw).ConfigureAwait(false);
    }

    public async Task CancelAsync()
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            if (State == DictationState.Recording)
            {
                // The recorder still stops and resamples, but the returned clip is dropped.
                await _recorder.CancelAsync().ConfigureAwait(false);
                SetState(DictationState.Idle);
            }
            else if (State == DictationState.Transcribing)
            {
                // This only signals. The state returns to Idle in TranscribeAndInsertAsync's
                // finally. The token is made with the Transcribing state, so a cancel while the
                // model still loads counts too.
                _transcribeCts?.Cancel();
            }
            else return;
        }
        finally { _transition.Release(); }

        // Reached after both a cancelled recording and a signalled transcription; a cancel while
        // Idle has already returned without any feedback.
        if (Settings.PlaySounds) Sounds.Cancelled();
        Speak("Cancelled");
        Status("Dictation cancelled.", error: false);
    }

    private async Task TranscribeAndInsertAsync(AudioClip raw)
    {
        bool engineHeld = false;
        try
        {
            // Drop leading and trailing silence: Whisper hallucinates on it.
            var clip = raw.TrimSilence();
            // For example, 0.2 seconds left after trimming counts as nothing heard, however loud
            // it is.
            if (clip.Duration < TimeSpan.FromSeconds(0.3) || clip.IsSilent)
            {
                Log.Info($"Nothing heard ({raw.Duration.TotalSeconds:0.0}s, peak {raw.Peak:0.000})");
                // Uses the untrimmed peak: below 0.002 the input was almost flat, which points to
                // a muted or blocked microphone rather than quiet speech.
                Fail(raw.Peak < 0.002f
                    ? "The microphone picked up no sound at all. Check it is not muted, and that Windows allows apps to use it."
                    : "No speech was heard.");
                return;
            }
            Log.Info($"Transcribing {clip.Duration.TotalSeconds:0.0}s with {Model.Id}");

            Status($"Transcribing {clip.Duration.TotalSeconds:0.0} seconds of speech with {Model.Name}…", error: false);
            Speak("Transcribing");

            // Loads the current model and settings if needed. This takes and releases _engineGate
            // itself, so the gate is taken again below for the transcription.
            await ReloadEngineAsync().ConfigureAwait(false);
            // Waiting with the token lets a cancel during a long load or another transcription end
            // this wait with OperationCanceledException.
            await _engineGate.WaitAsync(_transcribeCts!.Token).ConfigureAwait(false);
            engineHeld = true;
            // Null here means the load failed or the model was unloaded between the reload and the
            // gate; the reload has already put the reason on the status line.
            var engine = _engine ?? throw new TranscriptionException(
                "The speech model is not loaded. See the status line for the reason.", null);

            var sw = Stopwatch.StartNew();
            var result = await engine.TranscribeAsync(
                new TranscriptionRequest(clip, Settings.Language, Settings.VocabularyHints),
                _transcribeCts.Token).ConfigureAwait(false);
            double seconds = sw.Elapsed.TotalSeconds;

            Log.Info($"Transcribed {clip.Duration.TotalSeconds:0.0}s in {seconds:0.00}s with {engine.Model.Id}: {result.Text.Length} chars");

            // Clean runs before the emptiness check, so a result of only whitespace counts as no
            // words.
            string text = Clean(result.Text);
            if (text.Length == 0)
            {
                Fail("No words were recognised.");
                return;
            }

            // LastText and the Transcribed event are updated before delivery, so the text is still
            // available if insertion fails.
            LastText = text;
            if (Settings.KeepHistory)
                History.Add(new HistoryEntry(DateTime.Now, text, engine.Model.Name, Math.Round(seconds, 2)),
                    Settings.HistoryLimit);
            Transcribed?.Invoke(text);

            int words = WordCount(text);
            if (!_insertResult)
            {
                // Copy-only sessions skip the insertion method and the trailing space.
                await _onUiThread(() => _inserter.CopyAsync(text)).ConfigureAwait(false);
                Speak($"Dictated {words} {(words == 1 ? "word" : "words")}, copied to the clipboard");
                Status($"Dictated {words} words in {seconds:0.0} seconds. The text is below and on the clipboard.", error: false);
                return;
            }

            // text is not empty here, so text[^1] is valid; with AddTrailingSpace on, "Hello."
            // becomes "Hello. ".
            string toInsert = Settings.AddTrailingSpace && !char.IsWhiteSpace(text[^1]) ? text + " " : text;
            await _onUiThread(() => _inserter.InsertAsync(toInsert, Settings.InsertionMethod, Settings.RestoreClipboard))
                .ConfigureAwait(false);

            // ClipboardOnly is reported as copied, and every other insertion method as typed.
            string done = Settings.InsertionMethod == InsertionMethod.ClipboardOnly
                ? $"Copied {words} {(words == 1 ? "word" : "words")}" : $"Typed {words} {(words == 1 ? "word" : "words")}";
            Speak(done);
            Status($"{done} in {seconds:0.0} seconds.", error: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent here, because CancelAsync has already given the user
            // feedback.
            Log.Info("Transcription cancelled");
        }
        catch (Exception ex)
        {
            Log.Error("Transcription failed", ex);
            Fail(ex is TranscriptionException tx ? tx.Message : $"Transcription failed: {ex.Message}");
        }
        finally
        {
            // The engine reference is kept; the engine gate and the token are released. The state
            // always ends Idle, whatever happened.
            if (engineHeld) _engineGate.Release();
            _transcribeCts?.Dispose();
            _transcribeCts = null;
            SetState(DictationState.Idle);
        }
    }

    /// <summary>
    /// Records a failure that happened after capture already stopped, for example the
    /// microphone being unplugged mid-session.
    /// </summary>
    private async Task FailRecordingAsync(Exception ex)
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // A failure that arrives after the session has stopped or been cancelled is ignored,
            // and no message is shown.
            if (State != DictationState.Recording) return;
            // Disposes the failed capture and drops whatever was recorded.
            await _recorder.CancelAsync().ConfigureAwait(false);
            SetState(DictationState.Idle);
        }
        finally { _transition.Release(); }
        Fail($"The microphone stopped working ({ex.Message}). If it was unplugged, reconnect it and try again.");
    }

    /// <summary>Transcribes an audio file. Used for drag-and-drop and the file menu.</summary>
    public async Task<string?> TranscribeFileAsync(string path)
    {
        await _transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Returns null at once if a dictation or another file is in progress.
            if (State != DictationState.Idle) return null;
            // Set under _transition together with the state, so CancelAsync can cancel a file
            // transcription as well.
            _transcribeCts = new CancellationTokenSource();
            SetState(DictationState.Transcribing);
        }
        finally { _transition.Release(); }

        bool engineHeld = false;
        try
        {
            Status($"Reading {Path.GetFileName(path)}…", error: false);
            // The file is decoded off the caller's thread.
            var clip = await Task.Run(() => AudioClip.FromFile(path)).ConfigureAwait(false);
            // The duration is formatted as hours, minutes and seconds, for example 0:04:05.
            Status($"Transcribing {clip.Duration:h\\:mm\\:ss} of audio with {Model.Name}…", error: false);
            Speak("Transcribing file");

            await ReloadEngineAsync().ConfigureAwait(false);
            await _engineGate.WaitAsync(_transcribeCts!.Token).ConfigureAwait(false);
            engineHeld = true;
            var engine = _engine ?? throw new TranscriptionException(
                "The speech model is not loaded. See the status line for the reason.", null);

            var sw = Stopwatch.StartNew();

            // Long files go through in pieces split at pauses.
            var parts = new List<string>();
            // Local engines get 600 as the SplitAtPauses argument and cloud engines 300. Each
            // piece is sent as its own request with the same token, so a cancel stops the
            // remaining pieces.
            foreach (var part in clip.SplitAtPauses(engine.Model.IsLocal ? 600 : 300))
            {
                var r = await engine.TranscribeAsync(
                    new TranscriptionRequest(new AudioClip(part), Settings.Language, Settings.VocabularyHints),
                    _transcribeCts.Token).ConfigureAwait(false);
                // Empty pieces are skipped so the join adds no double spaces, and Clean collapses
                // any that remain.
                if (r.Text.Length > 0) parts.Add(r.Text);
            }

            string text = Clean(string.Join(" ", parts));
            // Unlike dictation, the result sets neither LastText nor Transcribed and is not
            // inserted; it goes back to the caller and may be empty.
            if (Settings.KeepHistory && text.Length > 0)
                History.Add(new HistoryEntry(DateTime.Now, text, engine.Model.Name,
                    Math.Round(sw.Elapsed.TotalSeconds, 2)), Settings.HistoryLimit);

            int words = WordCount(text);
            Status($"Transcribed {Path.GetFileName(path)}: {words} words in {sw.Elapsed.TotalSeconds:0.0} seconds.", error: false);
            Speak($"File transcribed, {words} words");
            return text;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            Log.Error("File transcription failed", ex);
            Fail(ex is TranscriptionException tx ? tx.Message : "Could not transcribe the file: " + ex.Message);
            return null;
        }
        finally
        {
            if (engineHeld) _engineGate.Release();
            _transcribeCts?.Dispose();
            _transcribeCts = null;
            SetState(DictationState.Idle);
        }
    }

    /// <summary>
    /// Normalises whitespace and removes spaces before punctuation. Casing and the words
    /// themselves are left untouched.
    /// </summary>
    public static string Clean(string text)
    {
        // For example, " hi  there , ok ." is trimmed and collapsed to "hi there , ok ." and then
        // becomes "hi there, ok.".
        text = Spaces().Replace(text.Trim(), " ");
        return SpaceBeforePunctuation().Replace(text, "$1");
    }

    /// <summary>
    /// Counts runs of non-space characters and relies on Clean having turned all whitespace into
    /// single spaces; "hi there, ok." counts as 3.
    /// </summary>
    private static int WordCount(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuation();

    private void SetState(DictationState state)
    {
        // Setting the current state again logs nothing and raises no StateChanged.
        if (State == state) return;
        Log.Info($"State: {State} -> {state}");
        State = state;
        StateChanged?.Invoke(state);
    }

    private void Status(string message, bool error) => StatusChanged?.Invoke(message, error);

    private void Speak(string message)
    {
        // Announcements depend on this setting, while status text is raised regardless.
        if (Settings.AnnounceWithScreenReader) Announce?.Invoke(message);
    }

    private void Fail(string message)
    {
        // Every failure the user is told about is logged, sounded if sounds are on, spoken and
        // shown as an error status.
        Log.Warn("Told the user: " + message);
        if (Settings.PlaySounds) Sounds.Error();
        Speak(message);
        Status(message, error: true);
    }

    public void Dispose()
    {
        // Stops any capture and frees the loaded engine.
        _recorder.Dispose();
        _engine?.Dispose();
    }
}
