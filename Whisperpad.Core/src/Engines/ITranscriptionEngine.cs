namespace Whisperpad.Core.Engines;

/// <summary>
/// Engines own native resources, hence IDisposable.
/// </summary>
public interface ITranscriptionEngine : IDisposable
{
    ModelInfo Model { get; }

    /// <summary>Human-readable description of what it's running on, for the model page.</summary>
    string Hardware { get; }

    Task LoadAsync(CancellationToken ct);
    Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct);
}
