/*
 * Drives the Mac client's main window headless through Avalonia, from setup through the decks
 * tabs, wipe requests, permissions, the desktop picture, conversions, dialogs and notifications.
 * All tests share one App: NewWindow starts it on first use and then overwrites a few config
 * fields for each test, so any other field a test reads must be reset by that test. Effects of
 * system commands are checked through files in the folder named by MACOS_STUB_STATE. Work the
 * window runs in the background is awaited with TestSetup.Until, which also runs the UI thread's
 * queued jobs.
 */
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;
using Sdm.Shared;
using SlideDeckRoomClient.Mac;

namespace SlideDeckRoomClient.Tests;

/// <summary>The Mac client's App and MainWindow, run headless. Setup goes through the osascript stand-in.</summary>
public class WindowTests
{
    /// <summary>
    /// The running application instance that every test here reads and changes.
    /// </summary>
    static App A => App.Current;

    /// <summary>
    /// Starts the App once, as Program does; its own discovery and status ports are closed again so
    /// the core tests can open theirs.
    /// </summary>
    static MainWindow NewWindow(bool setUp, string? folder = null)
    {
        // Services is null only before the first start, so later calls go straight to resetting
        // the config.
        if (A.Services == null)
        {
            A.Start([]);
            A.Services!.Dispose();
        }
        // These three fields are set on every call; other config fields keep whatever an earlier
        // test left in them.
        A.Config.SetupComplete = setUp;
        A.Config.RoomName = setUp ? "Main Hall" : "";
        A.Config.DecksFolder = folder ?? TestSetup.NewFolder();
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Raises the routed Click event directly on the button, so its handlers run without any
    /// pointer input.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the owner's first owned window once one appears, failing with "no dialog" after
    /// Until's default ten seconds.
    /// </summary>
    static Window Dialog(Window owner)
    {
        Assert.True(TestSetup.Until(() => owner.OwnedWindows.Count > 0), "no dialog");
        return owner.OwnedWindows[0];
    }

    [AvaloniaFact]
    public void Setup_with_a_bad_field_shows_its_message_and_runs_nothing()
    {
        var w = NewWindow(setUp: false);
        w.SetupRoomName.Text = "Main Hall";
        // /Users/Shared is rejected as a system folder, and the error text says so.
        w.SetupFolder.Text = "/Users/Shared";
        Click(w.SetupRun);
        Assert.True(w.SetupError.IsVisible);
        Assert.Equal("Choose a folder of its own, not a system folder.", w.SetupError.Text);

        w.SetupFolder.Text = Path.Combine(TestSetup.Root, "Decks");
        w.SetupPassword.Text = "password1";
        w.SetupPassword2.Text = "password2";
        Click(w.SetupRun);
        Assert.Equal("The two passwords don't match.", w.SetupError.Text);
        // The mismatch is caught before anything runs: the folder is not created and the busy
        // overlay never shows.
        Assert.False(Directory.Exists(w.SetupFolder.Text));
        Assert.False(w.BusyOverlay.IsVisible);
    }

    [AvaloniaFact]
    public void A_finished_setup_shows_the_ready_face()
    {
        var w = NewWindow(setUp: false);
        var folder = Path.Combine(TestSetup.NewFolder("setup"), "Decks");
        w.SetupRoomName.Text = "Breakout 2";
        // Index 1 picks the backup role, checked below as the config value "backup" and the text
        // "Backup machine".
        w.SetupRole.SelectedIndex = 1;
        // The trailing slash is dropped, since the saved DecksFolder must equal the path without
        // it.
        w.SetupFolder.Text = folder + "/";
        // A fresh share name keeps this setup apart from shares that other tests recorded in the
        // shared stub state.
        w.SetupShare.Text = "Decks" + Guid.NewGuid().ToString("N")[..6];
        w.SetupAccount.Text = "deckshare";
        w.SetupPassword.Text = w.SetupPassword2.Text = "password1";

        Click(w.SetupRun);
        var done = Dialog(w);
        Assert.Equal("Room is ready", done.Title);
        done.Close();

        Assert.True(TestSetup.Until(() => w.ReadyPanel.IsVisible));
        Assert.False(w.SetupPanel.IsVisible);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(("Breakout 2", "backup", folder, true), (A.Config.RoomName, A.Config.Role, A.Config.DecksFolder, A.Config.SetupComplete));
        Assert.Equal("Backup machine", w.RoleText.Text);
        // All eight setup steps must report success in the step list.
        Assert.Equal(8, ((IEnumerable<StatusRow>)w.StepList.ItemsSource!).Count(s => s.Ok));
        // Loading the config from disk shows the room name was saved and not only held in memory.
        Assert.Equal("Breakout 2", ClientConfig.Load().RoomName);
    }

    [AvaloniaFact]
    public void Decks_tab_lists_decks_and_used_decks_and_moves_them_between_the_two()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        File.WriteAllText(Path.Combine(folder, "Film.mp4"), "x");
        DeckInfo.Write(folder, new DeckInfo { Name = "Talk.pptx", Note = "Start at slide 3" });
        var w = NewWindow(setUp: true, folder);
        Assert.True(w.ReadyPanel.IsVisible);

        var rows = ((IEnumerable<DeckFileRow>)w.DeckFiles.ItemsSource!).ToList();
        // Order sorts the names, so the check does not depend on row order.
        Assert.Equal(new[] { "Film.mp4", "Talk.pptx" }, rows.Select(r => r.Name).Order());
        var talk = rows.Single(r => r.Name == "Talk.pptx");
        // Only Talk.pptx has a description, so it alone is shown as coming from the preview room,
        // with its note.
        Assert.Equal(("FROM PREVIEW ROOM", true, "Start at slide 3"), (talk.OriginText, talk.IsFromPreview, talk.NoteText));
        Assert.Equal("2 decks · 1 from the preview room", w.DeckCountText.Text);

        w.DeckFiles.SelectedItems!.Add(talk);
        Click(w.MarkUsedButton);
        // Marking finishes in the background; the tab header gaining a count of one shows it is
        // done.
        Assert.True(TestSetup.Until(() => w.UsedTab.Header as string == "Used decks (1)"));
        Assert.Equal("Film.mp4", Assert.Single((IEnumerable<DeckFileRow>)w.DeckFiles.ItemsSource!).Name);
        var used = Assert.Single((IEnumerable<DeckFileRow>)w.UsedFiles.ItemsSource!);
        Assert.Equal(".Talk.pptx", used.Name);
        Assert.StartsWith("Used ", used.TimeText);

        w.UsedFiles.SelectedItems!.Add(used);
        Click(w.ReturnDeckButton);
        // The header drops its count once the used list is empty again.
        Assert.True(TestSetup.Until(() => w.UsedTab.Header as string == "Used decks"));
        Assert.Equal(2, ((IEnumerable<DeckFileRow>)w.DeckFiles.ItemsSource!).Count());
        Assert.True(File.Exists(Path.Combine(folder, "Talk.pptx")));
        // The return is the latest event, so it sits at index 0 of Recent.
        Assert.Equal("Returned", A.Watcher.Recent[0].Kind);
    }

