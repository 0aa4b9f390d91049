/*
 * Runs the app's self-update cycle: optionally announcing a finished update, then checking for a
 * newer version after launch, daily, or on request. CheckAsync asks Updater for an update and
 * waits until dictation is idle. It then hands off to OfferAsync, whose confirmation dialog leads
 * to InstallAsync, which downloads with a cancellable progress dialog and then installs and
 * restarts. The static _busy flag spans that whole chain, so overlapping requests are dropped
 * rather than queued. Dialogs need a loaded XamlRoot, which WaitForXamlRootAsync polls for.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Whisperpad.Core;

namespace Whisperpad.App.Services;

/// <summary>
/// Keeps Whisperpad up to date in the background.
/// </summary>
internal static class UpdateService
{
    /// <summary>
    /// Announces a finished update, then schedules the first check a few seconds after
    /// launch and a further check once a day.
    /// </summary>
    public static void Start(string? updatedTo)
    {
        if (updatedTo is not null)
        {
            var announcement = $"Whisperpad has been updated to version {updatedTo}.";
            // Low priority lets the spoken announcement wait until startup work already queued on
            // the dispatcher has run.
            AppHost.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low,
                () => Announcer.Announce(announcement));
            Log.Info(announcement);
        }

        // Builds that cannot update themselves schedule no automatic checks.
        if (!Updater.CanSelfUpdate) return;

        // One-shot timer: the first automatic check runs about 4 seconds after Start.
        var timer = AppHost.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(4);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) => await CheckAsync(userAsked: false);
        timer.Start();

        // Kept in a field and given a 24-hour interval for the daily check.
        _daily = AppHost.Dispatcher.CreateTimer();
        _daily.Interval = TimeSpan.FromHours(24);
        _daily.Tick += async (_, _) => await CheckAsync(userAsked: false);
        _daily.Start();
    }

    public static async Task CheckAsync(bool userAsked)
    {
        // && binds tighter than ||, so this returns while busy, or for an automatic check when the
        // setting is off. A check the user asked for ignores the setting but not the busy flag.
        if (_busy || !userAsked && !AppHost.Settings.CheckForUpdates) return;

        if (!Updater.CanSelfUpdate)
        {
            if (userAsked)
                await MessageAsync("Updates", "This is a development build, which does not update itself.");
            return;
        }

        // Set before the first await so that any timer tick or request during the check, the idle
        // wait, the offer or the install returns at once. The finally resets it on every exit
        // path.
        _busy = true;
        try
        {
            UpdateInfo? update;
            try
            {
                update = await Updater.CheckAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warn($"Update check failed: {ex.Message}");
                // Automatic checks fail silently apart from the log entry.
                if (userAsked) await MessageAsync("Could not check for updates", Describe(ex));
                return;
            }

            if (update is null)
            {
                Log.Info("Up to date");
                if (userAsked)
                    await MessageAsync("No updates", $"You have the latest version of Whisperpad, {Updater.CurrentVersion}.");
                return;
            }

            Log.Info($"Update available: {update.Version}");

            // Do not interrupt a dictation. Offer once the app is idle.
            while (AppHost.Controller.State != DictationState.Idle) await Task.Delay(1000);

            await OfferAsync(update);
        }
        finally { _busy = false; }
    }

    private static DispatcherQueueTimer? _daily;
    private static bool _busy;

    private static async Task OfferAsync(UpdateInfo update)
    {
        // Captured before ShowWindow changes visibility, so the restarted app can return to the
        // same hidden or shown state.
        var wasHidden = AppHost.Window is null || !AppHost.Window.AppWindow.IsVisible;
        AppHost.ShowWindow();
        var root = await WaitForXamlRootAsync();
        // If no XamlRoot appears, the offer is dropped and the next check asks again.
        if (root is null) return;

        var notes = $"Whisperpad {update.Version} is available. You have version {Updater.CurrentVersion}.";
        if (!string.IsNullOrWhiteSpace(update.Notes)) notes += $"\n\nWhat's new: {update.Notes}";
        notes += $"\n\nInstall it now? It is a {Format.Bytes(update.Size)} download, and Whisperpad restarts when it is done.";

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Update available",
            Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            PrimaryButtonText = "Install update",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Any result other than the install button, such as closing the dialog, postpones. Nothing
        // is stored, so the next check offers the same version again.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            Log.Info($"User postponed update {update.Version}");
            return;
        }

        await InstallAsync(update, root, wasHidden);
    }

    private static async Task InstallAsync(UpdateInfo update, XamlRoot root, bool wasHidden)
    {
        var bar = new ProgressBar { Maximum = 100, Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetName(bar, "Download progress");
        var panel = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = $"Downloading Whisperpad {update.Version}…", TextWrapping = TextWrapping.Wrap },
                bar,
            },
        };
        using var cts = new CancellationTokenSource();

        var progress = new ContentDialog { XamlRoot = root, Title = "Updating Whisperpad" };
        progress.Content = panel;
        progress.CloseButtonText = "Cancel";
        // The Cancel button cancels the token, which makes DownloadAsync throw
        // OperationCanceledException.
        progress.CloseButtonClick += (_, _) => cts.Cancel();
        string? zip = null;
        Exception? failure = null;

        var lastPercent = -1;
        var pct = new Progress<double>(f =>
        {
            var percent = (int)(f * 100);
            // Redraws only when the whole percent changes: 0.503 and 0.509 both give 50, so the
            // second report is skipped.
            if (percent == lastPercent) return;
            lastPercent = percent;
            bar.Value = percent;
        });

        // Not awaited here, so the download runs while the dialog is open. The finally hides the
        // dialog and awaits it, so it has closed before any later dialog opens.
        var showing = progress.ShowAsync();
        try
        {
            try
            {
                zip = await Updater.DownloadAsync(update, pct, cts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Update download cancelled");
                // A user cancel shows no error. The finally still closes the progress dialog.
                return;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }
        finally
        {
            progress.Hide();
            await showing;
        }

        if (failure is null)
        {
            try
            {
                Announcer.Announce("Update downloaded. Restarting Whisperpad.");
                // zip is set here, because failure stays null only when DownloadAsync returned.
                Updater.InstallAndRestart(zip!, update.Version, wasHidden);
                AppHost.Quit();
                return;
            }
            catch (Exception ex) { failure = ex; }
        }

        // Reached by any download failure other than cancellation, or by an install failure.
        Log.Error("Update failed", failure!);
        await MessageAsync("The update could not be installed",
            Describe(failure!) + " Whisperpad has not been changed. You can also download the latest version from whisperpad.example.");
    }

    /// <summary>
    /// Maps known exception types to advice. Other exceptions show their own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException =>
            "Whisperpad could not reach the update server. Check your internet connection.",
        UnauthorizedAccessException =>
            "Windows did not allow Whisperpad to replace its own file. If it is in a protected folder such as Program Files, move it to a folder of your own.",
        _ => ex.Message,
    };

    /// <summary>A dialog cannot be shown until the window's content has a XamlRoot.</summary>
    private static async Task<XamlRoot?> WaitForXamlRootAsync()
    {
        // 50 tries, 100 ms apart, give up after about 5 seconds. The content must also be a loaded
        // FrameworkElement.
        for (var i = 0; i < 50; i++)
        {
            if (AppHost.Window?.Content is { } content && content.XamlRoot is { } root &&
                content is FrameworkElement element && element.IsLoaded)
                return root;
            await Task.Delay(100);
        }
        return null;
    }

    private static async Task MessageAsync(string title, string message)
    {
        var root = await WaitForXamlRootAsync();
        // Without a XamlRoot, the message is skipped silently.
        if (root is null) return;

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }
}
