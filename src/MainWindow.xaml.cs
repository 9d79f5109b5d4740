/*
 * Drives the room client's window: a setup panel until the config says setup is complete, then a
 * ready panel with tabs for decks, used decks, activity, desktop image, updates and settings. A
 * ten-second timer first looks for a pending wipe request, and only if none ran does it refresh
 * status, decks and desktop while the ready panel is visible. Changes to the watcher's Recent log
 * also refresh the deck lists. Setup and removal go through ShareSetup with an administrator
 * prompt, then record the outcome in the config via App.SaveConfig and start or stop the watcher.
 * The desktop image is copied to the app data folder before it is set, and the wallpaper it
 * replaced is recorded so it can be restored.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sdm.Shared;

namespace SlideDeckRoomClient;

/// <summary>
/// One line in the status and setup-step lists. Warn only matters while Ok is true: it turns the
/// tick amber. A false Ok shows a red cross.
/// </summary>
public sealed class StatusRow
{
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool Ok { get; init; } = true;
    public bool Warn { get; init; }
    public string Mark => Ok ? "✓" : "✕";
    /// <summary>
    /// The brushes come from the application's resources, so those three keys must exist there.
    /// </summary>
    public Brush MarkBrush => (Brush)Application.Current.FindResource(Ok ? (Warn ? "WarningBrush" : "SuccessBrush") : "DangerBrush");
}

/// <summary>
/// Display data for one entry in the decks or used-decks list, built by MakeRow. Each Visibility
/// property collapses its text when the text is empty.
/// </summary>
public sealed class DeckFileRow
{
    public RoomFile File { get; init; } = new();
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public string Detail { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string OriginText { get; init; } = "";
    public Brush OriginBrush { get; init; } = Brushes.Gray;
    public string Note { get; init; } = "";
    public string Media { get; init; } = "";
    public string Original { get; init; } = "";
    public bool IsFolder { get; init; }
    public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MediaVisibility => Media.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OriginalVisibility => Original.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// The room client's one window on Windows: first-run setup, then everything once the room is set
/// up. The same jobs and texts as the Mac window, through the same core classes.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shorthand for the running App instance.
    /// </summary>
    static App A => App.Current;
    /// <summary>
    /// These lists are checked against the lowercased extension in KindOf, so the entries must stay
    /// lowercase with a leading dot.
    /// </summary>
    static readonly string[] PptExt = { ".pptx", ".ppt", ".ppsx", ".pps", ".pptm", ".ppsm", ".potx" };
    static readonly string[] VideoExt = { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg" };
    static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

    readonly System.Windows.Threading.DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Stops CheckWipeAsync from re-entering while it awaits. The timer and Loaded can both call
    /// it.
    /// </summary>
    bool _wiping;
    bool _syncChecking;
    /// <summary>
    /// Set while ShowReady sets RoleBox, so RoleBox_SelectionChanged doesn't treat that as a user
    /// change.
    /// </summary>
    bool _settingRole;
    /// <summary>
    /// The image path now loaded in the preview, so the bitmap is reloaded only when the path
    /// changes.
    /// </summary>
    string? _desktopShown;

    public MainWindow()
    {
        InitializeComponent();
        _refresh.Tick += async (_, _) =>
        {
            // After a wipe ran, this tick skips its refresh, because CheckWipeAsync has already
            // redrawn the panel.
            if (await CheckWipeAsync()) return;
            if (ReadyPanel.IsVisible) { RefreshStatus(); RefreshDecks(); RefreshDesktop(); }
        };
        _refresh.Start();
        // Bound straight to the watcher's ObservableCollection, so the list follows new events.
        // App creates the watcher before this window.
        ActivityList.ItemsSource = A.Watcher!.Recent;
        A.Watcher.Recent.CollectionChanged += (_, _) => { RefreshDecks(); UpdateActivityHint(); };
        UpdateActivityHint();
        if (A.Config.SetupComplete) ShowReady();
        else ShowSetup(false);
        // Handles a request that is already pending when the window first appears, without waiting
        // for the first tick.
        Loaded += async (_, _) => await CheckWipeAsync();
    }

    static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Null hides the overlay. Any other text shows it with that text.
    /// </summary>
    void SetBusy(string? text)
    {
        BusyOverlay.Visibility = Shown(text != null);
        if (text != null) BusyText.Text = text;
    }

    /// <summary>If the preview room has asked this PC to wipe itself, do it once per request. True when a wipe ran.</summary>
    async Task<bool> CheckWipeAsync()
    {
        // A client that isn't set up has no room to take a wipe request from.
        if (_wiping || !A.Config.SetupComplete) return false;
        var request = RoomWipe.Pending(A.Config);
        if (request == null) return false;
        _wiping = true;
        try
        {
            var c = A.Config;
            string? restoreError = null;
            if (request.RestoreDesktop && (c.AppliedDesktopImage != null || c.PreviousWallpaper != null))
                restoreError = await Task.Run(RestorePreviousDesktop);
            // The wipe result is saved at once through SaveConfig, which also updates the tray and
            // startup entry.
            var result = RoomWipe.Run(c, request, A.Watcher!);
            A.SaveConfig();
            if (result.SetupReset) ShowSetup(false);
            else
            {
                // Watch disposes the old watcher and starts a fresh one on the folder, or none if
                // the folder is gone.
                A.Watcher!.Watch(c.DecksFolder);
                RefreshReady();
            }

            // E.g. Removed = 1 gives "1 deck and folders removed"; any other count adds "s".
            var lines = new List<string>
            {
                $"The preview room has wiped this PC at the end of the show{(string.IsNullOrWhiteSpace(request.EventName) ? "" : $" ({request.EventName})")}.",
                $"{result.Removed} deck{(result.Removed == 1 ? "" : "s")} and folders removed from {c.DecksFolder}."
            };
            if (result.SetupReset)
                lines.Add("The room name and pairing have been cleared. The shared folder and its account are still set up: run setup for the next show, or use Remove setup to take them off this PC.");
            if (restoreError != null) lines.Add("The previous desktop picture couldn't be put back: " + restoreError);
            if (result.Failed.Count > 0)
                lines.Add("These couldn't be removed (close any that are open, then delete them by hand):\n" + string.Join("\n", result.Failed.Take(15)));
            // Brings the window up first, so the dialog has a visible owner even when the app sat
            // in the tray.
            A.ShowMain();
            Dialog.Info(this, "PC wiped", string.Join("\n\n", lines), result.Failed.Count > 0 ? Dialog.Kind.Warning : Dialog.Kind.Success);
        }
        finally { _wiping = false; }
        // True only when a wipe ran. Every early exit above returns false.
        return true;
    }

    // ---- setup ----

    void ShowSetup(bool rerun)
    {
        var c = A.Config;
        SetupRoomName.Text = c.RoomName;
        // Index 1 means backup. SetupRun_Click uses the same mapping.
        SetupRole.SelectedIndex = c.IsBackup ? 1 : 0;
        SetupFolder.Text = c.DecksFolder;
        SetupShare.Text = c.ShareName;
        SetupAccount.Text = c.AccountName;
        // The password boxes are never filled from the config. Setup always asks for the password
        // again.
        SetupPassword.Password = SetupPassword2.Password = "";
        SetupError.Visibility = Visibility.Collapsed;
        StepList.ItemsSource = null;
        // Cancel appears only on a rerun, since a first setup has no ready panel to go back to.
        SetupCancel.Visibility = Shown(rerun);
        SetupRun.Content = rerun ? "Run setup again" : "Set up room";
        ReadyPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Visible;
        SetupRoomName.Focus();
    }

    void SetupShare_TextChanged(object sender, TextChangedEventArgs e)
        => SharePreview.Text = "Other computers will see it as \\\\" + ClientConfig.ShareHost + "\\" + SetupShare.Text.Trim();

    void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the decks folder" };
        if (dialog.ShowDialog(this) == true) SetupFolder.Text = dialog.FolderName;
    }

    string? Validate()
    {
        if (string.IsNullOrWhiteSpace(SetupRoomName.Text)) return "Enter a room name.";
        // Trailing backslashes are removed first, so "D:\" becomes "D:" and fails the check below.
        var folder = SetupFolder.Text.Trim().TrimEnd('\\');
        // A full path on a drive, e.g. D:\Decks; "D:" alone is too short.
        if (!System.Text.RegularExpressions.Regex.IsMatch(folder, @"^[A-Za-z]:\\.+")) return @"Choose a decks folder on this PC, e.g. D:\Decks.";
        var full = Path.GetFullPath(folder);
        var system = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile }
            .Select(Environment.GetFolderPath).Append(@"C:\Users");
        // The check compares against the folders themselves. E.g. C:\Windows or C:\Users is
        // refused, but D:\Decks passes.
        if (system.Any(s => string.Equals(s.TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))) return "Choose a folder of its own, not a system folder.";
        // Share names are 1–40 characters and start with a letter or digit.
        if (!System.Text.RegularExpressions.Regex.IsMatch(SetupShare.Text.Trim(), "^[A-Za-z0-9][A-Za-z0-9_\\-\\.]{0,39}$"))
            return "Share name: letters, numbers, - _ or . only, no spaces.";
        // Account names are 1–20 characters and start with a letter or underscore.
        if (!System.Text.RegularExpressions.Regex.IsMatch(SetupAccount.Text.Trim(), "^[A-Za-z_][A-Za-z0-9_\\-\\.]{0,19}$"))
            return "Account name: up to 20 letters, numbers, - _ or . with no spaces, starting with a letter.";
        if (SetupPassword.Password.Length < 8) return "Use a password of at least 8 characters.";
        if (SetupPassword.Password != SetupPassword2.Password) return "The two passwords don't match.";
        return null;
    }

    async void SetupRun_Click(object sender, RoutedEventArgs e)
    {
        var error = Validate();
        if (error != null) { SetupError.Text = error; SetupError.Visibility = Visibility.Visible; return; }
        SetupError.Visibility = Visibility.Collapsed;
        var c = A.Config;
        var req = new SetupRequest
        {
            Mode = "setup",
            Folder = SetupFolder.Text.Trim().TrimEnd('\\'),
            ShareName = SetupShare.Text.Trim(),
            Account = SetupAccount.Text.Trim(),
            Password = SetupPassword.Password,
            EnabledRules = ShareSetup.AllRules.ToList(),
            SetPrivate = true,
        };
        SetBusy("Setting up this room… allow the administrator prompt when asked.");
        var result = await ShareSetup.RunAsync(req);
        SetBusy(null);
        // The passwords are cleared as soon as the helper returns, whatever the outcome.
        SetupPassword.Password = SetupPassword2.Password = "";
        StepList.ItemsSource = result.Steps.Select(s => new StatusRow { Name = s.Name, Detail = s.Detail, Ok = s.Ok }).ToList();

        // Recorded even when setup failed partway, so Remove setup can delete an account this run
        // created.
        if (result.CreatedUser) c.CreatedUser = true;
        // What this run enabled is kept, so Remove setup undoes only that.
        c.EnabledFirewallRules = c.EnabledFirewallRules.Union(result.EnabledRules).ToList();
        // On failure the room name, folder and role keep their old values. Only the account flag
        // and rules are saved.
        if (result.Cancelled || !result.Ok)
        {
            SetupError.Text = result.Error ?? "Setup didn't finish. See the steps above.";
            SetupError.Visibility = Visibility.Visible;
            c.Save(); // Remember the user and the rules we created, so Remove setup can take them away
            return;
        }

        // The form values reach the config only after a successful run.
        c.RoomName = SetupRoomName.Text.Trim();
        c.Role = SetupRole.SelectedIndex == 1 ? "backup" : "main";
        c.DecksFolder = req.Folder;
        c.ShareName = req.ShareName;
        c.AccountName = req.Account;
        c.SetupComplete = true;
        // SetupComplete is now true, so SaveConfig also writes the startup entry if
        // start-with-Windows is on.
        A.SaveConfig();
        A.Watcher!.Watch(c.DecksFolder);

        Dialog.Info(this, "Room is ready",
            $"{c.RoomName} ({RoomRoles.Label(c.Role).ToLowerInvariant()}) is shared as {c.SharePath}.\n\nIn the preview room, open Settings → Rooms → Find rooms and check the pairing code {c.PairCode}.",
            Dialog.Kind.Success);
        ShowReady();
    }

    /// <summary>
    /// Leaves the config as it was.
    /// </summary>
    void SetupCancel_Click(object sender, RoutedEventArgs e) => ShowReady();

    // ---- ready ----

    void ShowReady()
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        ReadyPanel.Visibility = Visibility.Visible;
        ReadyTabs.SelectedIndex = 0;
        RoomNameBox.Text = A.Config.RoomName;
        // Guarded so setting the selection here doesn't save a role change.
        _settingRole = true;
        RoleBox.SelectedIndex = A.Config.IsBackup ? 1 : 0;
        _settingRole = false;
        RefreshReady();
    }

    public void ShowDecksTab()
    {
        // Before setup there is no decks tab to show, so the call does nothing.
        if (ReadyPanel.IsVisible) ReadyTabs.SelectedIndex = 0;
    }

    public void RefreshReady()
    {
        var c = A.Config;
        BigRoomName.Text = c.RoomName;
        RoleText.Text = RoomRoles.Label(c.Role);
        SharePathText.Text = c.SharePath + "   →   " + c.DecksFolder;
        PairCodeText.Text = c.PairCode;
        MuteBox.IsChecked = c.MuteNotifications;
        StartupBox.IsChecked = c.StartWithWindows;
        AutoUpdateBox.IsChecked = c.CheckForUpdates;
        Title = c.RoomName + " — Slide Deck Room Client";
        VersionText.Text = "Slide Deck Room Client " + RoomServices.Version + " for Windows · " + ClientConfig.ShareHost;
        RefreshStatus();
        RefreshDecks();
        RefreshDesktop();
        RefreshUpdate();
    }

    public void RefreshUpdate()
    {
        var updater = A.Updater!;
        var ppt = PowerPointCheck.Current;
        // With no PowerPoint, the header states that decks arrive as PNG slides instead.
        HeaderPowerPoint.Text = (ppt.Installed ? ppt.Describe() : "No PowerPoint — receives PNG slides") + (updater.Available ? "   ·   Update " + updater.Last!.Latest + " available" : "");
        UpdateStatus.Text = "This is version " + RoomServices.Version + ". " + updater.StatusText;
        // The update button appears only when a newer version is known and nothing is running.
        var canUpdate = updater.Available && !updater.Busy;
        UpdateNowButton.Visibility = Shown(canUpdate);
        UpdateNowButton.Content = canUpdate ? "Update to " + updater.Last!.Latest : "Update now";
        UpdateNotes.Text = canUpdate && !string.IsNullOrWhiteSpace(updater.Last!.Notes) ? "What's new: " + updater.Last.Notes : "";
        UpdateNotes.Visibility = Shown(UpdateNotes.Text.Length > 0);
        // Both buttons are disabled while a check or download runs. CheckAsync and DownloadAsync
        // would return or fail at once anyway.
        CheckUpdatesButton.IsEnabled = UpdateNowButton.IsEnabled = !updater.Busy;
    }

    async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await A.Updater!.CheckAsync();

    async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var updater = A.Updater!;
        // The button is hidden when no update is available, but the state is checked again here.
        if (!updater.Available) return;
        if (!Dialog.Confirm(this, "Update to " + updater.Last!.Latest + "?",
            "The Room Client will close and reopen. The shared decks folder stays available throughout, so the preview room can keep sending.",
            "Update now", "Cancel", Dialog.Kind.Info))
            return;
        try
        {
            // Download progress reaches the window through the updater's Changed event.
            var file = await updater.DownloadAsync();
            WindowsSelfUpdate.Install(file);
            // The app exits right after handing over the file, as the confirmation said it would
            // close and reopen.
            A.ExitApp();
        }
        catch (Exception ex)
        {
            Dialog.Info(this, "Couldn't update", ex.Message, Dialog.Kind.Warning);
            // Redraws the buttons, since the failed download has cleared Busy.
            RefreshUpdate();
        }
    }

    void RefreshStatus()
    {
        var c = A.Config;
        var rows = new List<StatusRow>();
        var exists = Directory.Exists(c.DecksFolder);
        // A missing folder makes this row fail, which turns the pill to CHECK SETUP.
        rows.Add(new StatusRow { Name = "Decks folder", Ok = exists, Detail = exists ? c.DecksFolder : c.DecksFolder + " is missing — re-run setup" });
        rows.Add(new StatusRow { Name = "Shared as", Detail = c.SharePath });
        rows.Add(new StatusRow
        {
            Name = "Discovery",
            Ok = A.Services!.DiscoveryError == null && A.Services.StatusError == null,
            Detail = A.Services.DiscoveryError ?? A.Services.StatusError ?? "The preview room can find and monitor this PC"
        });
        var ppt = PowerPointCheck.Current;
        // This row stays Ok and only warns, so a PC without PowerPoint can still show READY.
        rows.Add(new StatusRow
        {
            Name = "PowerPoint",
            Warn = !ppt.Installed,
            Detail = ppt.Installed
                ? "Found" + (ppt.Version == null ? "" : " — version " + ppt.Version) + ". Decks arrive as PowerPoint files."
                : "Not found. The preview room will send decks as folders of numbered 1920×1080 PNG slides."
        });
        if (exists)
        {
            var status = A.Services.BuildStatus();
            // Low means under 5 GiB (5 × 1024³ = 5,368,709,120 bytes) free, checked only when a
            // total size is known.
            var low = status.TotalBytes > 0 && status.FreeBytes < 5L * 1024 * 1024 * 1024;
            rows.Add(new StatusRow { Name = "Free space", Warn = low, Detail = Protocol.FormatBytes(status.FreeBytes) + " free of " + Protocol.FormatBytes(status.TotalBytes) + (low ? " — running low" : "") });
        }
        // Only Ok counts: Warn rows, such as low space or no PowerPoint, leave the pill READY.
        var ok = rows.All(r => r.Ok);
        ReadyPill.Background = Res(ok ? "SuccessBrush" : "WarningBrush");
        ReadyPillText.Text = ok ? "READY" : "CHECK SETUP";
        StatusList.ItemsSource = rows;
    }

    void UpdateActivityHint() => NoActivityText.Visibility = Shown(A.Watcher!.Recent.Count == 0);

    // ---- decks ----

    static string KindOf(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (PptExt.Contains(ext)) return "PowerPoint";
        if (ext == ".pdf") return "PDF";
        if (VideoExt.Contains(ext)) return "Video";
        if (ImageExt.Contains(ext)) return "Image";
        if (ext == ".key") return "Keynote";
        // E.g. "notes.txt" gives "TXT file", and a name with no extension gives "File".
        return ext.Length > 1 ? ext.TrimStart('.').ToUpperInvariant() + " file" : "File";
    }

    void RefreshDecks()
    {
        var folder = A.Config.DecksFolder;
        List<RoomFile> all;
        // A listing that throws shows as an empty folder rather than an error.
        try { all = Directory.Exists(folder) ? Protocol.ListDeckFolder(folder) : new(); }
        catch { all = new(); }
        // DeckInfo.IsHidden decides which list a file goes in. Unused decks are sorted newest
        // first by change time, used decks by when they were used.
        var unused = all.Where(f => !DeckInfo.IsHidden(f.Name)).OrderByDescending(f => f.ModifiedUtc).ToList();
        var used = all.Where(f => DeckInfo.IsHidden(f.Name)).OrderByDescending(f => f.UsedAt).ToList();

        var fromPreview = 0;
        // The counter is bumped inside Select, so it is only correct once ToList has run the
        // query, before it is read below.
        var rows = Fill(DeckFiles, unused.Select(f =>
        {
            var row = MakeRow(folder, f, out var sent);
            if (sent) fromPreview++;
            return row;
        }).ToList());
        NoDecksText.Visibility = Shown(rows.Count == 0);
        // E.g. 3 decks with 1 from preview and 2 used give "3 decks · 1 from the preview room · 2
        // used". With none unused it reads "All decks are marked as used · 2 used".
        DeckCountText.Text =
            (rows.Count > 0
                ? $"{rows.Count} deck{(rows.Count == 1 ? "" : "s")}" + (fromPreview > 0 ? $" · {fromPreview} from the preview room" : "")
                : used.Count > 0 ? "All decks are marked as used" : "") +
            (used.Count > 0 ? $" · {used.Count} used" : "");

        var usedRows = Fill(UsedFiles, used.Select(f => MakeRow(folder, f, out _, used: true)).ToList());
        NoUsedText.Visibility = Shown(usedRows.Count == 0);
        UsedCountText.Text = usedRows.Count > 0 ? $"{usedRows.Count} used deck{(usedRows.Count == 1 ? "" : "s")} · still in the decks folder" : "";
        UsedTab.Header = usedRows.Count > 0 ? $"Used decks ({usedRows.Count})" : "Used decks";
        UpdateDeckButtons();
    }

    /// <summary>Shows the rows, keeping the selection by name.</summary>
    static List<DeckFileRow> Fill(ListBox list, List<DeckFileRow> rows)
    {
        // The selected names are taken before ItemsSource is replaced, then matched by Name
        // against the new rows.
        var selected = list.SelectedItems.Cast<DeckFileRow>().Select(r => r.Name).ToHashSet();
        list.ItemsSource = rows;
        foreach (var r in rows.Where(r => selected.Contains(r.Name))) list.SelectedItems.Add(r);
        return rows;
    }

    void UpdateDeckButtons()
    {
        var n = DeckFiles.SelectedItems.Count;
        // Open needs exactly one row. Mark and Remove work on any number of rows.
        OpenDeckButton.IsEnabled = n == 1;
        MarkUsedButton.IsEnabled = RemoveDeckButton.IsEnabled = n > 0;
        MarkUsedButton.Content = n > 1 ? $"Mark {n} as used" : "Mark as used";
        var u = UsedFiles.SelectedItems.Count;
        ReturnDeckButton.IsEnabled = u > 0;
        ReturnDeckButton.Content = u > 1 ? $"Return {u} to decks" : "Return to decks";
        OpenUsedButton.IsEnabled = u == 1;
    }

    DeckFileRow MakeRow(string folder, RoomFile f, out bool fromPreview, bool used = false)
    {
        var info = DeckInfo.Read(folder, f.Name);
        // A deck added in this room is never counted as from preview. Otherwise a DeckInfo record,
        // or the watcher having seen a delivery, marks it as from preview.
        var isMine = info?.AddedInRoom == true;
        fromPreview = !isMine && (info != null || A.Watcher!.IsFromPreview(f.Name));
        var kind = !f.IsFolder ? KindOf(f.Name) : $"PNG slides · {f.FileCount} slide{(f.FileCount == 1 ? "" : "s")}";
        return new DeckFileRow
        {
            File = f,
            Name = f.IsFolder ? f.Name + "\\" : f.Name,
            FullPath = Path.Combine(folder, f.Name),
            IsFolder = f.IsFolder,
            Detail = kind + " · " + Protocol.FormatBytes(f.Size),
            TimeText = used && f.UsedAt != null ? $"Used {f.UsedAt.Value:ddd HH:mm}" : $"{f.ModifiedUtc.ToLocalTime():ddd HH:mm}",
            OriginText = isMine ? "ADDED IN ROOM" : fromPreview ? "FROM PREVIEW ROOM" : "IN FOLDER",
            OriginBrush = Res(isMine ? "AccentBrush" : fromPreview ? "SuccessBrush" : "MutedBrush"),
            Note = info?.Note ?? "",
            Media = info?.Media ?? "",
            Original = info?.OriginalName is { Length: > 0 } o ? "Speaker's file: " + o : "",
        };
    }

    void DeckFiles_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDeckButtons();
    void UsedFiles_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDeckButtons();
    void DeckFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenRow(DeckFiles.SelectedItem as DeckFileRow);
    void UsedFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenRow(UsedFiles.SelectedItem as DeckFileRow);
    void OpenDeck_Click(object sender, RoutedEventArgs e) => OpenRow(DeckFiles.SelectedItem as DeckFileRow);
    void OpenUsed_Click(object sender, RoutedEventArgs e) => OpenRow(UsedFiles.SelectedItem as DeckFileRow);
    void OpenFolder_Click(object sender, RoutedEventArgs e) => A.OpenDecksFolder();

    void OpenRow(DeckFileRow? row)
    {
        if (row == null) return;
        // Shell execute opens the file in its associated program, or a folder in Explorer.
        try { Process.Start(new ProcessStartInfo(row.FullPath) { UseShellExecute = true }); }
        catch (Exception ex) { Dialog.Info(this, "Couldn't open the deck", ex.Message, Dialog.Kind.Warning); }
    }

    /// <summary>The decks check: this folder against what the preview room expects and the room's other machine.</summary>
    async void RefreshList_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a check is already running.
        if (_syncChecking) return;
        _syncChecking = true;
        try
        {
            RefreshDecks();
            SetBusy("Checking…");
            // Progress texts come from the check and are posted to the dispatcher before they
            // touch the overlay.
            var report = await SyncCheck.RunAsync(A.Config, t => Dispatcher.BeginInvoke(() => SetBusy(t)));
            SetBusy(null);
            RefreshDecks();
            var text = report.ToText(A.Config.IsBackup);
            // Clean means the manifest was read, the partner was reached, and neither side has
            // differences.
            var clean = report.Manifest != null && report.PreviewDiffs.Count == 0 && report.PartnerError == null && report.PartnerDiffs.Count == 0;
            var removable = report.Removable;
            if (removable.Count == 0)
            {
                Dialog.Info(this, clean ? "Everything is in step" : "Refresh list", text,
                    clean ? Dialog.Kind.Success : report.Manifest == null ? Dialog.Kind.Error : Dialog.Kind.Warning);
                return;
            }
            text += $"\n\n{removable.Count} item{(removable.Count == 1 ? " isn't" : "s aren't")} expected on this machine. " +
                    $"Remove {(removable.Count == 1 ? "it" : "them")}? They're moved to the _removed folder, not deleted.";
            if (Dialog.Confirm(this, "Refresh list", text, $"Remove {removable.Count}", "Keep", Dialog.Kind.Warning))
                RemoveDecks(removable.Select(d => (d.FileName, d.IsFolder)).ToList());
        }
        catch (Exception ex)
        {
            // Hides the overlay, which may still be up if the check threw.
            SetBusy(null);
            Dialog.Info(this, "Couldn't check", ex.Message, Dialog.Kind.Warning);
        }
        finally { _syncChecking = false; }
    }

    void RemoveDeck_Click(object sender, RoutedEventArgs e)
    {
        var rows = DeckFiles.SelectedItems.Cast<DeckFileRow>().ToList();
        if (rows.Count == 0) return;
        // Decks the preview room expects get a note that a later sync check will bring them back.
        var fromPreview = rows.Where(r => SyncCheck.PreviewRoomExpects(A.Config.DecksFolder, r.File)).Select(r => r.Name).ToList();
        var body = (rows.Count == 1 ? rows[0].Name + " will be" : $"These {rows.Count} decks will be") +
                   " moved off this machine into the _removed folder (not deleted)." +
                   (fromPreview.Count > 0
                        ? "\n\nThe preview room sent " + string.Join(", ", fromPreview) + ". Unless it's pulled back in the preview room, the next sync check puts it back."
                        : "");
        if (Dialog.Confirm(this, rows.Count == 1 ? "Remove this deck?" : $"Remove {rows.Count} decks?", body, "Remove", "Cancel", Dialog.Kind.Danger))
            RemoveDecks(rows.Select(r => (r.File.Name, r.IsFolder)).ToList());
    }

    void RemoveDecks(List<(string Name, bool IsFolder)> decks)
    {
        var problems = SyncCheck.Remove(A.Config.DecksFolder, decks);
        RefreshDecks();
        // Problems are listed after the lists are redrawn, so the rows shown match what is still
        // there.
        if (problems.Count > 0) Dialog.Info(this, "Some weren't removed", string.Join("\n", problems), Dialog.Kind.Warning);
    }

    async void AddDeck_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add a deck to this room",
            Multiselect = true,
            Filter = "Presentations and media|" + string.Join(";", RoomAdd.Extensions.Select(x => "*" + x)) + "|All files|*.*",
        };
        if (dialog.ShowDialog(this) == true) await AddDecksAsync(dialog.FileNames);
    }

    void DeckFiles_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor. Anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void DeckFiles_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) await AddDecksAsync(paths);
    }

    async Task AddDecksAsync(IEnumerable<string> paths)
    {
        // Only paths that are existing files go on, so dropped folders are left out without a
        // message.
        var files = paths.Where(File.Exists).ToList();
        // Non-deck names are kept so the final dialog can list them.
        var skipped = files.Where(f => !RoomAdd.IsDeck(f)).Select(Path.GetFileName).ToList();
        files = files.Where(RoomAdd.IsDeck).ToList();
        if (files.Count == 0)
        {
            Dialog.Info(this, "Nothing to add", "Choose presentations (PowerPoint, PDF, Keynote), videos or images.", Dialog.Kind.Warning);
            return;
        }
        var folder = A.Config.DecksFolder;
        var role = A.Config.Role;
        var added = new List<string>();
        var errors = new List<string>();
        // Files are added one at a time off the UI thread. One failure is recorded and the loop
        // goes on with the rest.
        for (var i = 0; i < files.Count; i++)
        {
            var src = files[i];
            SetBusy($"Adding {Path.GetFileName(src)}" + (files.Count > 1 ? $" ({i + 1} of {files.Count})" : "") + "…");
            // ExpectLocalAdd is handed over, so the watcher logs the new file quietly as "Added in
            // room" instead of raising an "Arrived" balloon.
            try { added.Add(await Task.Run(() => RoomAdd.Add(folder, src, role, A.Watcher!.ExpectLocalAdd))); }
            catch (Exception ex) { errors.Add(Path.GetFileName(src) + ": " + ex.Message); }
        }
        SetBusy(null);
        RefreshDecks();
        // If anything failed or was skipped, only the problem list is shown, even when some files
        // were added.
        if (errors.Count > 0 || skipped.Count > 0)
            Dialog.Info(this, errors.Count > 0 ? "Some decks weren't added" : "Some files were skipped",
                string.Join("\n", errors.Concat(skipped.Select(s => s + ": not a presentation, video or image"))), Dialog.Kind.Warning);
        else if (added.Count > 0)
            Dialog.Info(this, added.Count == 1 ? "Deck added" : $"{added.Count} decks added",
                $"{string.Join(", ", added)} {(added.Count == 1 ? "is" : "are")} in the decks folder. The preview room " +
                $"adds {(added.Count == 1 ? "it" : "them")} to its list, tagged Added in room" +
                (A.Config.IsBackup ? ", and copies it to this room's main machine." : ", and copies it to the backup machine if the room has one."));
    }

    void MarkUsed_Click(object sender, RoutedEventArgs e)
    {
        var rows = DeckFiles.SelectedItems.Cast<DeckFileRow>().ToList();
        if (rows.Count == 0) return;
        // If marking throws, nothing is logged and the lists are not refreshed.
        try { UsedDecks.Mark(A.Config.DecksFolder, rows.Select(r => r.File)); }
        catch (Exception ex) { Dialog.Info(this, "Couldn't mark as used", ex.Message, Dialog.Kind.Warning); return; }
        // Goes into the activity log through Add, with no balloon.
        foreach (var r in rows) A.Watcher!.Add("Used", r.Name);
        RefreshDecks();
    }

    void ReturnDeck_Click(object sender, RoutedEventArgs e)
    {
        var rows = UsedFiles.SelectedItems.Cast<DeckFileRow>().ToList();
        if (rows.Count == 0) return;
        // Returns by bare file name, like the removal path.
        try { UsedDecks.Return(A.Config.DecksFolder, rows.Select(r => r.File.Name)); }
        catch (Exception ex) { Dialog.Info(this, "Couldn't return the deck", ex.Message, Dialog.Kind.Warning); return; }
        foreach (var r in rows) A.Watcher!.Add("Returned", r.Name);
        RefreshDecks();
    }

    // ---- desktop image ----

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfo(int action, int param, string value, int winIni);
    /// <summary>
    /// Win32 values: SPI_SETDESKWALLPAPER and the flags that write the user profile and broadcast
    /// the change.
    /// </summary>
    const int SetDeskWallpaper = 0x14, UpdateIniFile = 1, SendChange = 2;
    const string DesktopKey = @"Control Panel\Desktop";

    /// <summary>Sets the wallpaper and its style ("10" fills the screen); null, or the error text.</summary>
    static string? SetWallpaper(string path, string? style)
    {
        // The style is written before the call, so the new wallpaper is drawn with it. Tiling is
        // switched off.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(DesktopKey))
        {
            key.SetValue("WallpaperStyle", style ?? "10");
            key.SetValue("TileWallpaper", "0");
        }
        // Win32Exception with no argument reads the last Win32 error, which SetLastError = true
        // preserves.
        return SystemParametersInfo(SetDeskWallpaper, 0, path, UpdateIniFile | SendChange)
            ? null : new System.ComponentModel.Win32Exception().Message;
    }

    void RefreshDesktop()
    {
        var config = A.Config;
        var info = Directory.Exists(config.DecksFolder) ? DesktopImageInfo.Read(config.DecksFolder) : null;
        var path = info?.ImagePath(config.DecksFolder);
        // The bitmap is rebuilt only when the image path changes, not on every ten-second refresh.
        if (path != _desktopShown)
        {
            _desktopShown = path;
            try
            {
                if (path == null) DesktopPreview.Source = null;
                else
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file at EndInit, so the shared file isn't held open.
                    // Decoding at 480 px wide keeps the preview small in memory.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 480;
                    image.UriSource = new Uri(path);
                    image.EndInit();
                    DesktopPreview.Source = image;
                }
            }
            catch { DesktopPreview.Source = null; _desktopShown = null; }
        }
        DesktopNone.Visibility = Shown(path == null);
        // The image counts as applied when the recorded local copy ("event-" plus the file name)
        // ends with the sent file's name and still exists.
        var applied = path != null && config.AppliedDesktopImage != null &&
                      Path.GetFileName(config.AppliedDesktopImage).EndsWith(info!.FileName, StringComparison.OrdinalIgnoreCase) &&
                      File.Exists(config.AppliedDesktopImage);
        DesktopStatus.Text = path == null
            ? "The preview room hasn't sent a desktop image. It's set in the preview app under Settings → Event."
            : applied ? "This is the desktop picture now."
            : $"Received {info!.SetAt:ddd d MMM HH:mm}" + (string.IsNullOrWhiteSpace(info.EventName) ? "" : " for " + info.EventName) + ".";
        SetDesktopButton.IsEnabled = path != null && !applied;
        // Restore is offered while any previous or applied wallpaper is recorded.
        RestoreDesktopButton.Visibility = Shown(config.PreviousWallpaper != null || config.AppliedDesktopImage != null);
    }

    void SetDesktop_Click(object sender, RoutedEventArgs e)
    {
        var config = A.Config;
        var info = DesktopImageInfo.Read(config.DecksFolder);
        var sharedPath = info?.ImagePath(config.DecksFolder);
        if (sharedPath == null) { RefreshDesktop(); return; }
        try
        {
            // A copy we keep for as long as it is the desktop; the shared file may go at any time.
            var folder = Path.Combine(ClientConfig.AppDataFolder, "desktop");
            Directory.CreateDirectory(folder);
            // The local copy keeps the sent file name with an "event-" prefix, which
            // RefreshDesktop's name match depends on.
            var local = Path.Combine(folder, "event-" + info!.FileName);
            File.Copy(sharedPath, local, overwrite: true);

            // Remember what was there before, unless it's the previous event's image.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DesktopKey))
            {
                var before = key?.GetValue("Wallpaper") as string;
                // Copies in our folder are recognised by path prefix. An unset wallpaper is stored
                // as an empty string, which RestorePreviousDesktop treats as not found.
                if (before == null || !before.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    config.PreviousWallpaper = before ?? "";
                    config.PreviousWallpaperStyle = key?.GetValue("WallpaperStyle") as string;
                }
            }
            // A null style means "10".
            var error = SetWallpaper(local, null);
            // On failure the config keeps its earlier records.
            if (error != null) { Dialog.Info(this, "Couldn't set the desktop", error, Dialog.Kind.Warning); return; }

            var old = config.AppliedDesktopImage;
            config.AppliedDesktopImage = local;
            config.Save();
            // The previous copy is deleted only after the new one is set and saved. A failed
            // delete is ignored.
            if (old != null && old != local) { try { File.Delete(old); } catch { } }
        }
        catch (Exception ex) { Dialog.Info(this, "Couldn't set the desktop", ex.Message, Dialog.Kind.Warning); }
        RefreshDesktop();
    }

    void RestoreDesktop_Click(object sender, RoutedEventArgs e)
    {
        var error = RestorePreviousDesktop();
        if (error != null) Dialog.Info(this, "Couldn't restore the desktop", error, Dialog.Kind.Warning);
        RefreshDesktop();
    }

    /// <summary>Puts the desktop back to what it was; null, or why it couldn't.</summary>
    string? RestorePreviousDesktop()
    {
        var config = A.Config;
        var previous = config.PreviousWallpaper;
        string? error = null;
        // When the old picture is missing, the records are still cleared below, so the restore
        // button goes away and the message is returned.
        if (string.IsNullOrEmpty(previous) || !File.Exists(previous))
            error = "The previous desktop picture can't be found, so it can't be put back automatically. Choose one in Settings → Personalisation → Background.";
        else
        {
            error = SetWallpaper(previous, config.PreviousWallpaperStyle);
            if (error != null) return error;     // keep the records so we can try again
        }
        // Reached after a successful restore, or when there was nothing to restore.
        config.PreviousWallpaper = null;
        config.PreviousWallpaperStyle = null;
        config.AppliedDesktopImage = null;
        config.Save();
        return error;
    }

    // ---- settings ----

    void SaveName_Click(object sender, RoutedEventArgs e) => SaveName();

    void RoomNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SaveName();
    }

    void SaveName()
    {
        var name = RoomNameBox.Text.Trim();
        // An empty name is refused and the box goes back to the saved name.
        if (name.Length == 0)
        {
            Dialog.Info(this, "Room name needed", "The room name can't be empty.", Dialog.Kind.Warning);
            RoomNameBox.Text = A.Config.RoomName;
            return;
        }
        A.Config.RoomName = name;
        A.SaveConfig();
        NameSavedText.Text = $"Saved at {DateTime.Now:HH:mm}. The preview room picks up the new name within a few seconds.";
        RefreshReady();
    }

    void RoleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by ShowReady and any made before the window has loaded.
        if (_settingRole || !IsLoaded) return;
        var role = RoleBox.SelectedIndex == 1 ? "backup" : "main";
        // Compared with the normalised saved role, so choosing the current role saves nothing.
        if (role == RoomRoles.Normalise(A.Config.Role)) return;
        A.Config.Role = role;
        A.SaveConfig();
        NameSavedText.Text = $"This is now the {RoomRoles.Label(role).ToLowerInvariant()}. In the preview room, open Settings → Rooms → Find rooms to pair it.";
        RefreshReady();
    }

    void Options_Click(object sender, RoutedEventArgs e)
    {
        // The three option boxes share this handler, and SaveConfig writes or removes the startup
        // entry as needed.
        A.Config.MuteNotifications = MuteBox.IsChecked == true;
        A.Config.StartWithWindows = StartupBox.IsChecked == true;
        A.Config.CheckForUpdates = AutoUpdateBox.IsChecked == true;
        A.SaveConfig();
    }

    void Rerun_Click(object sender, RoutedEventArgs e) => ShowSetup(true);

    async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var config = A.Config;
        // The account is mentioned only when setup created it.
        var account = config.CreatedUser ? $", and deletes the '{config.AccountName}' account it created." : ".";
        var message = $"This stops sharing {config.DecksFolder} and removes the Room Client's firewall rules{account}\n\n" +
                      "The decks in the folder are not deleted. The preview room will no longer be able to send to this PC.";
        if (!Dialog.Confirm(this, "Remove setup from this PC?", message, "Remove setup", "Cancel", Dialog.Kind.Danger)) return;

        SetBusy("Removing setup… allow the administrator prompt when asked.");
        // Removal gets only the rules and account this client recorded as its own.
        var result = await ShareSetup.RunAsync(new SetupRequest
        {
            Mode = "remove",
            Folder = config.DecksFolder,
            ShareName = config.ShareName,
            Account = config.AccountName,
            EnabledRules = config.EnabledFirewallRules.ToList(),
            CreatedUser = config.CreatedUser,
        });
        SetBusy(null);
        // A cancelled prompt leaves the config as it was.
        if (result.Cancelled)
        {
            Dialog.Info(this, "Nothing changed", result.Error ?? "", Dialog.Kind.Warning);
            return;
        }
        var lines = string.Join("\n", result.Steps.Select(s => $"{(s.Ok ? "✓" : "✕")} {s.Name}: {s.Detail}"));
        // A partly failed removal still marks setup as undone and clears the records. The step
        // list shows what didn't go.
        config.SetupComplete = false;
        config.CreatedUser = false;
        config.EnabledFirewallRules.Clear();
        A.SaveConfig();
        // Stops the file watcher. A later successful setup calls Watch, which starts a new one.
        A.Watcher!.Dispose();
        Dialog.Info(this, result.Ok ? "Setup removed" : "Setup partly removed", lines, result.Ok ? Dialog.Kind.Info : Dialog.Kind.Warning);
        ShowSetup(false);
    }

    /// <summary>Once set up, closing hides the window to the tray; before setup it exits.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While the close is cancelled the window is only hidden, so the tray, services and
        // watcher keep running.
        if (A.Config.SetupComplete)
        {
            e.Cancel = true;
            Hide();
            A.ShowTrayHint();
        }
        else
        {
            base.OnClosing(e);
            // Exit is queued on the dispatcher rather than run while the window is still closing.
            Dispatcher.BeginInvoke(A.ExitApp);
        }
    }
}
