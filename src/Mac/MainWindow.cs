/*
 * Runs the room client's single window, which shows either a setup panel or a ready panel
 * depending on whether the saved config says setup is complete. A ten-second timer first checks
 * for a pending end-of-show wipe. Only when no wipe ran and the ready panel is showing does it
 * refresh permissions, status, decks and the desktop card. Setup validates the form, runs
 * MacSetup, and only on success writes the room fields to the shared config and starts the folder
 * watcher. A wipe restores the desktop picture before clearing the folder, saves the config, then
 * either returns to setup or watches the emptied folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Sdm.Shared;

namespace SlideDeckRoomClient.Mac;

/// <summary>The room client's one window: first-run setup, then everything once the room is set up.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Every use of A reads App.Current, so config, watcher, services, updater and converter all
    /// come from the one running app.
    /// </summary>
    private static App A => App.Current;
    /// <summary>
    /// Sets how long a wipe request or a status change can go unseen while the window is open: up
    /// to ten seconds.
    /// </summary>
    private readonly DispatcherTimer _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
    private bool _quitting;
    /// <summary>
    /// Raised before CheckWipeAsync's first await and cleared in its finally, so a tick or the
    /// Opened handler arriving mid-wipe returns false instead of starting a second wipe.
    /// </summary>
    private bool _wiping;
    private bool _syncChecking;
    private string? _desktopShown;
    /// <summary>
    /// Read by RefreshStatus, which adds a failing File access row only when the decks folder also
    /// exists.
    /// </summary>
    private bool _permissionProblem;
    private DateTime _permissionCheckedAt;
    /// <summary>
    /// True only while ShowReady sets RoleBox's index, marking that selection change as coming from
    /// the config rather than the user.
    /// </summary>
    private bool _settingRole;

    public MainWindow()
    {
        InitializeComponent();

        // The doubled escapes produce two leading backslashes, so a share named Decks previews as
        // \\ followed by the host, then \Decks; surrounding spaces in the box are trimmed first.
        SetupShare.TextChanged += (_, _) => SharePreview.Text = "Other computers will see it as \\\\" + ClientConfig.ShareHost + "\\" + ((SetupShare.Text ?? "").Trim());

        // Registering for both Direct and Bubble routing lets drags over the list itself or over
        // its child items reach these handlers.
        DeckFiles.AddHandler(DragDrop.DragOverEvent, DeckFiles_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DeckFiles.AddHandler(DragDrop.DropEvent, DeckFiles_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        _refresh.Tick += async (_, _) =>
        {
            // A wipe takes priority; if one ran, this tick skips the refresh because the wipe
            // already redrew the window or went back to setup.
            if (await CheckWipeAsync()) return;
            // Nothing is refreshed while the setup panel is up, since there is no room to report
            // on yet.
            if (ReadyPanel.IsVisible)
            {
                CheckPermissions(false);
                RefreshStatus();
                RefreshDecks();
                RefreshDesktop();
            }
        };
        _refresh.Start();
        ActivityList.ItemsSource = A.Watcher.Recent;
        // The activity list binds straight to the watcher's Recent collection, and each change
        // also redraws the deck list and the empty-list hint.
        A.Watcher.Recent.CollectionChanged += (_, _) => { RefreshDecks(); UpdateActivityHint(); };
        UpdateActivityHint();
        // A saved, completed setup goes straight to the ready panel; otherwise setup opens without
        // a cancel button.
        if (A.Config.SetupComplete) ShowReady();
        else ShowSetup(false);

        // Checking on open runs a pending wipe at once instead of waiting up to ten seconds for
        // the first tick.
        Opened += async (_, _) => await CheckWipeAsync();
    }

    /// <summary>If the preview room has asked this Mac to wipe itself (end of the show), do it -
    /// once per request, from any window state. Returns true when a wipe ran.</summary>
    private async Task<bool> CheckWipeAsync()
    {
        // Before setup is complete there is nothing to wipe, so it returns false and the timer
        // goes on as normal.
        if (_wiping || !A.Config.SetupComplete) return false;
        var request = RoomWipe.Pending(A.Config);
        if (request == null) return false;

        _wiping = true;
        try
        {
            var c = A.Config;
            string? restoreError = null;
            // Asked to put its desktop picture back, this is the moment: we still know what we
            // changed, and the shared folder (and any image copy in it) still exists.
            if (request.RestoreDesktop && (c.AppliedDesktopImage != null || c.PreviousWallpaper != null))
                restoreError = await RestorePreviousDesktopAsync();
            // Runs only after the desktop restore, which needs the recorded desktop state and the
            // still-existing folder.
            var result = RoomWipe.Run(c, request, A.Watcher);
            // Saves straight away so whatever the wipe cleared in the config survives a restart.
            A.SaveConfig();

            // When the wipe reset setup, the form reopens as a first run with no cancel, because
            // there is no room left to go back to.
            if (result.SetupReset) ShowSetup(false);
            else
            {
                // The wipe stopped the watcher; the emptied folder is watched again.
                A.Watcher.Watch(c.DecksFolder);
                RefreshReady();
            }

            // The count picks its plural: 1 gives "1 deck and folders", 3 gives "3 decks and
            // folders".
            var lines = new List<string>
            {
                $"The preview room has wiped this Mac at the end of the show{(string.IsNullOrWhiteSpace(request.EventName) ? "" : $" ({request.EventName})")}.",
                $"{result.Removed} deck{(result.Removed == 1 ? "" : "s")} and folders removed from {c.DecksFolder}."
            };
            if (result.SetupReset)
                lines.Add("The room name and pairing have been cleared. The shared folder and its account are still set up: run setup for the next show, or use Remove setup to take them off this Mac.");
            if (restoreError != null)
                lines.Add("The previous desktop picture couldn't be put back: " + restoreError);
            if (result.Failed.Count > 0)
                lines.Add("These couldn't be removed (close any that are open, then delete them by hand):\n" + string.Join("\n", result.Failed.Take(15)));

            A.ShowMain();
            await MacDialog.Info(this, "Mac wiped", string.Join("\n\n", lines),
                result.Failed.Count > 0 ? MacDialog.Kind.Warning : MacDialog.Kind.Success);
        }
        finally
        {
            // Cleared even if the restore, the wipe or the dialog throws, so a later request can
            // still run.
            _wiping = false;
        }
        // True means a wipe ran, even if some items failed to be removed.
        return true;
    }

    /// <summary>
    /// Looks up a brush from the application's resources by key; the ready pill uses it to switch
    /// between the success and warning colours.
    /// </summary>
    static IBrush Res(string key) => (IBrush)Application.Current!.FindResource(key)!;

    #region Setup

    /// <summary>
    /// rerun decides whether Cancel is offered and what the run button says; the password boxes are
    /// always blanked, never prefilled from config.
    /// </summary>
    void ShowSetup(bool rerun)
    {
        var c = A.Config;
        SetupRoomName.Text = c.RoomName;
        SetupRole.SelectedIndex = c.IsBackup ? 1 : 0;
        SetupFolder.Text = c.DecksFolder;
        SetupShare.Text = c.ShareName;
        SetupAccount.Text = c.AccountName;
        SetupPassword.Text = SetupPassword2.Text = "";
        SetupError.IsVisible = false;
        StepList.ItemsSource = null;
        SetupCancel.IsVisible = rerun;
        SetupRun.Content = rerun ? "Run setup again" : "Set up room";
        ReadyPanel.IsVisible = false;
        SetupPanel.IsVisible = true;
        SetupRoomName.Focus();
    }

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose the decks folder", AllowMultiple = false });
        // A cancelled picker returns no folders and a non-local folder gives no path, so in both
        // cases the box keeps its text.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (path != null) SetupFolder.Text = path;
    }

    /// <summary>
    /// Returns the first failing rule's message in the order checked, or null when every field
    /// passes.
    /// </summary>
    string? Validate()
    {
        if (string.IsNullOrWhiteSpace(SetupRoomName.Text)) return "Enter a room name.";
        // Trailing slashes are dropped, so "/Users/Shared/Decks/" is checked as
        // "/Users/Shared/Decks"; a path like "/a" fails the three-character minimum.
        var folder = (SetupFolder.Text ?? "").Trim().TrimEnd('/');
        if (!folder.StartsWith('/') || folder.Length < 3) return "Choose a decks folder on this Mac, e.g. /Users/Shared/Decks.";
        // Only exact matches are refused, so a subfolder such as /Users/Shared/Decks passes.
        if (folder == "/" || folder == "/Users" || folder == "/Users/Shared" || folder == "/Applications" ||
            folder == "/System" || folder == "/Library") return "Choose a folder of its own, not a system folder.";
        // The name must start with a letter or digit and be at most 40 characters: one, plus up to
        // 39 more.
        if (!System.Text.RegularExpressions.Regex.IsMatch((SetupShare.Text ?? "").Trim(), "^[A-Za-z0-9][A-Za-z0-9_\\-\\.]{0,39}$"))
            return "Share name: letters, numbers, - _ or . only, no spaces.";
        // At most 20 characters; the first must be a lower-case letter or an underscore.
        if (!System.Text.RegularExpressions.Regex.IsMatch((SetupAccount.Text ?? "").Trim(), "^[a-z_][a-z0-9_\\-\\.]{0,19}$"))
            return "Account name: up to 20 lower-case letters, numbers, - _ or . with no spaces, starting with a letter.";
        // Length is measured without trimming, so spaces count toward the eight characters.
        if ((SetupPassword.Text ?? "").Length < 8) return "Use a password of at least 8 characters.";
        if (SetupPassword.Text != SetupPassword2.Text) return "The two passwords don't match.";
        return null;
    }

    private async void SetupRun_Click(object? sender, RoutedEventArgs e)
    {
        var error = Validate();
        if (error != null) { SetupError.Text = error; SetupError.IsVisible = true; return; }
        SetupError.IsVisible = false;
        var c = A.Config;
        // The folder is trimmed the same way as in Validate, so the path that runs setup is the
        // one that was checked.
        var req = new MacSetup.Request
        {
            Mode = "setup",
            Folder = SetupFolder.Text!.Trim().TrimEnd('/'),
            ShareName = SetupShare.Text!.Trim(),
            Account = SetupAccount.Text!.Trim(),
            Password = SetupPassword.Text!
        };
        SetBusy("Setting up this room… enter your Mac password when asked.");
        var result = await MacSetup.RunAsync(req);
        SetBusy(null);
        // Both password boxes are blanked as soon as the run returns, whatever the outcome.
        SetupPassword.Text = SetupPassword2.Text = "";
        StepList.ItemsSource = result.Steps.Select(s => new StatusRow { Name = s.Name, Detail = s.Detail, Ok = s.Ok }).ToList();

        // Recorded before the success check, so a failed or cancelled run still remembers an
        // account it created.
        if (result.CreatedUser)
            c.CreatedUser = true;
        if (result.Cancelled || !result.Ok)
        {
            SetupError.Text = result.Error ?? "Setup didn't finish. See the steps above.";
            SetupError.IsVisible = true;
            c.Save(); // Remember the user we created, so Remove setup can take it away
            return;
        }

        // Room fields and SetupComplete are only written after a successful run, so a failure
        // leaves the previous room intact.
        c.RoomName = SetupRoomName.Text!.Trim();
        c.Role = SetupRole.SelectedIndex == 1 ? "backup" : "main";
        c.DecksFolder = req.Folder;
        c.ShareName = req.ShareName;
        c.AccountName = req.Account;
        c.SetupComplete = true;
        A.SaveConfig();
        // Starts watching the newly chosen folder right after the config is saved.
        A.Watcher.Watch(c.DecksFolder);

        await MacDialog.Info(this, "Room is ready",
            $"{c.RoomName} ({RoomRoles.Label(c.Role).ToLowerInvariant()}) is shared as {c.SharePath}.\n\nIn the preview room, open Settings → Rooms → Find rooms and check the pairing code {c.PairCode}.",
            MacDialog.Kind.Success);
        ShowReady();
    }

    /// <summary>
    /// Returns to the ready panel without touching the config; the button only shows on a rerun.
    /// </summary>
    private void SetupCancel_Click(object? sender, RoutedEventArgs e) => ShowReady();

    #endregion

    #region Ready

    void ShowReady()
    {
        SetupPanel.IsVisible = false;
        ReadyPanel.IsVisible = true;
        ReadyTabs.SelectedIndex = 0;
        RoomNameBox.Text = A.Config.RoomName;
        _settingRole = true;
        // Index 1 is backup and 0 is main, matching how SetupRun_Click maps SetupRole to Role.
        RoleBox.SelectedIndex = A.Config.IsBackup ? 1 : 0;
        _settingRole = false;
        RefreshReady();
    }

    /// <summary>Main-window activation takes us here, so the main room lands on its decks.</summary>
    public void ShowDecksTab()
    {
        if (ReadyPanel.IsVisible) ReadyTabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Redraws the whole ready panel from the config; the constructor path, setup, cancel and a
    /// non-resetting wipe all reach it.
    /// </summary>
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
        VersionText.Text = "Slide Deck Room Client " + RoomServices.Version + " for Mac · " + ClientConfig.ShareHost;
        CheckPermissions(true);
        RefreshStatus();
        RefreshDecks();
        RefreshDesktop();
        RefreshUpdate();
    }

    public void RefreshUpdate()
    {
        var updater = A.Updater;
        var ppt = PowerPointCheck.Current;
        // The header always states PowerPoint status and adds the available version when the
        // updater has found one.
        HeaderPowerPoint.Text = (ppt.Installed ? ppt.Describe() : "No PowerPoint — receives PNG slides") + (updater.Available ? "   ·   Update " + updater.Last!.Latest + " available" : "");
        UpdateStatus.Text = "This is version " + RoomServices.Version + ". " + updater.StatusText;
        // The update button shows only when an update is known and no download or check is
        // running.
        var canUpdate = updater.Available && !updater.Busy;
        UpdateNowButton.IsVisible = canUpdate;
        UpdateNowButton.Content = canUpdate ? "Update to " + updater.Last!.Latest : "Update now";
        UpdateNotes.Text = canUpdate && !string.IsNullOrWhiteSpace(updater.Last!.Notes) ? "What's new: " + updater.Last.Notes : "";
        UpdateNotes.IsVisible = UpdateNotes.Text.Length > 0;
        // Both buttons are disabled while the updater is busy, so a check and an install can't
        // overlap from here.
        CheckUpdatesButton.IsEnabled = UpdateNowButton.IsEnabled = !updater.Busy;
    }

    private async void CheckUpdates_Click(object? sender, RoutedEventArgs e) => await A.Updater.CheckAsync();

    private async void UpdateNow_Click(object? sender, RoutedEventArgs e)
    {
        var updater = A.Updater;
        // Guards against a click after availability changed, since the button may have been drawn
        // earlier.
        if (!updater.Available) return;
        if (!await MacDialog.Confirm(this, "Update to " + updater.Last!.Latest + "?",
            "The Room Client will quit and reopen. The shared decks folder stays available throughout, so the preview room can keep sending. macOS may ask for its permissions again (Local Network, Automation) after updating.",
            "Update now", "Cancel", MacDialog.Kind.Info))
            return;
        try
        {
            var root = await updater.DownloadAsync();
            await MacUpdate.InstallAsync(root);
            // Quit is reached only if download and install both return; an exception instead shows
            // its message and redraws the update card.
            A.Quit(); // The installer is waiting on our exit
        }
        catch (Exception ex)
        {
            await MacDialog.Info(this, "Couldn't update", ex.Message, MacDialog.Kind.Warning);
            RefreshUpdate();
        }
    }

    /// <summary>
    /// Rebuilds every row on each call, and the pill reads READY only when every row's Ok is true;
    /// rows built without Ok keep StatusRow's default.
    /// </summary>
    void RefreshStatus()
    {
        var c = A.Config;
        var rows = new List<StatusRow>();
        var exists = Directory.Exists(c.DecksFolder);
        rows.Add(new StatusRow { Name = "Decks folder", Ok = exists, Detail = exists ? c.DecksFolder : c.DecksFolder + " is missing — re-run setup" });
        // This row is added only when the folder exists, so a missing folder shows one failing
        // row, not two.
        if (exists && _permissionProblem)
            rows.Add(new StatusRow { Name = "File access", Ok = false, Detail = "This Mac can't open files the preview room sent. Use Fix permissions on the desktop image card, or Run setup again." });
        rows.Add(new StatusRow { Name = "Shared as", Detail = c.SharePath });
        // A discovery error is shown before a status error when both are set; either one fails the
        // row.
        rows.Add(new StatusRow
        {
            Name = "Discovery",
            Ok = A.Services.DiscoveryError == null && A.Services.StatusError == null,
            Detail = A.Services.DiscoveryError ?? A.Services.StatusError ?? "The preview room can find and monitor this Mac"
        });
        var ppt = PowerPointCheck.Current;
        rows.Add(new StatusRow
        {
            Name = "PowerPoint",
            Warn = !ppt.Installed,
            Detail = ppt.Installed
                ? "Found" + (ppt.Version == null ? "" : " — version " + ppt.Version) + ". Decks arrive as PowerPoint files."
                : "Not found. The preview room will send decks as folders of numbered 1920×1080 PNG slides."
        });
        var keynote = KeynoteConverter.KeynoteInstalled;
        rows.Add(new StatusRow
        {
            Name = "Keynote",
            Warn = keynote && A.Converter.LastError != null,
            Detail = !keynote
                ? "Not installed. Keynote decks can't be converted on this Mac."
                : A.Converter.Current != null
                    ? "Converting " + A.Converter.Current + " for the preview room…"
                    : "Installed. Converts Keynote decks to PowerPoint for the preview room" + (A.Converter.Converted > 0 ? $" ({A.Converter.Converted} so far)" : "") + "." + (A.Converter.LastError != null ? " Last problem: " + A.Converter.LastError : "")
        });
        if (exists)
        {
            var status = A.Services.BuildStatus();
            // Low means under 5 GiB, which is 5,368,709,120 bytes; a total of zero never counts as
            // low. Low sets Warn, not Ok, so it doesn't change the pill.
            var low = status.TotalBytes > 0 && status.FreeBytes < 5L * 1024 * 1024 * 1024;
            rows.Add(new StatusRow { Name = "Free space", Warn = low, Detail = Protocol.FormatBytes(status.FreeBytes) + " free of " + Protocol.FormatBytes(status.TotalBytes) + (low ? " — running low" : "") });
        }
        var ok = rows.All(r => r.Ok);
        ReadyPill.Background = Res(ok ? "SuccessBrush" : "WarningBrush");
        ReadyPillText.Text = ok ? "READY" : "CHECK SETUP";
        StatusList.ItemsSource = rows;
    }

    /// <summary>
    /// The hint shows only while the watcher's Recent list is empty.
    /// </summary>
    void UpdateActivityHint() => NoActivityText.IsVisible = A.Watcher.Recent.Count == 0;

    #endregion
}
