/*
 * Shows the saved dictations as a list and lets the user copy one or clear them all. On each load
 * the page subscribes to the history store's Changed event, rebuilds the list, and selects and
 * focuses the first row. Unloading removes that subscription. Enter, Control+C, double-tap and the
 * Copy button all go through CopySelectedAsync, which copies the selected entry's text.
 */
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using Whisperpad.App.Services;
using Whisperpad.Core;

using Windows.System;
using Windows.UI.Core;

namespace Whisperpad.App.Views;

public sealed partial class HistoryPage : Page
{
    public HistoryPage()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            AppHost.History.Changed += OnChanged;
            Load();

            if (List.Items.Count > 0)
            {
                List.SelectedIndex = 0;
                FocusHelper.Claim(List, () => FocusHelper.SelectedContainer(List));
            }
        };

        Unloaded += (_, _) => AppHost.History.Changed -= OnChanged;

        // Passing true for handledEventsToo lets this handler run even when the list has already
        // marked the key as handled.
        List.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(async (_, e) =>
        {
            bool control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
            if ((control && e.Key == VirtualKey.C) || e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                await CopySelectedAsync();
            }
        }), true);
    }

    /// <summary>
    /// Queuing Load on the page's dispatcher means the list and visibility updates run on the UI
    /// thread, whichever thread raises Changed.
    /// </summary>
    void OnChanged() => DispatcherQueue.TryEnqueue(Load);

    /// <summary>
    /// Rebuilds the whole list from the store each time. With no entries, the empty message
    /// replaces the list and Copy and Clear are disabled. The intro text follows the KeepHistory
    /// setting.
    /// </summary>
    void Load()
    {
        var items = AppHost.History.Items
            .Select(e => new HistoryItem(e))
            .ToList();

        List.ItemsSource = items;
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        CopyButton.IsEnabled = ClearButton.IsEnabled = items.Count > 0;
        Intro.Text = AppHost.Settings.KeepHistory
            ? "Your recent dictations, newest first. Press Enter or Control+C on one to copy it. Stored encrypted so only your Windows account can read them."
            : "History is turned off in Settings, so new dictations are not kept.";
    }

    async Task CopySelectedAsync()
    {
        // With no selection, such as Enter on an empty list, nothing is copied or announced.
        if (List.SelectedItem is not HistoryItem item)
        {
            return;
        }

        await AppHost.Controller.Inserter.CopyAsync(item.Entry.Text);
        Announcer.Announce("Copied");
    }

    async void Copy_Click(object sender, RoutedEventArgs e) => await CopySelectedAsync();
    async void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => await CopySelectedAsync();

    async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Clear history?",
            Content = "All saved dictations will be deleted. This cannot be undone.",
            PrimaryButtonText = "Clear history",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
        };

        // Only the primary button clears the history. Close is the default button, so pressing
        // Enter in the dialog keeps the history.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            AppHost.History.Clear();
            Announcer.Announce("History cleared");
        }
    }
}
