namespace Whisperpad.Core.Engines;

/// <summary>Picks the engine that runs a model, by its kind.</summary>
public static class EngineFactory
{
    /// <summary>One core is left free, so the app receiving the text stays responsive.</summary>
    public static int CpuThreads => Math.Max(1, Environment.ProcessorCount - 1);

    public static ITranscriptionEngine Create(ModelInfo model, ModelStore store, ApiKeyVault vault, AppSettings settings) =>
        model.Kind switch
        {
            ModelKind.WhisperCpp => new WhisperCppEngine(model, store, settings.UseGpu),
            ModelKind.Cloud => new CloudEngine(model, vault, settings),
            _ => new SherpaOnnxEngine(model, store),
        };
}
