using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Whisperpad.Core;

public sealed record Microphone(string Id, string Name);

/// <summary>
/// Prepares audio for transcription.
///
/// Whisper wants 16 kHz mono 16-bit PCM; recordings often run at 44.1 or 48 kHz,
/// often stereo. NAudio's WDL resampler handles the conversion.
/// </summary>
public sealed class AudioClip
{
    public const int Rate = 16_000;

    /// <summary>Float samples at 16 kHz, mono.</summary>
    public AudioClip(float[] samples) => Samples = samples;

    public float[] Samples { get; }
    public TimeSpan Duration => TimeSpan.FromSeconds(Samples.Length / (double)Rate);

    public float Peak => Samples.Length == 0 ? 0 : Samples.Max(MathF.Abs);

    /// <summary>True when nothing above room-noise level was captured.</summary>
    public bool IsSilent => Peak < 0.015f;

    /// <summary>
    /// Removes leading and trailing silence. Whisper hallucinates on dead air; a
    /// clip of "thank you for watching" out of silence is a well-known failure.
    /// </summary>
    public AudioClip TrimSilence()
    {
        const int window = Rate / 50; // 20 ms
        const float threshold = 0.01f;
        const int keepPad = Rate * 3 / 10; // 300 ms of context either side

        int first = -1, last = -1;
        // Only whole 20 ms windows are measured; any tail shorter than a window is never tested
        // and is kept only through the padding.
        for (int i = 0; i + window <= Samples.Length; i += window)
        {
            double sum = 0;
            for (int j = i; j < i + window; j++) sum += Samples[j] * Samples[j];
            if (Math.Sqrt(sum / window) > threshold)
            {
                if (first < 0) first = i;
                last = i + window;
            }
        }
        // If no window exceeds the threshold, the clip is returned unchanged rather than emptied.
        if (first < 0) return this;
        // With padding, speech starting at 1.0 s keeps audio from 0.7 s; the bounds clamp so the
        // pad never runs past either end.
        first = Math.Max(0, first - keepPad);
        last = Math.Min(Samples.Length, last + keepPad);
        return new AudioClip(Samples[first..last]);
    }

    /// <summary>Splits into chunks of at most <paramref name="maxSeconds"/>, cutting at the quietest spot near each boundary.</summary>
    public IReadOnlyList<float[]> SplitAtPauses(double maxSeconds)
    {
        var maxSamples = (int)(maxSeconds * Rate);
        if (Samples.Length <= maxSamples) return [Samples];

        var chunks = new List<float[]>();
        int pos = 0;
        while (Samples.Length - pos > maxSamples)
        {
            // A maxSeconds below 5 makes this start before pos, and a negative index would fail,
            // so limits are expected to be well above 5 s.
            int searchFrom = pos + maxSamples - Rate * 5; // look within the last 5 s
            int cut = pos + maxSamples;
            const int window = Rate / 20;
            double quietest = double.MaxValue;
            // Windows of 50 ms step by 25 ms, so they overlap by half and the cut lands at the
            // centre of the quietest window.
            for (int i = searchFrom; i + window <= pos + maxSamples; i += window / 2)
            {
                double sum = 0;
                for (int j = i; j < i + window; j++) sum += Samples[j] * Samples[j];
                // The cut is always at or before pos + maxSamples, so each chunk stays within the
                // limit; the final remainder is at most maxSamples too.
                if (sum < quietest) { quietest = sum; cut = i + window / 2; }
            }
            chunks.Add(Samples[pos..cut]);
            pos = cut;
        }
        chunks.Add(Samples[pos..]);
        return chunks;
    }

    public byte[] ToWav()
    {
        // The capacity of 44 plus 2 bytes per sample allows for a standard WAV header and 16-bit
        // mono data.
        using var stream = new MemoryStream(44 + Samples.Length * 2);
        using (var writer = new WaveFileWriter(stream, new WaveFormat(Rate, 16, 1)))
        {
            var pcm = new byte[Samples.Length * 2];
            for (int i = 0; i < Samples.Length; i++)
            {
                // Samples are clamped before the cast, so values outside -1 to 1 saturate instead
                // of wrapping around.
                var v = (short)Math.Clamp(Samples[i] * 32767f, short.MinValue, short.MaxValue);
                // Low byte first, because WAV PCM is little-endian.
                pcm[2 * i] = (byte)v;
                pcm[2 * i + 1] = (byte)(v >> 8);
            }
            writer.Write(pcm, 0, pcm.Length);
        }
        return stream.ToArray();
    }

    public static AudioClip FromFile(string path)
    {
        using WaveStream source = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? new WaveFileReader(path)
            : new MediaFoundationReader(path);

        ISampleProvider provider = source.ToSampleProvider();
        if (provider.WaveFormat.Channels > 1) provider = new StereoToMonoOrDownmix(provider);
        if (provider.WaveFormat.SampleRate != Rate)
            provider = new WdlResamplingSampleProvider(provider, Rate);

        var all = new List<float>();
        var buf = new float[Rate]; // 1 s at a time
        int n;
        while ((n = provider.Read(buf, 0, buf.Length)) > 0) all.AddRange(buf.AsSpan(0, n));
        return new AudioClip([.. all]);
    }

    sealed class StereoToMonoOrDownmix(ISampleProvider source) : ISampleProvider
    {
        readonly ISampleProvider _source = source;
        readonly int _channels = source.WaveFormat.Channels;
        float[] _buffer = [];

        public WaveFormat WaveFormat { get; } =
            WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var need = count * _channels;
            if (_buffer.Length < need) _buffer = new float[need];
            // Integer division drops any incomplete trailing frame.
            int framesRead = _source.Read(_buffer, 0, need) / _channels;
            for (int i = 0; i < framesRead; i++)
            {
                float sum = 0;
                for (int c = 0; c < _channels; c++) sum += _buffer[i * _channels + c];
                buffer[offset + i] = sum / _channels;
            }
            return framesRead;
        }
    }

    /// <summary>Wraps a float array as an ISampleProvider for the resampler.</summary>
    internal sealed class ArraySource : ISampleProvider
    {
        readonly float[] _samples;
        int _pos;
        public ArraySource(float[] samples, int rate) { _samples = samples; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            var n = Math.Min(count, _samples.Length - _pos);
            Array.Copy(_samples, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }
    }

    /// <summary>Resample a whole array — used for mic capture, which arrives at the device rate.</summary>
    internal static float[] Resample(float[] samples, int fromRate)
    {
        if (fromRate == Rate) return samples;
        var src = new ArraySource(samples, fromRate);
        var resampler = new WdlResamplingSampleProvider(src, Rate);
        // The output has one extra second of room beyond the exact ratio, so 48 000 samples at 48
        // kHz give 16 000 plus 16 000 slots.
        var output = new float[(long)samples.Length * Rate / fromRate + Rate];
        int written = 0, n;
        while ((n = resampler.Read(output, written, Math.Min(Rate, output.Length - written))) > 0)
        {
            written += n;
            if (written >= output.Length) break;
        }
        return output[..written];
    }
}
