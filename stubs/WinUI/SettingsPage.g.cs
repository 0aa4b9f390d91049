// Stands in for the code the WinUI XAML compiler generates from src/Views/SettingsPage.xaml
// (SettingsPage.g.cs and SettingsPage.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/Views/SettingsPage.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Whisperpad.App.Views;

public sealed partial class SettingsPage
{
    internal TextBox HotkeyBox;
    internal ComboBox ModeBox;
    internal ComboBox MicBox;
    internal TextBox HintsBox;
    internal NumberBox MaxMinutesBox;
    internal ComboBox InsertBox;
    internal ToggleSwitch RestoreClipboardSwitch;
    internal ToggleSwitch TrailingSpaceSwitch;
    internal ToggleSwitch SoundsSwitch;
    internal ToggleSwitch AnnounceSwitch;
    internal ToggleSwitch StartupSwitch;
    internal ToggleSwitch MinimizedSwitch;
    internal ToggleSwitch CloseToTraySwitch;
    internal ToggleSwitch HistorySwitch;
    internal ToggleSwitch GpuSwitch;
    internal TextBlock GpuNote;
    internal ToggleSwitch UpdatesSwitch;
    internal TextBlock AboutText;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this page, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/Views/SettingsPage.xaml"));

        HotkeyBox = (TextBox)FindName("HotkeyBox");
        ModeBox = (ComboBox)FindName("ModeBox");
        MicBox = (ComboBox)FindName("MicBox");
        HintsBox = (TextBox)FindName("HintsBox");
        MaxMinutesBox = (NumberBox)FindName("MaxMinutesBox");
        InsertBox = (ComboBox)FindName("InsertBox");
        RestoreClipboardSwitch = (ToggleSwitch)FindName("RestoreClipboardSwitch");
        TrailingSpaceSwitch = (ToggleSwitch)FindName("TrailingSpaceSwitch");
        SoundsSwitch = (ToggleSwitch)FindName("SoundsSwitch");
        AnnounceSwitch = (ToggleSwitch)FindName("AnnounceSwitch");
        StartupSwitch = (ToggleSwitch)FindName("StartupSwitch");
        MinimizedSwitch = (ToggleSwitch)FindName("MinimizedSwitch");
        CloseToTraySwitch = (ToggleSwitch)FindName("CloseToTraySwitch");
        HistorySwitch = (ToggleSwitch)FindName("HistorySwitch");
        GpuSwitch = (ToggleSwitch)FindName("GpuSwitch");
        GpuNote = (TextBlock)FindName("GpuNote");
        UpdatesSwitch = (ToggleSwitch)FindName("UpdatesSwitch");
        AboutText = (TextBlock)FindName("AboutText");

        ModeBox.SelectionChanged += Changed;
        MicBox.SelectionChanged += Changed;
        HintsBox.LostFocus += Hints_LostFocus;
        MaxMinutesBox.ValueChanged += MaxMinutes_ValueChanged;
        InsertBox.SelectionChanged += Changed;
        RestoreClipboardSwitch.Toggled += Changed;
        TrailingSpaceSwitch.Toggled += Changed;
        SoundsSwitch.Toggled += Changed;
        AnnounceSwitch.Toggled += Changed;
        StartupSwitch.Toggled += Changed;
        MinimizedSwitch.Toggled += Changed;
        CloseToTraySwitch.Toggled += Changed;
        HistorySwitch.Toggled += Changed;
        GpuSwitch.Toggled += Changed;
        UpdatesSwitch.Toggled += Changed;

        // Handlers on elements without a name: the real compiler wires them by position in the
        // tree; here they are only converted to the event's delegate type, which checks them.
        _ = new RoutedEventHandler(RefreshMics_Click); // Button "Refresh microphones", Click
        _ = new RoutedEventHandler(OpenLogs_Click); // Button "Open the log folder", Click
        _ = new RoutedEventHandler(CheckUpdates_Click); // Button "Check for updates now", Click
    }
}
