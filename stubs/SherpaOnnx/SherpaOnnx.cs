// Stand-in for the sherpa-onnx .NET package (org.k2fsa.sherpa.onnx), which the package registry
// here does not serve. It has only the members SherpaOnnxEngine calls, under the same names. It
// runs no model: it checks that the model files it is given exist, as the real library fails to
// load without them, and its text says how much audio reached it.

namespace SherpaOnnx;

public struct FeatureConfig
{
    public FeatureConfig()
    {
    }

    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig()
    {
    }

    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public struct OfflineCohereTranscribeModelConfig
{
    public OfflineCohereTranscribeModelConfig()
    {
    }

    public string Encoder = "";
    public string Decoder = "";
    public string Language = "";
}

public struct OfflineQwen3AsrModelConfig
{
    public OfflineQwen3AsrModelConfig()
    {
    }

    public string ConvFrontend = "";
    public string Encoder = "";
    public string Decoder = "";
    /// <summary>A folder, not a file.</summary>
    public string Tokenizer = "";
}

public struct OfflineModelConfig
{
    public OfflineModelConfig()
    {
    }

    public OfflineTransducerModelConfig Transducer = new();
    public OfflineCohereTranscribeModelConfig CohereTranscribe = new();
    public OfflineQwen3AsrModelConfig Qwen3Asr = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string Provider = "cpu";
    public string ModelType = "";
}

public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig()
    {
    }

    public FeatureConfig FeatConfig = new();
    public OfflineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
}

public sealed class OfflineRecognizerResult(string text)
{
    public string Text { get; } = text;
}

public sealed class OfflineStream : IDisposable
{
    private readonly List<float> _samples = [];
    private int _sampleRate = 16000;

    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        _sampleRate = sampleRate;
        _samples.AddRange(samples);
    }

    internal double Seconds => _samples.Count / (double)_sampleRate;

    public void Dispose()
    {
    }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        string[] files =
        [
            model.Tokens, model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner,
            model.CohereTranscribe.Encoder, model.CohereTranscribe.Decoder,
            model.Qwen3Asr.ConvFrontend, model.Qwen3Asr.Encoder, model.Qwen3Asr.Decoder,
        ];
        var given = files.Where(f => f.Length > 0).ToList();
        if (given.Count == 0) throw new ArgumentException("No model files were given.");
        foreach (var file in given.Where(f => !File.Exists(f)))
            throw new FileNotFoundException("Model file not found: " + file, file);
        if (model.Qwen3Asr.Tokenizer.Length > 0 && !Directory.Exists(model.Qwen3Asr.Tokenizer))
            throw new DirectoryNotFoundException("Tokenizer folder not found: " + model.Qwen3Asr.Tokenizer);
    }

    public OfflineStream CreateStream() => new();

    /// <summary>
    /// Unlike the real library, this Decode runs no model: the result only reports the audio it was
    /// given, as samples over the last sample rate passed to AcceptWaveform, so 32,000 samples at
    /// 16,000 Hz read "2.00 seconds".
    /// </summary>
    public void Decode(OfflineStream stream) =>
        stream.Result = new OfflineRecognizerResult($"The sherpa-onnx stand-in received {stream.Seconds:0.00} seconds of audio.");

    /// <summary>
    /// Frees nothing here, where the real recognizer releases its native model.
    /// </summary>
    public void Dispose()
    {
    }
}
