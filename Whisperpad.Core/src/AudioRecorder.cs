/*
 * Opens a WASAPI capture device, mixes each incoming buffer down to mono floats in the -1 to 1
 * range and keeps them at the device's own rate, then resamples once when recording stops. Start
 * picks the device and begins capture. OnData runs on the capture callback, appending samples and
 * raising the level and limit events. StopAsync stops the stream, waits briefly for the stopped
 * callback and hands back the buffer. _gate guards the sample list, the capture object and
 * IsRecording, and OnData checks IsRecording before appending, so nothing is added once a stop has
 * begun.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Whisperpad.Core;

/// <summary>
/// Captures the microphone as 16 kHz mono samples, which is what Whisper expects.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    /// <summary>
    /// Taken both by the caller's thread and by the capture callback; the events are raised after
    /// it is released, so handlers run without it held.
    /// </summary>
    private readonly object _gate = new();
    private WasapiCapture? _capture;
    /// <summary>
    /// Holds samples at _deviceRate, not 16 kHz, and is replaced with a fresh list on each Start
    /// and after each stop.
    /// </summary>
    private List<float> _samples = new();
    private int _deviceRate;
    private TimeSpan _maxDuration;
    /// <summary>
    /// Completed by OnStopped, which lets StopAsync wait for the driver to finish delivering
    /// buffers before it takes the samples.
    /// </summary>
    private TaskCompletionSource? _stopped;

    /// <summary>Given when neither the chosen microphone nor a Windows default can be had.</summary>
    private const string NoMicrophone =
        "No microphone was found. Check one is connected and enabled in Windows sound settings.";

    /// <summary>Normalised 0 to 1 input level, for the UI's level meter.</summary>
    public event Action<float>? LevelChanged;

    /// <summary>The maximum recording length was reached; the app should stop and transcribe.</summary>
    public event Action? LimitReached;

    /// <summary>The stream failed mid-recording, for example the microphone was unplugged.</summary>
    public event Action<Exception>? Failed;

    public bool IsRecording { get; private set; }
    public string? DeviceName { get; private set; }

    /// <summary>
    /// Lists active capture endpoints only; any failure while enumerating is logged and gives an
    /// empty list instead of an exception.
    /// </summary>
    public static IReadOnlyList<Microphone> ListMicrophones()
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            return e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new Microphone(d.ID, d.FriendlyName))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn("Could not list microphones: " + ex.Message);
            return Array.Empty<Microphone>();
        }
    }

    public void Start(string deviceId, TimeSpan maxDuration)
    {
        lock (_gate)
        {
            // A second Start while recording is ignored, so the existing capture and its samples
            // are kept.
            if (IsRecording) return;

            using var e = new MMDeviceEnumerator();
            MMDevice device;
            try
            {
                // A null or empty id means the Windows default communications microphone.
                device = !string.IsNullOrEmpty(deviceId)
                    ? e.GetDevice(deviceId)
                    : e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                // A device that exists but is not active is treated like a failed lookup and falls
                // into the catch clauses below.
                if (device.State != DeviceState.Active) throw new InvalidOperationException();
            }
            catch when (!string.IsNullOrEmpty(deviceId))
            {
                // Only reached when a specific id was given: any failure with it, including the
                // inactive case above, falls back once to the default device. Without an id, the
                // next catch wraps the error instead.
                Log.Warn("Selected microphone unavailable, using the Windows default");
                try { device = e.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); }
                catch (Exception ex) { throw new InvalidOperationException(NoMicrophone, ex); }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(NoMicrophone, ex);
            }

            DeviceName = device.FriendlyName;
            _capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 50);
            _deviceRate = _capture.WaveFormat.SampleRate;
            // Preallocates 30 seconds at the device rate; at 48000 Hz that is room for 1,440,000
            // samples before the list grows.
            _samples = new List<float>(_deviceRate * 30);
            _maxDuration = maxDuration;
            // Continuations run asynchronously, so completing it from the capture callback in
            // OnStopped does not run the rest of StopAsync on that thread.
            _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _capture.DataAvailable += OnData;
            _capture.RecordingStopped += OnStopped;

            try
            {
                // On failure the capture is disposed and cleared and IsRecording stays false, so a
                // later Start can try again.
                _capture.StartRecording();
            }
            catch (Exception ex)
            {
                _capture.Dispose();
                _capture = null;
                throw new InvalidOperationException(
                    "The microphone could not be opened. Another app may be using it exclusively, or Windows privacy settings may be blocking microphone access.", ex);
            }
            IsRecording = true;
            Log.Info($"Recording from {DeviceName} at {_deviceRate} Hz, " +
                $"{_capture.WaveFormat.Channels} channel(s), {_capture.WaveFormat.Encoding}");
        }
    }

    /// <summary>Stops recording and returns the captured audio at 16 kHz.</summary>
    public async Task<AudioClip> StopAsync()
    {
        WasapiCapture? capture;
        TaskCompletionSource? stopped;
        lock (_gate)
        {
            capture = _capture;
            stopped = _stopped;
            if (capture is null) return new AudioClip(Array.Empty<float>());
            IsRecording = false; // stops OnData appending more samples
        }

        capture.StopRecording();
        // Waits at most one second for RecordingStopped; the samples are taken either way.
        if (stopped is not null) await Task.WhenAny(stopped.Task, Task.Delay(1000)).ConfigureAwait(false);

        float[] raw;
        lock (_gate)
        {
            // Copied and reset under the same lock that OnData appends under.
            raw = _samples.ToArray();
            _samples = new List<float>();
            _capture = null;
        }
        capture.Dispose();
        // _deviceRate still holds this capture's rate, because only Start changes it.
        return new AudioClip(AudioClip.Resample(raw, _deviceRate));
    }

    /// <summary>Stops recording and discards the audio.</summary>
    public async Task CancelAsync() => await StopAsync().ConfigureAwait(false);

    private void OnData(object? sender, WaveInEventArgs e)
    {
        var format = ((WasapiCapture)sender!).WaveFormat;
        int channels = format.Channels;
        int bytes = format.BitsPerSample / 8;
        // For example, 32-bit float stereo has 8 bytes per frame, so a 3840-byte buffer is 480
        // frames; integer division ignores a trailing partial frame.
        int frames = e.BytesRecorded / (bytes * channels);
        // Float audio is recognised whether the format says so through its encoding tag or through
        // an extensible format's subformat.
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat ||
            (format is WaveFormatExtensible ext && ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

        double sum = 0;
        bool limitHit;
        lock (_gate)
        {
            // Drops buffers that arrive after StopAsync or Dispose has cleared IsRecording.
            if (!IsRecording) return;
            for (int f = 0; f < frames; f++)
            {
                float mono = 0;
                for (int c = 0; c < channels; c++)
                    mono += ReadSample(e.Buffer, (f * channels + c) * bytes, bytes, isFloat);
                mono /= channels;
                _samples.Add(mono);
                sum += mono * mono;
            }
            // Compared in samples: a 5-minute limit at 48000 Hz is 14,400,000. It stays true for
            // every later buffer until a stop clears IsRecording, so LimitReached can fire more
            // than once.
            limitHit = _samples.Count >= _maxDuration.TotalSeconds * _deviceRate;
        }

        if (frames > 0)
            LevelChanged?.Invoke((float)Math.Min(1, Math.Sqrt(sum / frames) * 4));

        if (limitHit) LimitReached?.Invoke();
    }

    /// <summary>
    /// Reads one little-endian sample, decoding float or signed integer audio to the -1 to 1 range.
    /// </summary>
    private static float ReadSample(byte[] buffer, int offset, int bytes, bool isFloat) => bytes switch
    {
        4 when isFloat => BitConverter.ToSingle(buffer, offset),
        4 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
        3 => ((buffer[offset] << 8) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 24)) / 2147483648f,
        2 => BitConverter.ToInt16(buffer, offset) / 32768f,
        _ => 0,
    };

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // Completed whether the stop was requested or caused by an error, which releases
        // StopAsync's wait.
        _stopped?.TrySetResult();
        if (e.Exception is not null)
        {
            Log.Error("Microphone stopped with an error", e.Exception);
            // The recorder's own fields are left as they are; the owner cleans up through
            // StopAsync or CancelAsync.
            Failed?.Invoke(e.Exception);
        }
    }

    /// <summary>
    /// Disposes the capture without waiting for RecordingStopped and returns no samples; clearing
    /// IsRecording first stops OnData from appending.
    /// </summary>
    public void Dispose()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            capture = _capture;
            _capture = null;
            IsRecording = false;
        }
        capture?.Dispose();
    }
}
