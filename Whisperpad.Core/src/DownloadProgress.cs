namespace Whisperpad.Core;

/// <summary>What's happening with a model download: bytes so far out of the total, the
/// average speed, and which file it's currently on. <see cref="Fraction"/> is what a
/// progress bar reads.</summary>
public sealed record DownloadProgress(string ModelId, long BytesDone, long BytesTotal, double BytesPerSecond,
    string CurrentFile)
{
    /// <summary>
    /// Returns 0 when the total is unknown or zero, and is capped at 1 if the bytes overshoot. For
    /// example, 500 of 1000 bytes gives 0.5.
    /// </summary>
    public double Fraction => BytesTotal > 0 ? Math.Clamp((double)BytesDone / BytesTotal, 0, 1) : 0;
}
