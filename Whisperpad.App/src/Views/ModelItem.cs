/*
 * Wraps one ModelInfo for the Models list and builds its status line on each read from download
 * state, the model chosen in settings, and whether the model is installed. Refresh raises
 * PropertyChanged for StatusText so bound views read it again.
 */
using System.ComponentModel;

using Whisperpad.App.Services;
using Whisperpad.Core;

namespace Whisperpad.App.Views;

/// <summary>
/// One row in the Models list.
/// </summary>
public sealed class ModelItem : INotifyPropertyChanged
{
    public ModelItem(ModelInfo model) => Model = model;

    public ModelInfo Model { get; }

    public string Title => Model.IsRecommended ? $"{Model.Name} (recommended)" : Model.Name;

    public string StatusText
    {
        get
        {
            var downloads = AppHost.Downloads;

            if (downloads.IsDownloading(Model.Id))
            {
                var progress = downloads.Progress(Model.Id);
                // A null progress during a download yields "Starting download". P0 shows a
                // fraction such as 0.42 as a whole percentage.
                return progress is null ? "Starting download" : $"Downloading, {progress.Fraction:P0}";
            }

            // The in-use suffix only appears when the model is also installed.
            var active = AppHost.Settings.ModelId == Model.Id ? ", in use" : "";

            return AppHost.Models.IsInstalled(Model)
                ? $"Downloaded{active}"
                : $"{Format.Bytes(Model.SizeBytes)} download";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only StatusText is announced, since Title depends only on the fixed Model.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));

    /// <summary>
    /// Gives the full row text, such as "Parakeet TDT 0.6B v3 (recommended), Downloaded, in use".
    /// </summary>
    public override string ToString() => $"{Title}, {StatusText}";
}
