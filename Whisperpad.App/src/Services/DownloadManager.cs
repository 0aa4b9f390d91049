using Microsoft.UI.Dispatching;
using Whisperpad.Core;

namespace Whisperpad.App.Services;

/// <summary>
/// Downloads run here, not on the page that asked for them — leaving the Models page must not
/// cancel a download, and coming back must still show it.
/// </summary>
internal sealed class DownloadManager
{
    private readonly ModelStore _store;
    private readonly DispatcherQueue _dispatcher;
    private readonly Dictionary<string, CancellationTokenSource> _active = new();
    /// <summary>
    /// Both maps are only changed on the UI thread: in Start and in the completion posted back
    /// through the dispatcher.
    /// </summary>
    private readonly Dictionary<string, DownloadProgress> _progress = new();

    public DownloadManager(ModelStore store, DispatcherQueue dispatcher)
    {
        _store = store;
        _dispatcher = dispatcher;
    }

    /// <summary>Fires on the UI thread when a model's download state changes.</summary>
    public event Action<string>? Changed;

    /// <summary>Fires on the UI thread when a download ends, with the outcome to announce.</summary>
    public event Action<string, string, bool>? Finished;

    public bool IsDownloading(string modelId) => _active.ContainsKey(modelId);

    public DownloadProgress? Progress(string modelId) => _progress.GetValueOrDefault(modelId);

    public void Start(ModelInfo model)
    {
        // A second Start for a model already downloading is ignored.
        if (_active.ContainsKey(model.Id)) return;
        var cts = new CancellationTokenSource();
        _active[model.Id] = cts;
        // Drops any figures left from an earlier attempt so the page does not show a stale
        // percentage.
        _progress.Remove(model.Id);
        Changed?.Invoke(model.Id);
        Log.Info("Download started: " + model.Id);

        // Progress<T> raises its callback on the context that was current when it was built, so
        // Start must be called on the UI thread for these writes to stay there.
        var progress = new Progress<DownloadProgress>(p =>
        {
            _progress[model.Id] = p;
            Changed?.Invoke(model.Id);
        });

        // Runs off the UI thread so the synchronous start of DownloadAsync cannot stall it.
        _ = Task.Run(async () =>
        {
            string message;
            bool ok = false;
            try
            {
                await _store.DownloadAsync(model, progress, cts.Token).ConfigureAwait(false);
                message = model.Name + " is downloaded and ready.";
                ok = true;
            }
            catch (OperationCanceledException)
            {
                message = "Download of " + model.Name + " cancelled. It will resume from where it stopped if you download it again.";
            }
            catch (Exception ex)
            {
                Log.Error("Download failed: " + model.Id, ex);
                message = "Download of " + model.Name + " failed: " + ex.Message;
            }

            _dispatcher.TryEnqueue(() =>
            {
                _active.Remove(model.Id);
                _progress.Remove(model.Id);
                // Disposed in the same UI-thread step that removes it from _active, so Cancel can
                // never reach a disposed source.
                cts.Dispose();
                Changed?.Invoke(model.Id);
                Finished?.Invoke(model.Id, message, ok);
            });
        });
    }

    public void Cancel(string modelId)
    {
        if (_active.TryGetValue(modelId, out var cts)) cts.Cancel();
    }

    /// <summary>Tray quit must not leave a background thread writing into torn-down objects.</summary>
    public void CancelAll()
    {
        foreach (var cts in _active.Values) cts.Cancel();
    }
}
