/*
 * Lets the user manage cloud dictation providers listed by ModelCatalog: save, test and remove
 * each provider's API key in AppHost.Vault, choose the model it uses, and make it the dictation
 * engine by setting Settings.ModelId to "cloud-" plus the provider id. Selecting a provider clears
 * the typed key and calls ShowDetails, which fills the detail pane from the vault and settings.
 * Every action that changes the vault or ModelId then calls Reload and ShowDetails so the labels
 * and button states match the new state. All feedback goes through Say, which both shows and
 * announces it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Whisperpad.App.Services;
using Whisperpad.Core;
using Whisperpad.Core.Engines;

namespace Whisperpad.App.Views;

/// <summary>
/// Sign in to a cloud dictation service: paste the key the service gives you
/// and press Enter. The key is saved encrypted, and you can test it before
/// using the service for dictation.
/// </summary>
public sealed partial class CloudPage : Page
{
    private bool _loading;

    public CloudPage()
    {
        InitializeComponent();
        // Selects the provider currently used for dictation; FindIndex gives -1 when the
        // configured model is not a cloud one, and Math.Max turns that into 0, the first provider.
        Loaded += (_, _) =>
        {
            Reload();
            List.SelectedIndex = Math.Max(0, ModelCatalog.CloudProviders.ToList()
                .FindIndex(p => "cloud-" + p.Id == AppHost.Settings.ModelId));
            FocusHelper.Claim(List, () => FocusHelper.SelectedContainer(List));
        };
    }

    /// <summary>
    /// Null when nothing is selected; every handler returns early in that case.
    /// </summary>
    private CloudProvider? Selected => (List.SelectedItem as ProviderItem)?.Provider;

    private void Reload()
    {
        // The list is rebuilt from the catalogue, so the previous index is reapplied afterwards to
        // keep the same provider selected.
        var keep = List.SelectedIndex;
        List.ItemsSource = ModelCatalog.CloudProviders.Select(p => new ProviderItem(p)).ToList();
        if (keep >= 0)
        {
            List.SelectedIndex = keep;
        }
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clears the typed key so a key pasted for one provider is never saved or tested against
        // another.
        KeyBox.Password = "";
        ResultText.Text = "";
        ShowDetails();
    }

    private void ShowDetails()
    {
        if (Selected is not { } provider)
        {
            return;
        }

        // While this flag is set, ModelBox_SelectionChanged ignores the selection made below, so
        // filling the box does not write settings or announce a change.
        _loading = true;
        DetailName.Text = provider.Name;
        DetailSummary.Text = provider.Summary;
        KeyLink.Content = "Get an API key from " + provider.Name;
        KeyLink.NavigateUri = new Uri(provider.KeyPageUrl);

        var masked = AppHost.Vault.Masked(provider.Id);
        // Only the last four characters of the masked key are shown.
        KeyStatus.Text = masked is null ? "No key saved." : "Key saved, ending " + masked[^4..] + ".";
        KeyBox.Header = masked is null ? "API key" : "Replace API key";
        RemoveButton.IsEnabled = masked is not null;

        // The model list of a provider is a suggestion: the user can choose one
        // the catalogue does not list. The one they are configured to use is
        // always shown, whatever it is.
        var configured = AppHost.Settings.CloudModels.GetValueOrDefault(provider.Id) ?? provider.DefaultModel;
        var models = provider.Models.ToList();
        if (!models.Contains(configured))
        {
            models.Insert(0, configured);
        }

        ModelBox.ItemsSource = models;
        ModelBox.SelectedItem = configured;

        var inUse = AppHost.Settings.ModelId == "cloud-" + provider.Id;
        UseButton.Content = inUse ? provider.Name + " is in use for dictation" : "Use " + provider.Name + " for dictation";
        // A provider can only be made active when it is not already in use and has a saved key.
        UseButton.IsEnabled = !inUse && masked is not null;
        _loading = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveKey();

    private void KeyBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        e.Handled = true;
        SaveKey();
    }

    private void SaveKey()
    {
        if (Selected is not { } provider)
        {
            return;
        }

        try
        {
            // Vault.Set reports a rejected key with ArgumentException; its message is shown and
            // focus returns to the box, which keeps the typed text.
            AppHost.Vault.Set(provider.Id, KeyBox.Password);
        }
        catch (ArgumentException error)
        {
            Say(error.Message);
            KeyBox.Focus(FocusState.Programmatic);
            return;
        }

        KeyBox.Password = "";
        Reload();
        ShowDetails();
        Say(provider.Name + " key saved and encrypted. Use Test key to check it works.");
        TestButton.Focus(FocusState.Programmatic);
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } provider)
        {
            return;
        }

        // A typed key is tested first, trimmed, so a key can be checked before saving; otherwise
        // the saved key is used.
        var key = KeyBox.Password.Length > 0 ? KeyBox.Password.Trim() : AppHost.Vault.Get(provider.Id);
        if (string.IsNullOrEmpty(key))
        {
            Say("Paste a key first, or save one.");
            return;
        }

        // Disabled so tests do not overlap; the finally block re-enables it even if the test
        // throws.
        TestButton.IsEnabled = false;
        Say("Testing the key with " + provider.Name + "…");
        try
        {
            var (ok, message) = await CloudEngine.TestKeyAsync(provider.Id, key, CancellationToken.None);
            Say(ok ? message : "The key did not work. " + message);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } provider)
        {
            return;
        }

        // Removing is not undoable, so nothing is done until they confirm it.
        // The dialog defaults to Keep.
        var confirmed = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Remove the " + provider.Name + " key?",
            Content = "Whisperpad will forget the key. It stays valid on your account until you revoke it on the provider's website.",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();

        if (confirmed != ContentDialogResult.Primary)
        {
            return;
        }

        AppHost.Vault.Remove(provider.Id);
        // If the removed key belonged to the active provider, dictation falls back to the
        // catalogue's default model so it does not point at a provider with no key.
        if (AppHost.Settings.ModelId == "cloud-" + provider.Id)
        {
            AppHost.Settings.ModelId = ModelCatalog.DefaultModelId;
            AppHost.SaveSettings();
        }

        Reload();
        ShowDetails();
        Say(provider.Name + " key removed.");
    }

    private void ModelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && ModelBox.SelectedItem is string model)
        {
            SetModel(model);
        }
    }

    private void ModelBox_TextSubmitted(ComboBox sender, ComboBoxTextSubmittedEventArgs args)
    {
        // Models the provider adds after Whisperpad shipped have no entry in
        // the catalogue; the user can type the name and keep the field.
        var typed = args.Text.Trim();
        // Rejects empty names, names over 100 characters and any containing whitespace; setting
        // Handled stops the combo box from taking the text as its selection.
        if (typed.Length == 0 || typed.Length > 100 || typed.Any(char.IsWhiteSpace))
        {
            args.Handled = true;
            Say("Model names have no spaces. Check the name on the provider's website.");
            return;
        }

        SetModel(typed);
    }

    private void SetModel(string model)
    {
        if (Selected is not { } provider)
        {
            return;
        }

        // Nothing is saved or announced when the model is unchanged; with no entry
        // GetValueOrDefault gives null, so a first choice is always stored.
        if (AppHost.Settings.CloudModels.GetValueOrDefault(provider.Id) == model)
        {
            return;
        }

        AppHost.Settings.CloudModels[provider.Id] = model;
        AppHost.SaveSettings();
        Say(provider.Name + " will use " + model + ".");
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } provider)
        {
            return;
        }

        // After this, ShowDetails disables the Use button, so focus is moved back to the list.
        AppHost.Settings.ModelId = "cloud-" + provider.Id;
        AppHost.SaveSettings();
        Reload();
        ShowDetails();
        Say("Dictation now uses " + provider.Name + ".");
        List.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The same message is written to the page and passed to Announcer.Announce, so it is both
    /// visible and spoken.
    /// </summary>
    private void Say(string message)
    {
        ResultText.Text = message;
        Announcer.Announce(message);
    }
}
