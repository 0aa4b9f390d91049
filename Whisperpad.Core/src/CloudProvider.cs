namespace Whisperpad.Core;

/// <summary>One cloud transcription provider: where to get its key, and its models.</summary>
public sealed record CloudProvider(string Id, string Name, string KeyPageUrl, IReadOnlyList<string> Models, string Summary)
{
    /// <summary>The model used when one isn't chosen.</summary>
    public string DefaultModel => Models[0];
}
