/*
 * Runs the Windows room client as a single-instance tray application. Startup first handles an
 * elevated-helper launch and self-update arguments, then claims a named mutex. A later launch only
 * signals a named event, which makes the running copy show its window, and then exits. The first
 * copy loads and resaves the config, starts the room services, the deck watcher and a ten-minute
 * update timer, then builds the tray icon, syncs the Run registry entry and creates the main
 * window. SaveConfig keeps the saved file, the tray and the startup entry in step, and ExitApp
 * tears everything down on its first call.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Sdm.Shared;

namespace SlideDeckRoomClient;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix puts the mutex and event in the current logon session's namespace, so only
    /// launches in the same session meet each other.
    /// </summary>
    const string InstanceName = @"Local\SlideDeckRoomClient.Instance";
    const string ShowEventName = @"Local\SlideDeckRoomClient.Show";
    /// <summary>
    /// Per-user Run key. ApplyStartWithWindows writes or deletes the RunValue entry here.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "SlideDeckRoomClient";

    Mutex? _instance;
    EventWaitHandle? _showEvent;
    NotifyIcon? _tray;
    ToolStripMenuItem? _muteItem;
    System.Windows.Threading.DispatcherTimer? _updateTimer;
    /// <summary>
    /// Set on the first ExitApp call so later calls return at once.
    /// </summary>
    bool _exiting;

    /// <summary>
    /// Hides Application.Current with a typed accessor, so other classes reach Config, Services,
    /// Watcher and Updater without casting.
    /// </summary>
    public static new App Current => (App)System.Windows.Application.Current;
    public ClientConfig Config { get; private set; } = new();
    public RoomServices? Services { get; private set; }
    public DeckWatcher? Watcher { get; private set; }
    public ClientUpdater? Updater { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // An "--elevated" launch with two more arguments only runs the helper and exits with its
        // return value. It takes no mutex, so it can run while the normal copy is open.
        if (e.Args.Length >= 3 && e.Args[0] == "--elevated")
        {
            Shutdown(ShareSetup.RunElevatedHelper(e.Args[1], e.Args[2]));
            return;
        }

        // Gets the arguments before the single-instance check, so it runs on every non-helper
        // launch.
        WindowsSelfUpdate.HandleStartup(e.Args);

        // With initiallyOwned true, first is true only when this call created the mutex. The field
        // keeps the handle open for the life of the process, so later launches find it.
        _instance = new Mutex(true, InstanceName, out bool first);
        // AutoReset means each Set wakes the waiting thread once and resets, so each extra launch
        // leads to one ShowMain.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (!first)
        {
            _showEvent.Set(); // Ask the running copy to show its window
            Shutdown();
            return;
        }

        // A second launch signals this event; show the window when it fires.
        new Thread(() =>
        {
            // WaitOne blocks this background thread, and ShowMain is posted to the dispatcher
            // because WPF windows may only be touched on the UI thread. IsBackground lets the
            // process end while the thread is blocked.
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowMain));
        })
        { IsBackground = true }.Start();

        // An exception escaping a dispatcher callback becomes an error dialog and is marked
        // handled, so the app keeps running.
        DispatcherUnhandledException += (_, ex) =>
        {
            Dialog.Info(MainWindow, "Something went wrong", ex.Exception.Message, Dialog.Kind.Error);
            ex.Handled = true;
        };

        Config = ClientConfig.Load();
        // Saving right after loading writes back whatever the loaded object holds, including
        // initialiser values such as a fresh ClientId or PairCode, so those stay the same on the
        // next start.
        Config.Save();

        // Services reads Config through a delegate, so it gets whatever instance the property
        // holds at call time.
        Services = new RoomServices(() => Config);
        Services.Start();

        Watcher = new DeckWatcher(OnDeckEvent, a => Dispatcher.BeginInvoke(a));
        // Before setup no folder is watched. SetupRun_Click starts watching once setup succeeds.
        if (Config.SetupComplete) Watcher.Watch(Config.DecksFolder);

        Updater = new ClientUpdater(() => Config, a => Dispatcher.BeginInvoke(a), "roomclient-win");
        Updater.Changed += () => (MainWindow as MainWindow)?.RefreshUpdate();
        // The timer only sets how often a check is considered. Tick itself returns early until
        // Updates.AutoInterval has passed since the last check.
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _updateTimer.Tick += (_, _) => Updater.Tick();
        _updateTimer.Start();
        // The first check is queued at ApplicationIdle, so it runs after the startup work and the
        // window have been handled.
        Dispatcher.BeginInvoke(new Action(() => Updater.Tick()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        CreateTray();
        ApplyStartWithWindows();

        MainWindow = new MainWindow();
        // The Run entry launches with --minimized, which keeps the window hidden. Before setup the
        // window is shown anyway, because setup happens in it.
        if (!e.Args.Contains("--minimized") || !Config.SetupComplete) MainWindow.Show();
    }

    public void ShowMain()
    {
        if (MainWindow == null) return;
        MainWindow.Show();
        // Show alone doesn't undo a minimised state, so the window is restored before it is
        // brought to the front.
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    /// <summary>
    /// Call this after any config change. It also refreshes the tray text and mute check and
    /// rewrites or removes the startup entry.
    /// </summary>
    public void SaveConfig()
    {
        Config.Save();
        UpdateTray();
        ApplyStartWithWindows();
    }

    // ---- tray ----

    void CreateTray()
    {
        _tray = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true,
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMain());
        menu.Items.Add("Decks in this room", null, (_, _) => ShowRecent());
        menu.Items.Add("Open decks folder", null, (_, _) => OpenDecksFolder());
        // Kept in a field so UpdateTray can set its check mark from the config.
        _muteItem = new ToolStripMenuItem("Mute pop-ups", null, (_, _) =>
        {
            Config.MuteNotifications = !Config.MuteNotifications;
            SaveConfig();
            (MainWindow as MainWindow)?.RefreshReady();
        });
        menu.Items.Add(_muteItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit room client", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMain();
        _tray.BalloonTipClicked += (_, _) => ShowRecent();
        UpdateTray();
    }

    void UpdateTray()
    {
        if (_tray == null) return;
        string who = string.IsNullOrWhiteSpace(Config.RoomName) ? "Not set up" : Config.RoomName;
        // The tooltip is cut to its first 63 characters. E.g. a 60-character room name gives
        // "Room: " plus the first 57 characters of the name.
        _tray.Text = ("Room: " + who).Length > 63 ? ("Room: " + who)[..63] : "Room: " + who;
        if (_muteItem != null) _muteItem.Checked = Config.MuteNotifications;
    }

    public void ShowTrayHint()
    {
        // TrayHintShown is saved, so the balloon appears at most once per config, not once per
        // run.
        if (Config.TrayHintShown || _tray == null) return;
        _tray.ShowBalloonTip(4000, "Room client is still running",
            "It keeps sharing and reporting from the tray. Right-click the icon to exit.", ToolTipIcon.Info);
        Config.TrayHintShown = true;
        Config.Save();
    }

    // Shown as a tray balloon, not a Windows notification.
    void OnDeckEvent(RecentEvent ev)
    {
        // Muting stops only the balloon. The watcher has already added the event to its log before
        // calling this.
        if (Config.MuteNotifications || _tray == null) return;
        // Turns watcher kinds into balloon titles. Any other kind, such as "Renamed", is shown as
        // it stands.
        string title = ev.Kind switch
        {
            "Arrived" => "New deck arrived",
            "Updated" => "Updated deck arrived",
            "Pulled back" => "Deck pulled back by the preview room",
            _ => ev.Kind,
        };
        _tray.ShowBalloonTip(5000, title, ev.FileName, ToolTipIcon.Info);
    }

    public void ShowRecent()
    {
        ShowMain();
        (MainWindow as MainWindow)?.ShowDecksTab();
    }

    public void OpenDecksFolder()
    {
        if (Directory.Exists(Config.DecksFolder))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Config.DecksFolder}\"") { UseShellExecute = true });
        else
            Dialog.Info(MainWindow, "Folder not found", Config.DecksFolder + " doesn't exist yet. Run setup to create it.");
    }

    void ApplyStartWithWindows()
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it is missing.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The entry exists only while start-with-Windows is on and setup is complete.
            // Otherwise it is deleted, and DeleteValue with false doesn't throw when the entry is
            // already absent.
            if (Config.StartWithWindows && Config.SetupComplete)
                key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --minimized");
            else
                key.DeleteValue(RunValue, false);
        }
        catch { /* Not fatal. */ }
    }

    public void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        // The tray icon is hidden before disposing, so it doesn't linger in the notification area.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        Services?.Dispose();
        Watcher?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also hides the icon when the app ends without going through ExitApp.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        base.OnExit(e);
    }
}
