using Whisperpad.App.Services;
using Whisperpad.Core;

namespace Whisperpad.App.Views;

/// <summary>
/// One row in the Cloud list. The list shows plain text, so the row text carries what a screen
/// reader user needs: whether a key is saved and whether dictation uses this service.
/// </summary>
public sealed class ProviderItem
{
    public ProviderItem(CloudProvider provider) => Provider = provider;

    public CloudProvider Provider { get; }

    /// <summary>
    /// Gives the full row text: the service's name, "key saved" or "no key", then ", in use" when
    /// dictation uses it. Read when the list is built, which CloudPage does again after a change.
    /// </summary>
    public override string ToString()
    {
        var key = AppHost.Vault.Has(Provider.Id) ? "key saved" : "no key";
        var active = AppHost.Settings.ModelId == "cloud-" + Provider.Id ? ", in use" : "";
        return $"{Provider.Name}, {key}{active}";
    }
}
