using System.Speech.Synthesis;

namespace Whisperpad.Core.Platform;

/// <summary>
/// Speaks a status aloud when Whisperpad's window is not in front, where there is no control to
/// raise an accessibility event on. Uses the Windows speech voices.
/// </summary>
public static class ScreenReader
{
    private static readonly object _gate = new();
    private static SpeechSynthesizer? _voice;

    /// <summary>A newer message cuts off an older one still speaking. Never throws.</summary>
    public static void Speak(string text)
    {
        try
        {
            lock (_gate)
            {
                _voice ??= new SpeechSynthesizer();
                _voice.SpeakAsyncCancelAll();
                _voice.SpeakAsync(text);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not speak: " + ex.Message);
        }
    }
}
