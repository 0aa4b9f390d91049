/*
 * Holds the hard-coded catalog of transcription models: local models whose files are downloaded
 * from Hugging Face, and one cloud entry per provider. Each local file is built by Hf, which turns
 * a repo and a file path into a resolve/main URL with its expected byte size; the local name is
 * the same path unless localName is given. CloudModels is built from CloudProviders when the class
 * initializes, and static initializers run in textual order, so CloudProviders must stay declared
 * above CloudModels or initialization fails. All lists local entries first, then cloud ones, and
 * Find and Provider search these lists by id. Languages feeds the picker, where the empty code
 * means automatic detection.
 */
namespace Whisperpad.Core;

/// <summary>The models Whisperpad can use.</summary>
public static class ModelCatalog
{
    /// <summary>The default model to use when nothing else is chosen.</summary>
    public const string DefaultModelId = "parakeet-tdt-0.6b-v3";

    // The Hugging Face repos the model files are downloaded from.
    private const string ParakeetV3Repo = "csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8";
    /// <summary>
    /// Same four file names as the v3 repo, but different byte sizes, so each repo needs its own
    /// entries.
    /// </summary>
    private const string ParakeetV2Repo = "csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8";
    /// <summary>
    /// The Cohere encoder comes as two files: a small encoder.int8.onnx graph and
    /// encoder.int8.onnx.data, which holds its external tensor data (about 2.7 GB). No localName is
    /// passed, so both keep the names the ONNX graph expects to find side by side.
    /// </summary>
    private const string CohereRepo = "csukuangfj2/sherpa-onnx-cohere-transcribe-14-lang-int8-2026-04-01";
    /// <summary>
    /// The tokenizer files sit under a "tokenizer/" folder in this repo. Hf is called without
    /// localName, so their local names keep that "tokenizer/" prefix.
    /// </summary>
    private const string Qwen3Repo = "csukuangfj2/sherpa-onnx-qwen3-asr-0.6B-int8-2026-03-25";
    /// <summary>
    /// This repo holds many ggml files. Each Whisper entry picks one and passes localName
    /// "model.bin", so whichever quantized file is chosen, it is stored under the same local name.
    /// </summary>
    private const string WhisperRepo = "ggerganov/whisper.cpp";

    /// <summary>A file hosted on a Hugging Face repo's <c>resolve/main</c> endpoint.</summary>
    private static ModelFile Hf(string repo, string file, long size, string? localName = null) =>
        new(localName ?? file, $"https://huggingface.co/{repo}/resolve/main/{file}", size);

    /// <summary>Every local model, followed by the cloud providers.</summary>
    public static IEnumerable<ModelInfo> All => LocalModels.Concat(CloudModels);

    /// <summary>
    /// Searches All on every call, local entries before cloud ones, so if an id were ever
    /// duplicated the local entry would win. The match is exact and case-sensitive: "cloud-groq"
    /// finds the Groq cloud entry, while "Cloud-Groq" or an unknown id returns null.
    /// </summary>
    public static ModelInfo? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Takes the bare provider id such as "groq", not the "cloud-groq" model id. That bare id is
    /// the one stored in a cloud ModelInfo's ProviderId. Returns null when no provider matches.
    /// </summary>
    public static CloudProvider? Provider(string id) => CloudProviders.FirstOrDefault(p => p.Id == id);

    // --- CLOUD PROVIDERS -------------------------------------------
    public static IReadOnlyList<CloudProvider> CloudProviders { get; } =
    [
        new("openai", "OpenAI", "https://platform.openai.com/api-keys",
            ["gpt-transcribe", "gpt-4o-mini-transcribe", "gpt-4o-transcribe", "whisper-1"],
            "GPT-Transcribe: very high accuracy across many languages."),
        new("elevenlabs", "ElevenLabs", "https://elevenlabs.io/app/settings/api-keys",
            ["scribe_v2"], "Scribe v2: excellent accuracy in 99 languages."),
        new("deepgram", "Deepgram", "https://console.deepgram.com/",
            ["nova-3"], "Nova-3: fast and accurate, strong with names and jargon."),
        new("groq", "Groq", "https://console.groq.com/keys",
            ["whisper-large-v3-turbo", "whisper-large-v3"], "Whisper large-v3 on Groq hardware: extremely fast, generous free tier."),
        new("mistral", "Mistral", "https://console.mistral.ai/api-keys",
            ["voxtral-mini-latest"], "Voxtral Mini Transcribe: accurate and inexpensive."),
    ];

