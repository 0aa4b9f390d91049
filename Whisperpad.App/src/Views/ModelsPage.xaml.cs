/*
 * Lists the catalog's local models, shows details for the selected one, and lets the user
 * download, cancel, switch to or delete a model. While the page is loaded it listens to the
 * download service's Changed and Finished events, and it stops listening when unloaded. The
 * selected item is the shared state, and handlers return early when nothing is selected.
 * ShowDetails rebuilds the whole detail panel from installed, downloading and current flags, so
 * each action refreshes the list items and then calls it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Whisperpad.App.Services;
using Whisperpad.Core;

namespace Whisperpad.App.Views;

public sealed partial class ModelsPage : Page
{
    private readonly System.Collections.ObjectModel.ObservableCollection<ModelItem> _items =
        new(ModelCatalog.LocalModels.Select(m => new ModelItem(m)));
    /// <summary>
    /// Starts at -1 so the first ShowDetails always writes Progress.Value, even for 0. Later writes
    /// are skipped when the whole percent is unchanged: 42.1% and 42.9% both give 42.
    /// </summary>
    private int _lastPercent = -1;

    public ModelsPage()
    {
        InitializeComponent();
        List.ItemsSource = _items;

        // Subscribing here and removing the handlers in Unloaded keeps the service from calling
        // into a page that is no longer shown.
        Loaded += (_, _) =>
        {
            AppHost.Downloads.Changed += OnDownloadChanged;
            AppHost.Downloads.Finished += OnDownloadFinished;

            // Falls back to the first catalog entry when the saved ModelId matches none. This
            // indexing throws if the catalog is empty.
            var current = _items.FirstOrDefault(i => i.Model.Id == AppHost.Settings.ModelId) ?? _items[0];
            List.SelectedItem = current;
            FocusHelper.Claim(List, () => FocusHelper.SelectedContainer(List));

            FolderText.Text = "Models are stored in " + AppHost.Settings.EffectiveModelsDir;
        };

        Unloaded += (_, _) =>
        {
            AppHost.Downloads.Changed -= OnDownloadChanged;
            AppHost.Downloads.Finished -= OnDownloadFinished;
        };
    }

    private ModelItem? Selected => List.SelectedItem as ModelItem;

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDetails();

    private void OnDownloadChanged(string id)
    {
        // A progress change touches only the matching item. Finished, below, refreshes all of
        // them.
        foreach (var item in _items.Where(i => i.Model.Id == id)) item.Refresh();
        if (Selected?.Model.Id == id) ShowDetails();
    }

    private void OnDownloadFinished(string id, string message, bool ok)
    {
        foreach (var item in _items) item.Refresh();
        if (Selected?.Model.Id == id) ShowDetails();

        Announcer.Announce(message);

        // If the model in use is not installed, switch to the one just downloaded.
        if (ok && !AppHost.Models.IsInstalled(AppHost.Controller.Model))
        {
            // The setting is saved before the refresh so the items and ShowDetails read the new
            // ModelId.
            AppHost.Settings.ModelId = id;
            AppHost.SaveSettings();
            foreach (var item in _items) item.Refresh();
            ShowDetails();
        }
    }

    private void ShowDetails()
    {
        var item = Selected;
        if (item == null) return;
        var m = item.Model;
        bool installed = AppHost.Models.IsInstalled(m);
        bool downloading = AppHost.Downloads.IsDownloading(m.Id);
        bool isCurrent = AppHost.Settings.ModelId == m.Id;

        DetailName.Text = item.Title;
        DetailSummary.Text = m.Summary;
        DetailLanguages.Text = "Languages: " + m.Languages;

        var progress = AppHost.Downloads.Progress(m.Id);
        // Chooses the status: downloading with no progress yet reads "Starting download…",
        // downloading with progress shows bytes and speed, installed shows whether it is in use,
        // otherwise it shows the space needed.
        DetailStatus.Text = downloading
            ? progress == null ? "Starting download…"
              : $"Downloading: {Format.Bytes(progress.BytesDone)} of {Format.Bytes(progress.BytesTotal)}, {Format.Bytes((long)progress.BytesPerSecond)} per second."
            : installed ? (isCurrent ? "Downloaded and in use." : "Downloaded.")
            : "Not downloaded. Needs " + Format.Bytes(m.SizeBytes) + " of disk space.";

        Progress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // The cast truncates, so a fraction of 0.999 shows 99, not 100.
        int pct = progress == null ? 0 : (int)(progress.Fraction * 100);
        if (pct != _lastPercent) Progress.Value = _lastPercent = pct;

        // Download is offered only when the model is neither installed nor downloading. Delete is
        // hidden during a download, and Use is hidden for the current model.
        DownloadButton.Visibility = (!installed && !downloading) ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.Content = "Download (" + Format.Bytes(m.SizeBytes) + ")";

        CancelButton.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        UseButton.Visibility = (installed && !isCurrent) ? Visibility.Visible : Visibility.Collapsed;
        DeleteButton.Visibility = (installed && !downloading) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (item == null) return;
        AppHost.Downloads.Start(item.Model);
        Announcer.Announce("Downloading " + item.Model.Name);
        CancelButton.Focus(FocusState.Programmatic);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Selected != null) AppHost.Downloads.Cancel(Selected.Model.Id);
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (item == null) return;
        AppHost.Settings.ModelId = item.Model.Id;
        AppHost.SaveSettings();
        foreach (var i in _items) i.Refresh();
        ShowDetails();
        Announcer.Announce("Now using " + item.Model.Name);
        List.Focus(FocusState.Programmatic);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        if (item == null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Delete " + item.Model.Name + "?",
            Content = "This frees " + Format.Bytes(AppHost.Models.InstalledSize(item.Model)) + ". You can download it again later.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close
        };
        // Keep is the default button, and any result other than Delete, including dismissing the
        // dialog, leaves the model in place.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // A failure in either unloading or deleting is announced instead of thrown. The refresh
        // below still runs, so the panel shows what is actually on disk.
        try
        {
            // Release the engine so Windows does not hang on to the file.
            await AppHost.Controller.UnloadEngineAsync(item.Model.Id);
            AppHost.Models.Delete(item.Model);
            Announcer.Announce(item.Model.Name + " deleted");
        }
        catch (Exception ex)
        {
            Announcer.Announce("Could not delete it: " + ex.Message);
        }

        foreach (var i in _items) i.Refresh();
        ShowDetails();
        List.Focus(FocusState.Programmatic);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first, so Explorer has something to open before any model is
        // downloaded. The path is quoted so spaces survive as one argument.
        Directory.CreateDirectory(AppHost.Settings.EffectiveModelsDir);
        Process.Start("explorer.exe", "\"" + AppHost.Settings.EffectiveModelsDir + "\"");
    }
}
