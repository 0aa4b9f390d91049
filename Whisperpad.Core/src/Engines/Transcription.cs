namespace Whisperpad.Core.Engines;

/// <summary>What one engine call works on: 16 kHz mono audio and the user's language and hints.</summary>
/// <param name="Language">A code from ModelCatalog.Languages; "" lets the model decide.</param>
public sealed record TranscriptionRequest(AudioClip Audio, string Language, string VocabularyHints);

/// <summary>The text, and the language the model heard when it says so.</summary>
public sealed record TranscriptionResult(string Text, string? Language);

/// <summary>
/// A failure whose message is written for the user: the controller shows it as it is, while any
/// other exception gets a generic prefix.
/// </summary>
public sealed class TranscriptionException(string message, Exception? inner = null) : Exception(message, inner);
