using System.Runtime.InteropServices;

namespace Whisperpad.Core.Platform;

/// <summary>
/// Short cues, so the user knows without looking that recording started, stopped, was cancelled
/// or failed: a rising pair, a falling pair, one low note, and a low buzz. They play
/// asynchronously and never throw; a machine without sound just stays quiet.
/// </summary>
public static class Sounds
{
    private static readonly byte[] _start = Tones(660, 880);
    private static readonly byte[] _stop = Tones(880, 660);
    private static readonly byte[] _cancelled = Tones(440);
    private static readonly byte[] _error = Tones(220, 180, 220);

    public static void Start() => Play(_start);
    public static void Stop() => Play(_stop);
    public static void Cancelled() => Play(_cancelled);
    public static void Error() => Play(_error);

    /// <summary>
    /// Notes of 90 ms each with soft edges, as a WAV in pinned memory: PlaySound reads the buffer
    /// after it returns, so the collector must never move it.
    /// </summary>
    private static byte[] Tones(params int[] frequencies)
    {
        const int noteLength = AudioClip.Rate * 90 / 1000, fade = AudioClip.Rate / 100;
        var samples = new float[noteLength * frequencies.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            var inNote = i % noteLength;
            var envelope = Math.Min(1f, Math.Min(inNote, noteLength - inNote) / (float)fade);
            samples[i] = 0.3f * envelope * MathF.Sin(2 * MathF.PI * frequencies[i / noteLength] * inNote / AudioClip.Rate);
        }
        var wav = new AudioClip(samples).ToWav();
        var pinned = GC.AllocateArray<byte>(wav.Length, pinned: true);
        wav.CopyTo(pinned, 0);
        return pinned;
    }

    private static void Play(byte[] wav)
    {
        try
        {
            PlaySound(wav, 0, SndMemory | SndAsync | SndNodefault);
        }
        catch (Exception ex)
        {
            Log.Warn("Could not play a sound: " + ex.Message);
        }
    }

    private const uint SndAsync = 0x0001, SndNodefault = 0x0002, SndMemory = 0x0004;

    [DllImport("winmm.dll")]
    private static extern bool PlaySound(byte[] sound, nint module, uint flags);
}
