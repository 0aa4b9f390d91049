// Stand-in, compiled off Windows only, for the WASAPI types of NAudio's Windows package that
// AudioRecorder uses. There is one capture device, always active, which records silence as
// 48 kHz stereo float in buffers of the asked length until it is stopped, so the recording path
// runs end to end on a machine without Windows audio.

using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum Role { Console, Multimedia, Communications }

public sealed class MMDevice
{
    internal MMDevice(string id, string friendlyName)
    {
        ID = id;
        FriendlyName = friendlyName;
    }

    public string ID { get; }
    public string FriendlyName { get; }
    public DeviceState State => DeviceState.Active;
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private static readonly MMDevice _silence = new("stand-in-silence", "Silent stand-in microphone");

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
        dataFlow != DataFlow.Render && stateMask.HasFlag(DeviceState.Active) ? [_silence] : [];

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        dataFlow != DataFlow.Render ? _silence : throw new InvalidOperationException("There is no playback device.");

    public MMDevice GetDevice(string id) =>
        id == _silence.ID ? _silence : throw new ArgumentException("No such device: " + id);

    public void Dispose()
    {
    }
}

public sealed class WasapiCapture : IDisposable
{
    private readonly int _bufferMilliseconds;
    private CancellationTokenSource? _stop;

    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _bufferMilliseconds = audioBufferMillisecondsLength;
    }

    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_stop is not null) throw new InvalidOperationException("Already recording.");
        var stop = _stop = new CancellationTokenSource();
        var buffer = new byte[WaveFormat.AverageBytesPerSecond * _bufferMilliseconds / 1000];
        new Thread(() =>
        {
            // Paced by the clock, as a real device delivers a buffer each period.
            while (!stop.Token.WaitHandle.WaitOne(_bufferMilliseconds))
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true, Name = "Stand-in capture" }.Start();
    }

    public void StopRecording() => _stop?.Cancel();

    public void Dispose() => StopRecording();
}
