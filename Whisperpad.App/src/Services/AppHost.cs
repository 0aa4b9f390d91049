using Microsoft.UI.Dispatching;
using Whisperpad.Core;
using Whisperpad.Core.Platform;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace Whisperpad.App.Services;

/// <summary>
/// Owns the long-lived objects: settings, the dictation controller, tray, hotkey and the main
/// window. Created once in <c>App.OnLaunched</c> and kept for the life of the process — the
/// window is hidden rather than destroyed, which is what a tray app's main window always is.
/// </summary>
internal static class AppHost
{
    /// <summary>
    /// Ids for the host window's hotkeys: each is registered and unregistered under its own id, so
    /// the two never replace each other.
    /// </summary>
    private const int HotkeyDictate = 1;
    private const int HotkeyCancel = 2;

    public static MainWindow? Window { get; private set; }
    public static DispatcherQueue Dispatcher { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static ApiKeyVault Vault { get; } = new();
    public static HistoryStore History { get; } = new();
    public static ModelStore Models { get; private set; } = null!;
    public static DictationController Controller { get; private set; } = null!;
    public static DownloadManager Downloads { get; private set; } = null!;

    private static NativeHost? _native;
    private static TrayIcon? _tray;
    private static DispatcherQueueTimer? _holdTimer;

    public static string? HotkeyProblem { get; private set; }
    public static event Action? SettingsChanged;

    public static void Start(DispatcherQueue dispatcher)
    {
        Dispatcher = dispatcher;
        Settings = SettingsStore.Load();
        if (!File.Exists(AppPaths.SettingsFile))
        {
            // First run: persist the defaults so the file exists for support and users to edit.
            SettingsStore.Save(Settings);
        }

        // The lambda reads the setting on every call, so a changed models folder takes effect
        // without rebuilding the store.
        Models = new ModelStore(() => Settings.EffectiveModelsDir);
        Downloads = new DownloadManager(Models, dispatcher);
        Controller = new DictationController(Settings, Models, Vault, History, RunOnUiAsync);
        Controller.StatusChanged += (text, _) => { LastStatus = text; };
        // Marshalled onto the dispatcher so tray and hotkey changes run on the UI thread,
        // whichever thread raises the event.
        Controller.StateChanged += state => Dispatcher.TryEnqueue(() => OnStateChanged(state));
        Controller.Announce += message => Dispatcher.TryEnqueue(() => Announcer.Announce(message));
        // Settings stored and environment credentials must reach the next dictation without
        // anyone having to open the settings page first.
        Vault.Changed += _ => Dispatcher.TryEnqueue(() => Controller.ApplySettings(Settings));

        _native = new NativeHost();
        _native.HotkeyPressed += OnHotkey;
        _native.MenuCommand += OnMenuCommand;
        _tray = new TrayIcon(_native) { StateProvider = () => Controller.State, HotkeyProvider = () => Settings.Hotkey };
        _tray.OpenRequested += ShowWindow;
        _tray.Show();

        RegisterHotkey();
        SyncStartup();
        // Warm the engine now, so the first dictation — the one a nervous user judges the app
        // by — is not paying for it.
        Controller.ReloadEngineAsync();
    }

    public static void CreateWindow(bool show)
    {
        Window = new MainWindow();
        if (show)
        {
            Window.Activate();
        }
    }

    public static void ShowWindow()
    {
        if (Window is null)
        {
            // Created hidden, so ShowAndFocus is the only place that makes it visible.
            CreateWindow(false);
        }

        Window!.ShowAndFocus();
    }

    public static string LastStatus { get; private set; } = "Starting…";

    public static void SaveSettings()
    {
        try
        {
            SettingsStore.Save(Settings);
        }
        catch (Exception ex)
        {
            Log.Error("Could not save settings", ex);
        }

        Controller.ApplySettings(Settings);
        RegisterHotkey();
        SyncStartup();
        SettingsChanged?.Invoke();
    }

    // ── On the UI thread ──────────────────────────────────────────────────────────────────────

    private static Task RunOnUiAsync(Func<Task> work)
    {
        // Lets the controller run UI-bound work and await it: the task completes when the work
        // does, and carries its exception.
        var done = new TaskCompletionSource();
        if (!Dispatcher.TryEnqueue(async () =>
        {
            try
            {
                await work().ConfigureAwait(true);
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }))
        {
            // If the queue no longer accepts work, the caller gets a fault instead of a task that
            // never completes.
            done.SetException(new InvalidOperationException("The UI thread has shut down."));
        }

        return done.Task;
    }

    // ── Hotkey ─────────────────────────────────────────────────────────────────────────────────

    private static void RegisterHotkey()
    {
        if (_native is null) return;
        // Unregister first so a changed shortcut replaces the old one rather than both staying
        // active. An unusable shortcut leaves no dictation hotkey at all, and HotkeyProblem says
        // why.
        _native.UnregisterHotkey(HotkeyDictate);
        HotkeyProblem = null;

        if (!HotkeyGesture.TryParse(Settings.Hotkey, out var gesture))
        {
            HotkeyProblem = $"\u201C{Settings.Hotkey}\u201D is not a usable shortcut.";
        }
        else if (!_native.RegisterHotkey(HotkeyDictate, gesture))
        {
            HotkeyProblem = $"{gesture} is already used by another app. Choose a different shortcut in Settings.";
        }

        if (HotkeyProblem is not null)
        {
            Log.Warn(HotkeyProblem);
            return;
        }

        Log.Info($"Hotkey registered: {gesture} ({Settings.HotkeyMode})");
    }

    private static void OnHotkey(int id)
    {
        Log.Info($"Hotkey {id} pressed while {Controller.State}");
        if (id == HotkeyCancel)
        {
            _ = Controller.CancelAsync();
            return;
        }

        // Registration uses MOD_NOREPEAT, so holding the keys yields one press; presses while busy
        // are ignored, so a second press cannot start another recording.
        if (Settings.HotkeyMode == HotkeyMode.HoldToTalk && HotkeyGesture.TryParse(Settings.Hotkey, out var gesture))
        {
            // Record while the keys stay down; stop when the dictation key is released.
            if (Controller.State != DictationState.Idle) return;
            _ = Controller.StartAsync();
            WatchForRelease(gesture.VirtualKey);
            return;
        }

        _ = Controller.ToggleAsync();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    /// <summary>
    /// Polls the dictation key until it is released. Repeat hotkey messages stop once the
    /// gesture was registered with MOD_NOREPEAT, so key state has to be read directly.
    /// </summary>
    private static void WatchForRelease(uint vk)
    {
        // One timer is reused; each call attaches a fresh handler that removes itself on release.
        _holdTimer ??= Dispatcher.CreateTimer();
        _holdTimer.Interval = TimeSpan.FromMilliseconds(30);
        _holdTimer.IsRepeating = true;
        TypedEventHandler<DispatcherQueueTimer, object>? onTick = null;
        onTick = (timer, _) =>
        {
            // High bit set means the key is down now. Only the main key is watched, so letting go
            // of the modifiers first does not stop recording. At 30 ms per poll, the stop lags the
            // release by at most about that.
            if ((GetAsyncKeyState((int)vk) & 0x8000) != 0) return;
            timer.Stop();
            timer.Tick -= onTick;
            _ = Controller.StopAsync();
        };
        _holdTimer.Tick += onTick;
        _holdTimer.Start();
    }

    private static void OnStateChanged(DictationState state)
    {
        _tray?.Update(state);
        if (state == DictationState.Idle)
        {
            // Escape is grabbed globally only while dictating, so it is left to other apps when
            // idle.
            _native?.UnregisterHotkey(HotkeyCancel);
        }
        else
        {
            _native?.RegisterHotkey(HotkeyCancel, new HotkeyGesture(HotkeyModifiers.None, (uint)Windows.System.VirtualKey.Escape));
        }
    }

    private static void OnMenuCommand(int command)
    {
        switch (command)
        {
            case TrayIcon.CmdToggle: _ = Controller.ToggleAsync(); break;
            case TrayIcon.CmdCancel: _ = Controller.CancelAsync(); break;
            case TrayIcon.CmdOpen: ShowWindow(); break;
            case TrayIcon.CmdQuit: Quit(); break;
        }
    }

    private static void SyncStartup()
    {
        try
        {
            if (Settings.StartWithWindows != Startup.IsEnabled || Settings.StartWithWindows)
            {
                // Rewrite even when "enabled" already matches so a moved executable is fixed on launch.
                Startup.Set(Settings.StartWithWindows, Environment.ProcessPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not update start-with-Windows: " + ex.Message);
        }
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────────────────────────

    public static bool IsQuitting { get; private set; }

    public static void Quit()
    {
        if (IsQuitting) return;
        IsQuitting = true;
        Log.Info("Quitting");
        // Hotkeys and tray go first so nothing new can start while the controller is torn down.
        // The native window is destroyed after the tray icon is deleted, because deletion
        // identifies the icon by that window's handle.
        _native?.UnregisterHotkey(HotkeyDictate);
        _native?.UnregisterHotkey(HotkeyCancel);
        _tray?.Dispose();
        Downloads.CancelAll();
        Controller.Dispose();
        Window?.Close();
        _native?.Dispose();
        Application.Current.Exit();
    }
}
