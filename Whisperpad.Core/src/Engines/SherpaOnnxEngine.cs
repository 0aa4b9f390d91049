using SherpaOnnx;

namespace Whisperpad.Core.Engines;

/// <summary>
/// The sherpa-onnx models: Parakeet transducers, Cohere Transcribe and Qwen3-ASR. Each model's
/// files are those ModelCatalog lists for it.
/// </summary>
public sealed class SherpaOnnxEngine : ITranscriptionEngine
{
    private readonly ModelStore _store;
    /// <summary>One recognizer, used by one call at a time.</summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private OfflineRecognizer? _recognizer;
    /// <summary>The language the recognizer was built for; Cohere takes it at load time.</summary>
    private string? _language;

    public SherpaOnnxEngine(ModelInfo model, ModelStore store)
    {
        Model = model;
        _store = store;
    }

    public ModelInfo Model { get; }

    public string Hardware => $"CPU, {EngineFactory.CpuThreads} threads";

    /// <summary>
    /// Holding _busy means a load never rebuilds the recognizer while a transcription is using it.
    /// A model with no default language is loaded with "".
    /// </summary>
    public async Task LoadAsync(CancellationToken ct)
    {
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() => EnsureLoaded(Model.DefaultLanguage ?? ""), ct).ConfigureAwait(false);
        }
        finally { _busy.Release(); }
    }

    public async Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct)
    {
        await _busy.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only Cohere needs to be told the language; it falls back to the model's default.
            var language = Model.Kind == ModelKind.SherpaCohere && !string.IsNullOrEmpty(request.Language)
                ? request.Language
                : Model.DefaultLanguage ?? "";
            // Task.Run gets ct, so a token cancelled before the work starts skips it entirely.
            return await Task.Run(() =>
            {
                // For Cohere, a request in another language rebuilds the recognizer. Alternating
                // languages therefore reloads the model on every call.
                var recognizer = EnsureLoaded(language);
                using var stream = recognizer.CreateStream();
                stream.AcceptWaveform(AudioClip.Rate, request.Audio.Samples);
                // This is the last cancellation check. Once Decode starts, ct cannot stop it.
                ct.ThrowIfCancellationRequested();
                recognizer.Decode(stream);
                // An empty language is reported as null rather than "".
                return new TranscriptionResult(stream.Result.Text.Trim(), language.Length > 0 ? language : null);
            }, ct).ConfigureAwait(false);
        }
        finally { _busy.Release(); }
    }

    private OfflineRecognizer EnsureLoaded(string language)
    {
        // A loaded recognizer serves transducer and Qwen3 models whatever the language. Cohere
        // reuses it only when it was built for this language.
        if (_recognizer is not null && (Model.Kind != ModelKind.SherpaCohere || _language == language)) return _recognizer;
        // This is checked before anything is disposed, so a missing download leaves the current
        // recognizer in place.
        if (!_store.IsInstalled(Model))
            throw new TranscriptionException(Model.Name + " is not downloaded yet. Download it on the Models page.");

        // The old recognizer is cleared first, so a failed build leaves _recognizer null rather
        // than disposed, and the next call tries again.
        _recognizer?.Dispose();
        _recognizer = null;
        try
        {
            _recognizer = new OfflineRecognizer(Config(language));
            // _language is set only after the constructor succeeds.
            _language = language;
        }
        catch (Exception ex)
        {
            throw new TranscriptionException(Model.Name + " could not be loaded. The download may be damaged; try deleting and downloading it again.", ex);
        }
        Log.Info($"Loaded {Model.Id} on {Hardware}");
        return _recognizer;
    }

    private OfflineRecognizerConfig Config(string language)
    {
        string File(string name) => _store.FilePath(Model, name);

        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = AudioClip.Rate;
        config.FeatConfig.FeatureDim = 80;
        config.DecodingMethod = "greedy_search";
        config.ModelConfig.NumThreads = EngineFactory.CpuThreads;
        config.ModelConfig.Provider = "cpu";
        switch (Model.Kind)
        {
            case ModelKind.SherpaTransducer:
                config.ModelConfig.Transducer.Encoder = File("encoder.int8.onnx");
                config.ModelConfig.Transducer.Decoder = File("decoder.int8.onnx");
                config.ModelConfig.Transducer.Joiner = File("joiner.int8.onnx");
                config.ModelConfig.Tokens = File("tokens.txt");
                config.ModelConfig.ModelType = "nemo_transducer";
                break;
            case ModelKind.SherpaCohere:
                // The encoder's weights sit beside it in encoder.int8.onnx.data, found by name.
                config.ModelConfig.CohereTranscribe.Encoder = File("encoder.int8.onnx");
                config.ModelConfig.CohereTranscribe.Decoder = File("decoder.int8.onnx");
                config.ModelConfig.CohereTranscribe.Language = language;
                config.ModelConfig.Tokens = File("tokens.txt");
                break;
            case ModelKind.SherpaQwen3:
                config.ModelConfig.Qwen3Asr.ConvFrontend = File("conv_frontend.onnx");
                config.ModelConfig.Qwen3Asr.Encoder = File("encoder.int8.onnx");
                config.ModelConfig.Qwen3Asr.Decoder = File("decoder.int8.onnx");
                config.ModelConfig.Qwen3Asr.Tokenizer = File("tokenizer");
                break;
            default:
                throw new TranscriptionException($"{Model.Name} is not a sherpa-onnx model.");
        }
        return config;
    }

    public void Dispose()
    {
        _recognizer?.Dispose();
        _recognizer = null;
    }
}
