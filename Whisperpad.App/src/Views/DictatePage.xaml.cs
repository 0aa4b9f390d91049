/*
 * Runs the dictation page against the shared dictation controller and app settings held by
 * AppHost. Handlers attach to the controller, settings, download and key-store events on load and
 * detach on unload. Controller callbacks are pushed onto the page's dispatcher before they touch
 * controls. Refresh rebuilds the model and language lists while the _loading flag is raised, so
 * the selection handlers do not write those programmatic selections back to settings. ApplyState
 * turns each dictation state into titles, button labels and enabled controls. HistoryItem formats
 * a stored entry as one line of text plus its time and model.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Whisperpad.App.Services;
using Whisperpad.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Whisperpad.App.Views;

/// <summary>
/// The dictation page: one button, a level meter, the text that came out, and the settings
/// that matter while using (model, language).
/// </summary>
public sealed partial class DictatePage : Page
{
    /// <summary>
    /// True only while Refresh runs. Setting ItemsSource and SelectedItem raises SelectionChanged,
    /// and the handlers use this flag to skip those events instead of saving settings.
    /// </summary>
    private bool _loading;

    public DictatePage()
    {
        InitializeComponent();
        // Subscribing in Loaded, not here, pairs every attach with a detach in Unloaded. A page
        // that is loaded again attaches again.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// The controller belongs to the app, not the page, so dictation started by the hotkey is
    /// reflected here too.
    /// </summary>
    private DictationController Controller => AppHost.Controller;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Controller.StateChanged += OnState;
        Controller.LevelChanged += OnLevel;
        Controller.Transcribed += OnTranscribed;
        AppHost.SettingsChanged += Refresh;
        AppHost.Downloads.Changed += OnDownloadChanged;
        AppHost.Vault.Changed += OnVaultChanged;

        // Shows the controller's most recent result. If there is none, it falls back to the first
        // history entry, then to an empty box.
        LastText.Text = Controller.LastText
                        ?? AppHost.History.Items.FirstOrDefault()?.Text
                        ?? "";
        Refresh();
        // Loaded runs on the UI thread, so the current state is applied directly rather than
        // queued.
        ApplyState(Controller.State);
        FocusHelper.Claim(ToggleButton);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Controller.StateChanged -= OnState;
        Controller.LevelChanged -= OnLevel;
        Controller.Transcribed -= OnTranscribed;
        AppHost.SettingsChanged -= Refresh;
        AppHost.Downloads.Changed -= OnDownloadChanged;
        AppHost.Vault.Changed -= OnVaultChanged;
    }

    // ---- controller events ---------------------------------------------------

    private void OnState(DictationState s) =>
        DispatcherQueue.TryEnqueue(() => ApplyState(s));

    private void OnLevel(float level) =>
        DispatcherQueue.TryEnqueue(() => LevelMeter.Value = level);

    private void OnTranscribed(string text) =>
        DispatcherQueue.TryEnqueue(() => LastText.Text = text);

    private void OnDownloadChanged(string modelId) => Refresh();
    private void OnVaultChanged(string providerId) => DispatcherQueue.TryEnqueue(Refresh);

    // ---- presentation --------------------------------------------------------

    private void Refresh()
    {
        _loading = true;
        var settings = AppHost.Settings;

        // Intro names the gesture that matches the settings.
        Intro.Text = "Press " + settings.Hotkey + " in any app to start dictating" +
                     (settings.HotkeyMode == HotkeyMode.HoldToTalk
                         ? ", and release it to insert the text."
                         : ", and press it again to insert the text.") +
                     " Escape cancels. The button below dictates into this window and the clipboard instead.";

        // Models: the ones on disk now, cloud when a key is stored, plus the current one if
        // it is off both lists.
        var choices = new List<Choice>();
        foreach (var m in ModelCatalog.LocalModels.Where(AppHost.Models.IsInstalled))
        {
            choices.Add(new Choice(m.Id, m.Name));
        }

        foreach (var p in ModelCatalog.CloudProviders.Where(p => AppHost.Vault.Has(p.Id)))
        {
            // Cloud entries use the id "cloud-" plus the provider id. A current cloud model counts
            // as ready only if its id has that same form.
            choices.Add(new Choice("cloud-" + p.Id, p.Name + " (cloud)"));
        }

        var current = Controller.Model;
        var inList = choices.Any(c => c.Id == current.Id);
        // When the configured model is neither installed nor keyed, it is inserted first with a
        // reason suffix. The First call below always finds it, and the box shows what is set.
        if (!inList)
        {
            choices.Insert(0, new Choice(current.Id,
                current.Name + (current.IsLocal ? " (not downloaded)" : " (no API key)")));
        }

        ModelBox.ItemsSource = choices;
        ModelBox.SelectedItem = choices.First(c => c.Id == current.Id);
        NoModelBar.IsOpen = !inList;
        // With the bar open, a count of 1 means only the inserted current model is in the list.
        // For example, no local model is installed and no key is stored, so the message points to
        // a download or a cloud key.
        NoModelBar.Message = choices.Count == 1
            ? "Download a model on the Models page (" + ModelCatalog.LocalModels[0].Name +
              " is recommended), or add a cloud API key."
            : current.Name + " is not ready. Pick a model that is, or open the Models page to download it.";

        // Languages follow the catalog.
        var languages = ModelCatalog.Languages.Select(l => new Choice(l.Code, l.Display)).ToList();
        LanguageBox.ItemsSource = languages;
        // A stored language code missing from the catalog falls back to the first catalog entry.
        LanguageBox.SelectedItem = languages.FirstOrDefault(l => l.Id == settings.Language) ?? languages[0];

        ModelNote.Text = current.Kind switch
        {
            ModelKind.SherpaQwen3 or ModelKind.WhisperCpp =>
                current.Languages + ". It identifies the language itself, so the language setting is not needed.",
            ModelKind.SherpaCohere =>
                current.Languages + ". Set the language for best results; English is used on automatic.",
            ModelKind.Cloud => "Audio is sent to the provider over an encrypted connection when you finish speaking.",
            _ => current.Languages + "."
        };
        // Hardware is appended only when the model is in the list, because a model that is not
        // ready is not running anywhere.
        if (Controller.Hardware is { } hw && inList)
        {
            ModelNote.Text += " Running on " + hw + ".";
        }

        _loading = false;
    }

    private void ApplyState(DictationState state)
    {
        var recording = state == DictationState.Recording;
        var busy = state == DictationState.Transcribing;

        StateTitle.Text = state switch
        {
            DictationState.Recording => "Listening…",
            DictationState.Transcribing => "Transcribing…",
            _ => "Ready"
        };
        StateDot.Fill = (Brush)Application.Current.Resources[
            state switch
            {
                DictationState.Recording => "SystemFillColorCriticalBrush",
                DictationState.Transcribing => "SystemFillColorCautionBrush",
                _ => "SystemFillColorSuccessBrush"
            }];
        StateDetail.Text = state switch
        {
            DictationState.Recording => "Speak now. Press the button or the shortcut again when you are done.",
            DictationState.Transcribing => "Turning your speech into text with " + Controller.Model.Name + ".",
            _ => "Using " + Controller.Model.Name + "."
        };

        ToggleText.Text = recording ? "Stop and insert text" : busy ? "Transcribing…" : "Start dictation";
        // Keeps the accessible name in step with the visible label, so screen readers announce the
        // action the button will now take.
        AutomationProperties.SetName(ToggleButton, ToggleText.Text);
        ToggleIcon.Glyph = recording ? "\uE71A" : "\uE720"; // Stop / Microphone
        // Disabled while transcribing, so a press cannot start a new recording before the current
        // text arrives.
        ToggleButton.IsEnabled = !busy;
        // Cancel is offered in both Recording and Transcribing. The file button and model box
        // below work only in Idle.
        CancelButton.Visibility = state == DictationState.Idle ? Visibility.Collapsed : Visibility.Visible;
        LevelMeter.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        FileButton.IsEnabled = state == DictationState.Idle;
        ModelBox.IsEnabled = state == DictationState.Idle;
        if (!recording)
        {
            // Clears the meter so the next recording does not briefly show the last level of the
            // previous one.
            LevelMeter.Value = 0;
        }
    }

    // ---- actions -------------------------------------------------------------

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Decides from the controller's state, not the button text, so it agrees with a hotkey
        // that changed the state meanwhile.
        if (Controller.State == DictationState.Recording)
        {
            await Controller.StopAsync();
        }
        else
        {
            await Controller.StartAsync(false);
        }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e) =>
        await Controller.CancelAsync();

    private void ModelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns on refresh-driven changes, an empty selection, or a value equal to the stored
        // one, so only a real user change is saved. The SettingsChanged event then triggers
        // Refresh again.
        if (_loading || ModelBox.SelectedItem is not Choice c || c.Id == AppHost.Settings.ModelId)
        {
            return;
        }

        AppHost.Settings.ModelId = c.Id;
        AppHost.SaveSettings();
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LanguageBox.SelectedItem is not Choice c || c.Id == AppHost.Settings.Language)
        {
            return;
        }

        AppHost.Settings.Language = c.Id;
        AppHost.SaveSettings();
    }

    private void OpenModels_Click(object sender, RoutedEventArgs e) =>
        AppHost.Window?.NavigateTo("models");

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(LastText.Text))
        {
            return;
        }

        await Controller.Inserter.CopyAsync(LastText.Text);
        // Gives assistive technology feedback, since copying has no visible effect on the page.
        Announcer.Announce("Copied");
    }

    /// <summary>WAV/MP3/M4A/WMA/AAC/MP4/FLAC to text.</summary>
    private async void File_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI picker has to be tied to the owning window's handle before it is shown.
        InitializeWithWindow.Initialize(picker, AppHost.Window!.Hwnd());
        foreach (var ext in new[] { ".wav", ".mp3", ".m4a", ".wma", ".aac", ".mp4", ".flac" })
        {
            picker.FileTypeFilter.Add(ext);
        }

        var file = await picker.PickSingleFileAsync();
        // Null means the user dismissed the picker without choosing a file.
        if (file == null)
        {
            return;
        }

        var text = await Controller.TranscribeFileAsync(file.Path);
        // A null result leaves the previous text in place. On success, focus moves to the result
        // so keyboard and screen reader users land on it.
        if (text != null)
        {
            LastText.Text = text;
            LastText.Focus(FocusState.Programmatic);
        }
    }
}

/// <summary>
/// Wraps a history entry for display, adding the time-and-model caption and the one-line text used
/// by the list.
/// </summary>
public sealed class HistoryItem
{
    public HistoryItem(HistoryEntry entry)
    {
        Entry = entry;
    }

    public HistoryEntry Entry { get; }

    /// <summary>What was said, when and with what.</summary>
    public string Meta => (Entry.When.Date == DateTime.Today ? Entry.When.ToString("t")
                          : Entry.When.Date == DateTime.Today.AddDays(-1) ? "Yesterday " + Entry.When.ToString("t")
                          : Entry.When.ToString("g")) + ", " + Entry.ModelName;

    /// <summary>
    /// One phrase for the list view: the text, then the facts.
    /// A sentence that already ends in punctuation gets a space rather than a stray full stop.
    /// </summary>
    public override string ToString()
    {
        var text = Entry.Text;
        // The length check keeps empty text from indexing position -1. Empty text yields ". " plus
        // the caption. "Done?" becomes "Done? 14:05, Model" and "Done" becomes "Done. 14:05,
        // Model".
        if (text.Length > 0 && char.IsPunctuation(text[^1]))
        {
            return text + " " + Meta;
        }

        return text + ". " + Meta;
    }
}
