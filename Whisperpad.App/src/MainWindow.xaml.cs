using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Whisperpad.App.Services;
using Whisperpad.App.Views;

namespace Whisperpad.App;

/// <summary>
/// The one window: a page per task, and a status line that says what dictation is doing. It is
/// hidden rather than closed while the app lives in the tray, so it is built once.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The tags that <see cref="NavigateTo"/> receives, each with its page.</summary>
    private static readonly Dictionary<string, Type> _pages = new()
    {
        ["dictate"] = typeof(DictatePage),
        ["models"] = typeof(ModelsPage),
        ["cloud"] = typeof(CloudPage),
        ["history"] = typeof(HistoryPage),
        ["settings"] = typeof(SettingsPage),
    };

    public MainWindow()
    {
        InitializeComponent();
        StatusText.SetLiveText(AppHost.LastStatus);
        // The controller raises this on whichever thread it is working on.
        AppHost.Controller.StatusChanged += (text, _) =>
            DispatcherQueue.TryEnqueue(() => StatusText.SetLiveText(text));
        AppWindow.Closing += OnClosing;
        NavigateTo("dictate");
    }

    /// <summary>Announcements go to the window only when it is in front; otherwise they are spoken.</summary>
    public bool IsForeground => GetForegroundWindow() == this.Hwnd();

    public void NavigateTo(string tag)
    {
        if (!_pages.TryGetValue(tag, out var page))
        {
            return;
        }

        // The frame is moved here as well as from the selection, because a NavigationView that has
        // not been shown yet does not raise SelectionChanged.
        Nav.SelectedItem = Nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string)i.Tag == tag);
        if (ContentFrame.CurrentSourcePageType != page)
        {
            ContentFrame.Navigate(page);
        }
    }

    /// <summary>Brings the window back from the tray or the taskbar, in front of other apps.</summary>
    public void ShowAndFocus()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }

        Activate();
        SetForegroundWindow(this.Hwnd());
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItemContainer?.Tag is string tag)
        {
            NavigateTo(tag);
        }
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Quit is already closing the window itself.
        if (AppHost.IsQuitting)
        {
            return;
        }

        // Cancelled either way: the window goes to the tray, or Quit closes it after tearing the
        // rest down in order.
        args.Cancel = true;
        if (AppHost.Settings.CloseToTray)
        {
            sender.Hide();
            return;
        }

        AppHost.Quit();
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
}
