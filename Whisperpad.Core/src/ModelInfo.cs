namespace Whisperpad.Core;

/// <summary>
/// One file of a model: the name it is saved under (which may hold a sub-folder, such as
/// "tokenizer/vocab.json"), where it is downloaded from, and its size for the progress total.
/// </summary>
public sealed record ModelFile(string LocalName, string Url, long Size);

/// <summary>
/// A model the user can pick: a local one with the files to download, or a cloud provider's
/// entry, which has no files and names its provider.
/// </summary>
public sealed record ModelInfo(string Id, string Name, ModelKind Kind, string Summary, string Languages,
    IReadOnlyList<ModelFile> Files, bool IsRecommended = false, string? DefaultLanguage = null, string ProviderId = "")
{
    public bool IsLocal => Kind != ModelKind.Cloud;

    /// <summary>What a download takes, and the disk space it needs.</summary>
    public long SizeBytes => Files.Sum(f => f.Size);
}
