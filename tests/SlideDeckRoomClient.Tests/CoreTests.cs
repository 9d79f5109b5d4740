using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sdm.Shared;
using Sdm.Shared.SyncCompare;

namespace SlideDeckRoomClient.Tests;

public class CoreTests
{
    static ClientConfig Config(string folder, string room = "Main Hall", string role = "main")
        => new() { RoomName = room, Role = role, DecksFolder = folder, SetupComplete = true };

    [Fact]
    public async Task Discovery_answers_only_its_own_request_with_the_announcement()
    {
        var config = Config(TestSetup.NewFolder());
        using var services = new RoomServices(() => config);
        services.Start();
        Assert.Null(services.DiscoveryError);
        using var udp = new UdpClient(0);
        var target = new IPEndPoint(IPAddress.Loopback, 47810);

        await udp.SendAsync(Encoding.UTF8.GetBytes("hello"), target);
        await udp.SendAsync(Encoding.UTF8.GetBytes("SDM-DISCOVER/1\n"), target);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var reply = await udp.ReceiveAsync(cts.Token);
        var a = JsonSerializer.Deserialize<RoomAnnouncement>(reply.Buffer, Protocol.Json)!;
        Assert.Equal((config.ClientId, "Main Hall", "main", config.PairCode), (a.ClientId, a.RoomName, a.Role, a.PairCode));

        using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(700));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await udp.ReceiveAsync(quiet.Token));
    }

    [Fact]
    public async Task Status_port_serves_the_status_the_announcement_and_404()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "abc");
        var config = Config(folder);
        using var services = new RoomServices(() => config);
        services.Start();
        using var http = new HttpClient();

        var status = JsonSerializer.Deserialize<RoomStatus>(await http.GetStringAsync("http://127.0.0.1:47811/status"), Protocol.Json)!;
        Assert.Equal(("Main Hall", folder, true), (status.RoomName, status.DecksFolder, status.SetupComplete));
        Assert.Equal("Talk.pptx", Assert.Single(status.Files).Name);
        Assert.True(status.TotalBytes > 0 && status.FreeBytes > 0);

        var root = JsonSerializer.Deserialize<RoomAnnouncement>(await http.GetStringAsync("http://127.0.0.1:47811/"), Protocol.Json)!;
        Assert.Equal(config.PairCode, root.PairCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("http://127.0.0.1:47811/other")).StatusCode);
    }

    [Fact]
    public async Task DeckWatcher_logs_what_happens_in_the_folder_and_pops_up_only_deliveries_and_pull_backs()
    {
        var folder = TestSetup.NewFolder();
        var popped = new List<string>();
        var watcher = new DeckWatcher(e => { lock (popped) popped.Add(e.Kind + " " + e.FileName); }, a => { lock (popped) a(); });
        watcher.Reset();
        watcher.Watch(folder);
        bool Logged(string kind, string name) { lock (popped) return watcher.Recent.Any(e => e.Kind == kind && e.FileName == name); }

        void Deliver(string name)
        {
            File.WriteAllText(Path.Combine(folder, name + ".sdmpart"), "deck");
            File.Move(Path.Combine(folder, name + ".sdmpart"), Path.Combine(folder, name));
        }
        Deliver("Intro.pptx");
        Deliver("Intro_v2.pptx");
        Assert.True(TestSetup.Until(() => Logged("Arrived", "Intro.pptx") && Logged("Updated", "Intro_v2.pptx")));
        Assert.True(watcher.IsFromPreview("Intro.pptx"));

        Directory.CreateDirectory(Path.Combine(folder, "_withdrawn"));
        Directory.CreateDirectory(Path.Combine(folder, "_old"));
        File.Move(Path.Combine(folder, "Intro.pptx"), Path.Combine(folder, "_withdrawn", "Intro.pptx"));
        File.Move(Path.Combine(folder, "Intro_v2.pptx"), Path.Combine(folder, "_old", "Intro_v2.pptx"));
        Assert.True(TestSetup.Until(() => Logged("Pulled back", "Intro.pptx") && Logged("Replaced", "Intro_v2.pptx")));

        var source = Path.Combine(TestSetup.NewFolder("source"), "Local.pptx");
        File.WriteAllText(source, "mine");
        RoomAdd.Add(folder, source, "main", watcher.ExpectLocalAdd);
        Assert.True(TestSetup.Until(() => Logged("Added in room", "Local.pptx")));
        watcher.Dispose();

        lock (popped)
            Assert.Equal(new[] { "Arrived Intro.pptx", "Pulled back Intro.pptx", "Updated Intro_v2.pptx" }, popped.Order());
        var again = new DeckWatcher(_ => { }, a => a());
        Assert.Equal(watcher.Recent.Select(e => e.Kind), again.Recent.Select(e => e.Kind));
    }

    [Fact]
    public void RoomAdd_copies_under_a_free_name_with_its_description_and_refuses_what_it_cannot_add()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "already here");
        var source = Path.Combine(TestSetup.NewFolder("source"), "Talk.pptx");
        File.WriteAllText(source, "new deck");

        var name = RoomAdd.Add(folder, source, "Backup");

        Assert.Equal("Talk (2).pptx", name);
        Assert.Equal("new deck", File.ReadAllText(Path.Combine(folder, name)));
        var info = DeckInfo.Read(folder, name)!;
        Assert.Equal((true, "Talk.pptx", "backup"), (info.AddedInRoom, info.OriginalName, info.AddedRole));
        Assert.Empty(Directory.GetFiles(folder, "*.sdmpart"));

        Assert.Throws<IOException>(() => RoomAdd.Add(folder, Path.Combine(folder, "Talk.pptx"), "main"));
        Assert.Throws<IOException>(() => RoomAdd.Add(Path.Combine(folder, "missing"), source, "main"));
        Assert.True(RoomAdd.IsDeck(source));
        File.WriteAllText(source + ".txt", "");
        Assert.False(RoomAdd.IsDeck(source + ".txt"));
    }

    static void WriteWipe(string folder, DateTime at, bool restoreDesktop = false, bool resetSetup = false)
    {
        Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        Conversion.WriteJson(WipeRequest.PathIn(folder), new WipeRequest
        { RequestedAt = at, EventName = "Spring Show", RestoreDesktop = restoreDesktop, ResetSetup = resetSetup });
    }

    [Fact]
    public void A_stale_wipe_request_is_not_current_and_is_deleted()
    {
        var config = Config(TestSetup.NewFolder());
        WriteWipe(config.DecksFolder, DateTime.UtcNow - WipeRequest.MaxAge - TimeSpan.FromMinutes(1));
        Assert.False(WipeRequest.Read(config.DecksFolder)!.IsCurrent);
        Assert.Null(RoomWipe.Pending(config));
        Assert.False(File.Exists(WipeRequest.PathIn(config.DecksFolder)));
    }

    [Fact]
    public void RoomWipe_empties_the_folder_and_keeps_the_desktop_copy_unless_asked_to_restore()
    {
        var config = Config(TestSetup.NewFolder());
        var folder = config.DecksFolder;
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        Directory.CreateDirectory(Path.Combine(folder, "Slides"));
        DeckInfo.Write(folder, new DeckInfo { Name = "Talk.pptx" });
        var desktop = Path.Combine(ClientConfig.AppDataFolder, "desktop");
        Directory.CreateDirectory(desktop);
        config.AppliedDesktopImage = Path.Combine(desktop, "event-stage.jpg");
        File.WriteAllText(config.AppliedDesktopImage, "jpg");
        WriteWipe(folder, DateTime.UtcNow);

        var request = RoomWipe.Pending(config)!;
        Assert.Empty(WipeRequest.EmptyFolder(folder, out var removed));
        Assert.Equal(2, removed);
        Assert.True(File.Exists(WipeRequest.PathIn(folder)));
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(folder, ".sdm")));

        var clientId = config.ClientId;
        var watcher = new DeckWatcher(_ => { }, a => a());
        var outcome = RoomWipe.Run(config, request, watcher);
        Assert.Equal((0, false), (outcome.Removed, outcome.SetupReset));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Assert.True(File.Exists(config.AppliedDesktopImage));
        Assert.Equal((clientId, true), (config.ClientId, config.SetupComplete));
        Assert.Equal("Wiped", watcher.Recent[0].Kind);

        File.WriteAllText(Path.Combine(folder, "Next.pptx"), "x");
        WriteWipe(folder, DateTime.UtcNow, restoreDesktop: true, resetSetup: true);
        var pairCode = config.PairCode;
        outcome = RoomWipe.Run(config, RoomWipe.Pending(config)!, watcher);
        Assert.Equal((1, true), (outcome.Removed, outcome.SetupReset));
        Assert.False(Directory.Exists(desktop));
        Assert.Null(config.AppliedDesktopImage);
        Assert.Equal(("", false), (config.RoomName, config.SetupComplete));
        Assert.NotEqual(clientId, config.ClientId);
        Assert.Matches("^[1-9][0-9]{3}$", config.PairCode);
        Assert.Equal(config.ClientId, ClientConfig.Load().ClientId);
    }

    [Fact]
    public async Task ClientUpdater_checks_once_the_interval_has_passed_and_reports_it()
    {
        var (server, url) = SharedTests.UpdateServer("{\"version\":\"9.0.0\",\"file\":\"roomclient-mac-9.0.0.zip\"}");
        using var _ = server;
        var config = Config(TestSetup.NewFolder());
        config.UpdateUrl = url;
        var updater = new ClientUpdater(() => config, a => a(), "roomclient-mac");
        Assert.Equal("Not checked yet.", updater.StatusText);

        config.LastUpdateCheck = DateTime.Now - Updates.AutoInterval + TimeSpan.FromMinutes(5);
        updater.Tick();
        Assert.False(updater.Busy);
        Assert.Null(updater.Last);
        Assert.StartsWith("Last checked ", updater.StatusText);

        config.LastUpdateCheck = DateTime.Now - Updates.AutoInterval - TimeSpan.FromMinutes(1);
        updater.Tick();
        Assert.True(TestSetup.Until(() => updater.Last != null && !updater.Busy));
        Assert.True(updater.Available);
        Assert.Equal($"Version 9.0.0 is available. Checked {updater.Last!.CheckedAt:HH:mm}.", updater.StatusText);
        Assert.True(DateTime.Now - config.LastUpdateCheck < TimeSpan.FromMinutes(1));
        Assert.Equal("update-bytes", File.ReadAllText(await updater.DownloadAsync()));
    }

    [Fact]
    public async Task SyncCheck_compares_with_the_manifest_and_the_rooms_other_machine()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Keep.pptx"), "same");
        File.WriteAllText(Path.Combine(folder, "Stray.pptx"), "not expected");
        File.WriteAllText(Path.Combine(folder, "Mine.pptx"), "added here");
        DeckInfo.Write(folder, new DeckInfo { Name = "Mine.pptx", AddedInRoom = true });
        Conversion.WriteJson(SyncManifest.PathIn(folder), new SyncManifest
        {
            Decks = { new RoomFile { Name = "Keep.pptx", Size = 4 }, new RoomFile { Name = "Missing.pptx", Size = 9 } },
        });
        var partnerFolder = TestSetup.NewFolder("partner");
        File.WriteAllText(Path.Combine(partnerFolder, "Keep.pptx"), "same");
        var config = Config(folder);
        var partner = Config(partnerFolder, "main hall", "backup");
        using var partnerServices = new RoomServices(() => partner);
        partnerServices.Start();
        var steps = new List<string>();

        var report = await SyncCheck.RunAsync(config, steps.Add);

        Assert.NotNull(RoomServices.RefreshRequestedAt);
        Assert.Contains(new DeckDiff("Missing.pptx", DiffKind.Missing, false), report.PreviewDiffs);
        Assert.Contains(new DeckDiff("Stray.pptx", DiffKind.Extra, false), report.PreviewDiffs);
        Assert.Equal(new SyncCheck.RemovableDeck("Stray.pptx", false), Assert.Single(report.Removable));
        Assert.Null(report.PartnerError);
        Assert.Equal(new[] { "Mine.pptx", "Stray.pptx" }, report.PartnerDiffs.Select(d => d.Name));
        Assert.Contains("Stray.pptx: only on this machine", report.ToText(false));
        Assert.True(steps.Count >= 2);
        Assert.True(SyncCheck.PreviewRoomExpects(folder, new RoomFile { Name = ".Keep.pptx" }));
        Assert.False(SyncCheck.PreviewRoomExpects(folder, new RoomFile { Name = "Stray.pptx" }));
    }

    [Fact]
    public void SyncCheck_Remove_moves_into_removed_never_over_what_is_there_and_reports_failures()
    {
        var folder = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "_removed"));
        File.WriteAllText(Path.Combine(folder, "_removed", "Talk.pptx"), "earlier");
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "now");
        Directory.CreateDirectory(Path.Combine(folder, "Slides"));

        var problems = SyncCheck.Remove(folder, new List<(string, bool)> { ("Talk.pptx", false), ("Slides", true), ("Gone.pptx", false) });

        Assert.StartsWith("Gone.pptx: ", Assert.Single(problems));
        Assert.Equal("earlier", File.ReadAllText(Path.Combine(folder, "_removed", "Talk.pptx")));
        Assert.Equal("now", File.ReadAllText(Path.Combine(folder, "_removed", "Talk (2).pptx")));
        Assert.True(Directory.Exists(Path.Combine(folder, "_removed", "Slides")));
        Assert.Equal(new[] { "_removed" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }
}