    [AvaloniaFact]
    public void A_pending_wipe_request_is_carried_out_on_the_next_check()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        // The request is written before the window opens, so the window's first check finds it.
        Conversion.WriteJson(WipeRequest.PathIn(folder), new WipeRequest { RequestedAt = DateTime.UtcNow, EventName = "Spring Show" });

        var w = NewWindow(setUp: true, folder);
        var dialog = Dialog(w);
        Assert.Equal("Mac wiped", dialog.Title);
        dialog.Close();

        // The wipe leaves the decks folder completely empty, including the .sdm folder that held
        // the request.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Assert.True(w.ReadyPanel.IsVisible);
        Assert.Equal("Wiped", A.Watcher.Recent[0].Kind);
        Assert.True(TestSetup.Until(() => w.NoDecksText.IsVisible));
    }

    /// <summary>
    /// Path of a file in the stub state folder set up in TestSetup.Init.
    /// </summary>
    static string Stub(string file) => Path.Combine(Environment.GetEnvironmentVariable("MACOS_STUB_STATE")!, file);

    /// <summary>
    /// Finds the first button in the window whose content is exactly this text; First throws if
    /// there is none.
    /// </summary>
    static Button ButtonSaying(Window w, string text)
        => w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// Runs a full setup with the default role and account, closes the completion dialog and waits
    /// for the ready panel.
    /// </summary>
    static MainWindow SetUpThroughTheStandIn()
    {
        var w = NewWindow(setUp: false);
        w.SetupRoomName.Text = "Main Hall";
        w.SetupFolder.Text = Path.Combine(TestSetup.NewFolder("setup"), "Decks");
        w.SetupShare.Text = "Decks" + Guid.NewGuid().ToString("N")[..6];
        w.SetupPassword.Text = w.SetupPassword2.Text = "password1";
        Click(w.SetupRun);
        Dialog(w).Close();
        Assert.True(TestSetup.Until(() => w.ReadyPanel.IsVisible));
        return w;
    }

    [AvaloniaFact]
    public void A_cancelled_password_prompt_leaves_the_config_as_it_was()
    {
        var w = NewWindow(setUp: false);
        w.SetupRoomName.Text = "Main Hall";
        w.SetupFolder.Text = Path.Combine(TestSetup.NewFolder("setup"), "Decks");
        w.SetupPassword.Text = w.SetupPassword2.Text = "password1";
        // While this variable is set the password prompt reports a cancel; the finally block
        // clears it so later setups run normally.
        Environment.SetEnvironmentVariable("OSASCRIPT_CANCEL", "1");
        try
        {
            Click(w.SetupRun);
            // The error shows only once the background run has ended, so both conditions are
            // awaited together.
            Assert.True(TestSetup.Until(() => w.SetupError.IsVisible && !w.BusyOverlay.IsVisible));
        }
        finally { Environment.SetEnvironmentVariable("OSASCRIPT_CANCEL", null); }
        Assert.Equal("The password prompt was cancelled, so nothing was changed.", w.SetupError.Text);
        Assert.Equal(("", false), (A.Config.RoomName, A.Config.SetupComplete));
        Assert.False(ClientConfig.Load().SetupComplete);
        // The password field is emptied after the cancel.
        Assert.Equal("", w.SetupPassword.Text);
    }

    [AvaloniaFact]
    public void Remove_setup_stops_sharing_deletes_the_account_it_made_and_goes_back_to_setup()
    {
        var w = SetUpThroughTheStandIn();
        var share = A.Config.ShareName;
        // Setup recorded the share as a "name|" line in the stub shares file.
        Assert.Contains(share + "|", File.ReadAllText(Stub("shares")));
        // CreatedUser is set here so that removal also deletes the account.
        A.Config.CreatedUser = true;

        Click(ButtonSaying(w, "Remove setup"));
        var confirm = Dialog(w);
        // The confirm dialog has a button with the same text as the window's, and this click is on
        // the dialog's one.
        Click(ButtonSaying(confirm, "Remove setup"));
        // Done once the confirm dialog has closed and a different single dialog, the result, is
        // open.
        Assert.True(TestSetup.Until(() => w.OwnedWindows.Count == 1 && w.OwnedWindows[0] != confirm));
        Assert.Equal("Setup removed", w.OwnedWindows[0].Title);
        w.OwnedWindows[0].Close();

        Assert.True(TestSetup.Until(() => w.SetupPanel.IsVisible));
        Assert.DoesNotContain(share + "|", File.ReadAllText(Stub("shares")));
        Assert.DoesNotContain("deckshare", File.ReadAllText(Stub("accounts")));
        Assert.Equal((false, false), (A.Config.SetupComplete, A.Config.CreatedUser));
    }

    [AvaloniaFact]
    public void Fix_permissions_gives_the_user_access_to_the_folder_and_everything_already_in_it()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        Directory.CreateDirectory(Path.Combine(folder, "Slides"));
        var w = NewWindow(setUp: true, folder);

        Click(w.FixPermissionsButton);
        // Done when the ACL file holds the Slides entry and the overlay is gone; folders get
        // "allow list" entries and files get "allow read".
        Assert.True(TestSetup.Until(() => File.Exists(Stub("acl")) && File.ReadAllText(Stub("acl")).Contains(folder + "/Slides|") && !w.BusyOverlay.IsVisible));
        var acl = File.ReadAllLines(Stub("acl"));
        var user = Environment.UserName;
        Assert.Contains(acl, l => l.StartsWith($"{folder}|{user} allow list,"));
        Assert.Contains(acl, l => l.StartsWith($"{folder}/Slides|{user} allow list,"));
        Assert.Contains(acl, l => l.StartsWith($"{folder}/Talk.pptx|{user} allow read,"));
        // A successful fix shows no dialog.
        Assert.Empty(w.OwnedWindows);
    }

    [AvaloniaFact]
    public void The_event_desktop_image_is_set_as_the_desktop_and_the_previous_one_restored()
    {
        var folder = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        File.WriteAllText(Path.Combine(folder, ".sdm", "stage.png"), "png");
        Conversion.WriteJson(Path.Combine(folder, ".sdm", "desktop.json"), new DesktopImageInfo { FileName = "stage.png", SetAt = DateTime.Now, EventName = "Spring Show" });
        var own = Path.Combine(TestSetup.NewFolder("pictures"), "mine.jpg");
        File.WriteAllText(own, "jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(Stub("wallpaper"))!);
        // The stub wallpaper file holds the current desktop picture, which starts as the user's
        // own so it can be restored later.
        File.WriteAllText(Stub("wallpaper"), own + "\n");
        // Both are cleared so nothing counts as applied, whatever an earlier test left.
        A.Config.PreviousWallpaper = A.Config.AppliedDesktopImage = null;

        var w = NewWindow(setUp: true, folder);
        Assert.True(w.SetDesktopButton.IsEnabled);
        Click(w.SetDesktopButton);
        Assert.True(TestSetup.Until(() => A.Config.AppliedDesktopImage != null && w.DesktopStatus.Text == "This is the desktop picture now."));
        // The applied picture is what the stub wallpaper now holds, and the user's own picture was
        // saved first.
        Assert.Equal(A.Config.AppliedDesktopImage, File.ReadAllText(Stub("wallpaper")).Trim());
        Assert.Equal(own, A.Config.PreviousWallpaper);
        // The button stays disabled while this picture is already applied.
        Assert.False(w.SetDesktopButton.IsEnabled);

        Click(w.RestoreDesktopButton);
        Assert.True(TestSetup.Until(() => A.Config.AppliedDesktopImage == null));
        Assert.Equal(own, File.ReadAllText(Stub("wallpaper")).Trim());
        Assert.Null(A.Config.PreviousWallpaper);
        // With nothing applied there is nothing to restore, so the restore button is hidden.
        Assert.False(w.RestoreDesktopButton.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_keynote_conversion_request_is_answered_with_the_powerpoint_file_and_a_result()
    {
        var w = NewWindow(setUp: true);
        var folder = A.Config.DecksFolder;
        // A source file and a request file under the same id, c1, make up one conversion request.
        Directory.CreateDirectory(Conversion.FolderIn(folder));
        File.WriteAllText(Conversion.SourcePath(folder, "c1"), "keynote deck");
        // A result that can't be written (a folder stands in its place) leaves no working marker behind.
        Directory.CreateDirectory(Conversion.ResultPath(folder, "c1"));
        Conversion.WriteJson(Conversion.RequestPath(folder, "c1"), new ConversionRequest { Name = "Talk.key" });

        // The converter looks every 3 seconds on the UI thread's timer, which runs while the test awaits.
        for (var i = 0; i < 150 && A.Converter.LastError == null; i++) await Task.Delay(100);
        Assert.NotNull(A.Converter.LastError);
        // Removing the blocking folder lets the next check write the result.
        Directory.Delete(Conversion.ResultPath(folder, "c1"));
        for (var i = 0; i < 150 && !File.Exists(Conversion.ResultPath(folder, "c1")); i++) await Task.Delay(100);
        var result = Conversion.ReadJson<ConversionResult>(Conversion.ResultPath(folder, "c1"))!;
        Assert.True(result.Ok, result.Error);
        Assert.Equal("Keynote 14.0", result.AppVersion);
        Assert.True(File.Exists(Conversion.OutputPath(folder, "c1")));
        // No working marker remains after a successful run either.
        Assert.False(File.Exists(Conversion.WorkingPath(folder, "c1")));
        Assert.Equal(("Converted", "Talk.key → PowerPoint"), (A.Watcher.Recent[0].Kind, A.Watcher.Recent[0].FileName));
        w.Close();
    }

    [AvaloniaFact]
    public void A_dialog_with_no_owner_window_shows_on_its_own_and_gives_the_answer()
    {
        Window? shown = null;
        // The class handler catches any window that opens; disposing it at the end removes the
        // handler so later tests are not affected.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => shown = w);
        // With no owner, the dialog shows as a window of its own and the task completes with true
        // once its confirm button is clicked.
        var answer = MacDialog.Confirm(null, "Remove this deck?", "", "Remove");
        Assert.True(TestSetup.Until(() => shown != null), "no dialog");
        Click(ButtonSaying(shown!, "Remove"));
        Assert.True(TestSetup.Until(() => answer.IsCompletedSuccessfully && answer.Result));
    }

    [AvaloniaFact]
    public void Deck_pop_ups_are_macOS_notifications_that_the_tray_menu_mutes()
    {
        var w = NewWindow(setUp: true);
        var folder = A.Config.DecksFolder;
        A.Config.MuteNotifications = false;
        A.Watcher.Watch(folder);
        // Writing under a .sdmpart name and then renaming makes a finished deck appear, which the
        // watcher reports as a new deck.
        File.WriteAllText(Path.Combine(folder, "Keynote talk.pptx.sdmpart"), "x");
        File.Move(Path.Combine(folder, "Keynote talk.pptx.sdmpart"), Path.Combine(folder, "Keynote talk.pptx"));
        Assert.True(TestSetup.Until(() => File.Exists(Stub("notifications.log"))
            && File.ReadAllText(Stub("notifications.log")).Contains("New deck arrived: Keynote talk.pptx")));

        // The mute item is found on the first tray icon's menu, and raising its click through the
        // exporter bridge acts as a menu click.
        var mute = TrayIcon.GetIcons(A)![0].Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Mute pop-ups");
        ((INativeMenuItemExporterEventsImplBridge)mute).RaiseClicked();
        Assert.True(A.Config.MuteNotifications && mute.IsChecked);
        // Muting is saved to disk as well as held in memory.
        Assert.True(ClientConfig.Load().MuteNotifications);
        File.WriteAllText(Path.Combine(folder, "Second.pptx.sdmpart"), "x");
        File.Move(Path.Combine(folder, "Second.pptx.sdmpart"), Path.Combine(folder, "Second.pptx"));
        // The watcher still records the second deck, so only the notification is suppressed.
        Assert.True(TestSetup.Until(() => A.Watcher.Recent.Any(e => e.FileName == "Second.pptx")));
        Assert.DoesNotContain("Second.pptx", File.ReadAllText(Stub("notifications.log")));
        ((INativeMenuItemExporterEventsImplBridge)mute).RaiseClicked();
        // A second click turns muting off again.
        Assert.False(A.Config.MuteNotifications);
    }
}