    // --- LOCAL MODELS ----------------------------------------
    public static IReadOnlyList<ModelInfo> LocalModels { get; } =
    [
        new("parakeet-tdt-0.6b-v3", "Parakeet TDT 0.6B v3", ModelKind.SherpaTransducer,
            "Recommended. Near the top of the accuracy rankings and extremely fast, even on a CPU. Adds punctuation and capitals.",
            "25 European languages, detected automatically",
            [
                Hf(ParakeetV3Repo, "encoder.int8.onnx", 652_184_281),
                Hf(ParakeetV3Repo, "decoder.int8.onnx", 11_845_275),
                Hf(ParakeetV3Repo, "joiner.int8.onnx", 6_355_277),
                Hf(ParakeetV3Repo, "tokens.txt", 93_939),
            ],
            IsRecommended: true),

        new("parakeet-tdt-0.6b-v2", "Parakeet TDT 0.6B v2 (English)", ModelKind.SherpaTransducer,
            "English only. Slightly more accurate than v3 on English, just as fast.",
            "English",
            [
                Hf(ParakeetV2Repo, "encoder.int8.onnx", 652_184_296),
                Hf(ParakeetV2Repo, "decoder.int8.onnx", 7_257_753),
                Hf(ParakeetV2Repo, "joiner.int8.onnx", 1_739_080),
                Hf(ParakeetV2Repo, "tokens.txt", 9_384),
            ]),

        new("cohere-transcribe", "Cohere Transcribe", ModelKind.SherpaCohere,
            "The most accurate model here. Large and slower; best with a fast CPU. Needs the language set, English is used on automatic.",
            "14 languages: English, French, German, Italian, Spanish, Portuguese, Greek, Dutch, Polish, Chinese, Japanese, Korean, Vietnamese, Arabic",
            [
                Hf(CohereRepo, "encoder.int8.onnx", 3_090_822),
                Hf(CohereRepo, "encoder.int8.onnx.data", 2_731_503_072),
                Hf(CohereRepo, "decoder.int8.onnx", 153_250_705),
                Hf(CohereRepo, "tokens.txt", 207_437),
            ],
            DefaultLanguage: "en"),

        new("qwen3-asr-0.6b", "Qwen3-ASR 0.6B", ModelKind.SherpaQwen3,
            "Very accurate and multilingual, including Chinese dialects. Detects the language itself.",
            "30 languages and 22 Chinese dialects, detected automatically",
            [
                Hf(Qwen3Repo, "conv_frontend.onnx", 44_148_281),
                Hf(Qwen3Repo, "encoder.int8.onnx", 182_491_662),
                Hf(Qwen3Repo, "decoder.int8.onnx", 755_914_231),
                Hf(Qwen3Repo, "tokenizer/merges.txt", 1_671_853),
                Hf(Qwen3Repo, "tokenizer/tokenizer_config.json", 12_487),
                Hf(Qwen3Repo, "tokenizer/vocab.json", 2_776_833),
            ]),

        new("whisper-large-v3-turbo", "Whisper large-v3 turbo", ModelKind.WhisperCpp,
            "Widest language coverage, including Urdu, Hindi and Arabic. Uses your graphics card when it can.",
            "99 languages, detected automatically",
            [Hf(WhisperRepo, "ggml-large-v3-turbo-q8_0.bin", 874_188_075, localName: "model.bin")]),

        new("whisper-small", "Whisper small", ModelKind.WhisperCpp,
            "Small and quick to download. Fine for older computers, less accurate than the others.",
            "99 languages, detected automatically",
            [Hf(WhisperRepo, "ggml-small-q8_0.bin", 264_464_607, localName: "model.bin")]),
    ];

    // --- CLOUD MODEL ENTRIES -----------------------------------------
    /// <summary>One cloud entry per provider, each pinned to that provider,
    /// so <c>cloud-openai</c>, <c>cloud-groq</c> and so on each work on their own.</summary>
    public static IReadOnlyList<ModelInfo> CloudModels { get; } = CloudProviders.Select(p => new ModelInfo(
        $"cloud-{p.Id}", $"{p.Name} (cloud)", ModelKind.Cloud, p.Summary, "Many languages",
        Array.Empty<ModelFile>(), ProviderId: p.Id)).ToList();

    // --- LANGUAGE PICKER -----------------------------------------
    /// <summary>The settings page's language picker. "" is automatic.</summary>
    public static IReadOnlyList<(string Code, string Display)> Languages { get; } =
    [
        ("", "Detect automatically"),
        ("en", "English"), ("ar", "Arabic"), ("bn", "Bengali"), ("bg", "Bulgarian"),
        ("zh", "Chinese"), ("hr", "Croatian"), ("cs", "Czech"), ("da", "Danish"),
        ("nl", "Dutch"), ("et", "Estonian"), ("fi", "Finnish"), ("fr", "French"),
        ("de", "German"), ("el", "Greek"), ("he", "Hebrew"), ("hi", "Hindi"),
        ("hu", "Hungarian"), ("id", "Indonesian"), ("it", "Italian"), ("ja", "Japanese"),
        ("ko", "Korean"), ("lv", "Latvian"), ("lt", "Lithuanian"), ("ms", "Malay"),
        ("mt", "Maltese"), ("no", "Norwegian"), ("fa", "Persian"), ("pl", "Polish"),
        ("pt", "Portuguese"), ("pa", "Punjabi"), ("ro", "Romanian"), ("ru", "Russian"),
        ("sk", "Slovak"), ("sl", "Slovenian"), ("es", "Spanish"), ("sv", "Swedish"),
        ("ta", "Tamil"), ("th", "Thai"), ("tr", "Turkish"), ("uk", "Ukrainian"),
        ("ur", "Urdu"), ("vi", "Vietnamese"), ("cy", "Welsh"),
    ];
}
