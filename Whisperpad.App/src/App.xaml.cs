using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Whisperpad.App.Services;
using Whisperpad.Core;

namespace Whisperpad.App;

/// <summary>
/// The start of the app. Everything long-lived belongs to <see cref="AppHost"/>; this only reads
/// what the process was started with and hands it on.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Must come before AppHost starts, because everything it loads reads these paths.
        var root = Environment.GetEnvironmentVariable("WHISPERPAD_ROOT");
        if (!string.IsNullOrEmpty(root))
        {
            AppPaths.OverrideRoot(root);
        }

        AppHost.Start(DispatcherQueue.GetForCurrentThread());

        // A restart after a self-update passes "--updated-to VERSION", so the new version can say
        // it was installed, and "--hidden" when the window was in the tray before the update. They
        // are read from the process rather than args.Arguments, which is one unsplit string; the
        // first entry is the executable itself.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();
        var at = arguments.IndexOf(Updater.UpdatedToArgument);
        var updatedTo = at >= 0 && at + 1 < arguments.Count ? arguments[at + 1] : null;
        var hidden = arguments.Contains(Updater.HiddenArgument);

        AppHost.CreateWindow(!AppHost.Settings.StartMinimized && !hidden);
        UpdateService.Start(updatedTo);
    }
}
