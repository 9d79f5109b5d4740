using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Sdm.Shared;
using SlideDeckRoomClient.Mac;

namespace SlideDeckRoomClient.Tests;

/// <summary>The Mac client's App and MainWindow, run headless. Setup goes through the osascript stand-in.</summary>
public class WindowTests
{
    static App A => App.Current;

    /// <summary>
    /// Starts the App once, as Program does; its own discovery and status ports are closed again so
    /// the core tests can open theirs.
    /// </summary>
    static MainWindow NewWindow(bool setUp, string? folder = null)
    {
        if (A.Services == null)
        {
            A.Start([]);
            A.Services!.Dispose();
        }
        A.Config.SetupComplete = setUp;
        A.Config.RoomName = setUp ? "Main Hall" : "";
        A.Config.DecksFolder = folder ?? TestSetup.NewFolder();
        var window = new MainWindow();
        window.Show();
        return window;
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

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
        w.SetupFolder.Text = "/Users/Shared";
        Click(w.SetupRun);
        Assert.True(w.SetupError.IsVisible);
        Assert.Equal("Choose a folder of its own, not a system folder.", w.SetupError.Text);

        w.SetupFolder.Text = Path.Combine(TestSetup.Root, "Decks");
        w.SetupPassword.Text = "password1";
        w.SetupPassword2.Text = "password2";
        Click(w.SetupRun);
        Assert.Equal("The two passwords don't match.", w.SetupError.Text);
        Assert.False(Directory.Exists(w.SetupFolder.Text));
        Assert.False(w.BusyOverlay.IsVisible);
    }

    [AvaloniaFact]
    public void A_finished_setup_shows_the_ready_face()
    {
        var w = NewWindow(setUp: false);
        var folder = Path.Combine(TestSetup.NewFolder("setup"), "Decks");
        w.SetupRoomName.Text = "Breakout 2";
        w.SetupRole.SelectedIndex = 1;
        w.SetupFolder.Text = folder + "/";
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
        Assert.Equal(8, ((IEnumerable<StatusRow>)w.StepList.ItemsSource!).Count(s => s.Ok));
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
        Assert.Equal(new[] { "Film.mp4", "Talk.pptx" }, rows.Select(r => r.Name).Order());
        var talk = rows.Single(r => r.Name == "Talk.pptx");
        Assert.Equal(("FROM PREVIEW ROOM", true, "Start at slide 3"), (talk.OriginText, talk.IsFromPreview, talk.NoteText));
        Assert.Equal("2 decks · 1 from the preview room", w.DeckCountText.Text);

        w.DeckFiles.SelectedItems!.Add(talk);
        Click(w.MarkUsedButton);
        Assert.True(TestSetup.Until(() => w.UsedTab.Header as string == "Used decks (1)"));
        Assert.Equal("Film.mp4", Assert.Single((IEnumerable<DeckFileRow>)w.DeckFiles.ItemsSource!).Name);
        var used = Assert.Single((IEnumerable<DeckFileRow>)w.UsedFiles.ItemsSource!);
        Assert.Equal(".Talk.pptx", used.Name);
        Assert.StartsWith("Used ", used.TimeText);

        w.UsedFiles.SelectedItems!.Add(used);
        Click(w.ReturnDeckButton);
        Assert.True(TestSetup.Until(() => w.UsedTab.Header as string == "Used decks"));
        Assert.Equal(2, ((IEnumerable<DeckFileRow>)w.DeckFiles.ItemsSource!).Count());
        Assert.True(File.Exists(Path.Combine(folder, "Talk.pptx")));
        Assert.Equal("Returned", A.Watcher.Recent[0].Kind);
    }

    [AvaloniaFact]
    public void A_pending_wipe_request_is_carried_out_on_the_next_check()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        Conversion.WriteJson(WipeRequest.PathIn(folder), new WipeRequest { RequestedAt = DateTime.UtcNow, EventName = "Spring Show" });

        var w = NewWindow(setUp: true, folder);
        var dialog = Dialog(w);
        Assert.Equal("Mac wiped", dialog.Title);
        dialog.Close();

        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Assert.True(w.ReadyPanel.IsVisible);
        Assert.Equal("Wiped", A.Watcher.Recent[0].Kind);
        Assert.True(TestSetup.Until(() => w.NoDecksText.IsVisible));
    }
}
