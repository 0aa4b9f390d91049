/*
 * Fills the page's controls from AppHost.Settings when the page loads, then writes edits back and
 * saves them through AppHost.SaveSettings. The _loading flag mutes the change handlers while the
 * code itself sets control values, so filling the page does not write settings back. Most switches
 * and lists share one handler that copies every control's state at once; hints, maximum minutes
 * and the hotkey each have a handler that saves only their own value. The hotkey box records a key
 * gesture from KeyDown instead of typed text, and results are spoken through Announcer.
 */
using System.Diagnostics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Whisperpad.App.Services;
using Whisperpad.Core;
using Whisperpad.Core.Platform;
using Windows.System;
using Windows.UI.Core;

namespace Whisperpad.App.Views;

/// <summary>Every setting, every control bound and labelled for the keyboard and the screen reader.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Starts true so that change events raised before Load finishes are ignored.
    /// </summary>
    private bool _loading = true;

    public SettingsPage()
    {
        InitializeComponent();
        // Registered with handledEventsToo set to true, so the handler still sees keys the TextBox
        // has already marked handled.
        HotkeyBox.AddHandler(KeyDownEvent, new KeyEventHandler(Hotkey_KeyDown), true);
        Loaded += (_, _) => Load();
    }

    /// <summary>
    /// Read from AppHost on each access, not cached.
    /// </summary>
    private static AppSettings S => AppHost.Settings;

    // --- Load and save ----------------------------------------------------------------------

    private void Load()
    {
        _loading = true;

        HotkeyBox.Text = S.Hotkey;

        ModeBox.ItemsSource = new List<Choice>
        {
            new("Toggle", "Press once to start, again to finish"),
            new("HoldToTalk", "Hold down while speaking, release to finish")
        };
        // The index follows the list above: HoldToTalk is 1, and any other mode is 0.
        ModeBox.SelectedIndex = S.HotkeyMode == HotkeyMode.HoldToTalk ? 1 : 0;

        LoadMicrophones();
        HintsBox.Text = S.VocabularyHints;
        MaxMinutesBox.Value = S.MaxRecordingMinutes;

        InsertBox.ItemsSource = new List<Choice>
        {
            new("Paste", "Paste (fast, works almost everywhere)"),
            new("Type", "Type it out (for apps that block pasting)"),
            new("ClipboardOnly", "Copy to the clipboard only")
        };
        // The list order must match the numeric values of InsertionMethod, because Changed casts
        // the index back the same way.
        InsertBox.SelectedIndex = (int)S.InsertionMethod;
        RestoreClipboardSwitch.IsOn = S.RestoreClipboard;
        TrailingSpaceSwitch.IsOn = S.AddTrailingSpace;
        SoundsSwitch.IsOn = S.PlaySounds;
        AnnounceSwitch.IsOn = S.AnnounceWithScreenReader;

        StartupSwitch.IsOn = S.StartWithWindows;
        MinimizedSwitch.IsOn = S.StartMinimized;
        CloseToTraySwitch.IsOn = S.CloseToTray;
        HistorySwitch.IsOn = S.KeepHistory;
        GpuSwitch.IsOn = S.UseGpu;
        UpdatesSwitch.IsOn = S.CheckForUpdates;

        // ToString(3) gives major.minor.build. A null version leaves that part of the text blank.
        var version = typeof(SettingsPage).Assembly.GetName().Version;
        AboutText.Text = $"Whisperpad {version?.ToString(3)}. Offline dictation for Windows. " +
                         $"Settings: {AppPaths.ConfigDir}. Log: {Log.CurrentFile}.";

        UpdateEnabled();
        _loading = false;
    }

    private void LoadMicrophones()
    {
        // The first entry is the fallback when the saved MicrophoneId matches none of the listed
        // devices, for example an unplugged microphone.
        var microphones = new List<Choice> { new("", "Windows default microphone") };
        microphones.AddRange(AudioRecorder.ListMicrophones()
            .Select(m => new Choice(m.Id, m.Name)));

        MicBox.ItemsSource = microphones;
        MicBox.SelectedItem = microphones.FirstOrDefault(m => m.Id == S.MicrophoneId) ?? microphones[0];
    }

    private void UpdateEnabled()
    {
        // Only Paste, at index 0, can restore the clipboard.
        RestoreClipboardSwitch.IsEnabled = InsertBox.SelectedIndex == 0;
    }

    /// <summary>
    /// Copies every control on each event, so it does not matter which control raised it.
    /// </summary>
    private void Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        if (ModeBox.SelectedItem is Choice mode)
        {
            // The Choice Ids must equal HotkeyMode member names, or Enum.Parse throws.
            S.HotkeyMode = Enum.Parse<HotkeyMode>(mode.Id);
        }

        if (MicBox.SelectedItem is Choice mic)
        {
            S.MicrophoneId = mic.Id;
        }

        if (InsertBox.SelectedIndex >= 0)
        {
            S.InsertionMethod = (InsertionMethod)InsertBox.SelectedIndex;
        }

        S.RestoreClipboard = RestoreClipboardSwitch.IsOn;
        S.AddTrailingSpace = TrailingSpaceSwitch.IsOn;
        S.PlaySounds = SoundsSwitch.IsOn;
        S.AnnounceWithScreenReader = AnnounceSwitch.IsOn;

        S.StartWithWindows = StartupSwitch.IsOn;
        S.StartMinimized = MinimizedSwitch.IsOn;
        S.CloseToTray = CloseToTraySwitch.IsOn;
        S.KeepHistory = HistorySwitch.IsOn;
        S.UseGpu = GpuSwitch.IsOn;
        S.CheckForUpdates = UpdatesSwitch.IsOn;

        UpdateEnabled();
        AppHost.SaveSettings();
    }

    private void Hints_LostFocus(object sender, RoutedEventArgs e)
    {
        // Comparing the trimmed text skips a save when only surrounding whitespace changed.
        if (_loading || HintsBox.Text.Trim() == S.VocabularyHints)
        {
            return;
        }

        S.VocabularyHints = HintsBox.Text.Trim();
        AppHost.SaveSettings();
    }

    private void MaxMinutes_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A cleared NumberBox reports NaN. Other values are rounded, so 2.6 is stored as 3.
        if (_loading || double.IsNaN(args.NewValue))
        {
            return;
        }

        S.MaxRecordingMinutes = (int)Math.Round(args.NewValue);
        AppHost.SaveSettings();
    }

    private void RefreshMics_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilding the list resets MicBox's selection, which would otherwise run Changed. The
        // count leaves out the default entry, so three entries announce "2 microphones found".
        _loading = true;
        LoadMicrophones();
        _loading = false;
        Announcer.Announce($"{((List<Choice>)MicBox.ItemsSource!).Count - 1} microphones found");
    }

    // --- The dictation hotkey ---------------------------------------------------------------

    private void Hotkey_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Read the modifiers now, while they are still held: by the time the key is released the
        // gesture is gone and there is nothing left to capture.
        static bool Down(VirtualKey key) =>
            InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

        var code = (uint)e.Key;
        // Tab passes through so keyboard users can leave the box. A lone modifier is ignored so
        // capture waits for the main key.
        if (e.Key is VirtualKey.Tab || HotkeyGesture.IsModifierKey(code))
        {
            return;
        }

        // Marks the key handled so it is not typed into the box as text.
        e.Handled = true;

        var modifiers = HotkeyModifiers.None;
        if (Down(VirtualKey.Control))
        {
            modifiers |= HotkeyModifiers.Ctrl;
        }

        if (Down(VirtualKey.Menu))
        {
            modifiers |= HotkeyModifiers.Alt;
        }

        if (Down(VirtualKey.Shift))
        {
            modifiers |= HotkeyModifiers.Shift;
        }

        if (Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows))
        {
            modifiers |= HotkeyModifiers.Win;
        }

        var gesture = new HotkeyGesture(modifiers, code);
        if (!gesture.IsValid)
        {
            Announcer.Announce(
                "Add Control, Alt or Shift, or use a function key, so the shortcut does not block normal typing.");
            return;
        }

        // Capturing the current shortcut again saves and announces nothing.
        if (gesture.ToString() == S.Hotkey)
        {
            return;
        }

        S.Hotkey = gesture.ToString();
        HotkeyBox.Text = S.Hotkey;
        AppHost.SaveSettings();
        // When AppHost.HotkeyProblem is not null, its text is announced instead of the
        // confirmation.
        Announcer.Announce(AppHost.HotkeyProblem ?? "Shortcut set to " + S.Hotkey);
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await UpdateService.CheckAsync(userAsked: true);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // Quoting the path keeps a folder name with spaces as one argument.
        Process.Start("explorer.exe", "\"" + AppPaths.LogDir + "\"");
    }
}
