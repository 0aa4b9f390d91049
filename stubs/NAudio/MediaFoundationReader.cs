// Stand-in, compiled off Windows only, for NAudio's MediaFoundationReader, which decodes MP3, M4A
// and the other compressed formats through Windows Media Foundation. Here the file is handed to
// ffmpeg (Debian's ffmpeg package), which decodes it to 16 kHz mono float samples.

using System.Diagnostics;
using System.ComponentModel;

namespace NAudio.Wave;

public sealed class MediaFoundationReader : WaveStream
{
    private readonly MemoryStream _samples = new();

    public MediaFoundationReader(string file)
    {
        var start = new ProcessStartInfo("ffmpeg")
        {
            ArgumentList = { "-nostdin", "-v", "error", "-i", file, "-f", "f32le", "-ac", "1", "-ar", "16000", "-" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process ffmpeg;
        try
        {
            ffmpeg = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException("Reading this kind of file needs ffmpeg, which is not installed.", ex);
        }
        using (ffmpeg)
        {
            var errors = ffmpeg.StandardError.ReadToEndAsync();
            ffmpeg.StandardOutput.BaseStream.CopyTo(_samples);
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
                throw new InvalidDataException($"ffmpeg could not read {Path.GetFileName(file)}: {errors.Result.Trim()}");
        }
        _samples.Position = 0;
    }

    public override WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(16_000, 1);

    public override long Length => _samples.Length;

    public override long Position
    {
        get => _samples.Position;
        set => _samples.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);
}
