/*
 * Tests the shared deck-folder helpers directly on throwaway folders from TestSetup.NewFolder:
 * listing a deck folder, hiding a deck as used and returning it, the JSON load and save fallbacks,
 * and update checks against a small loopback HTTP server. Each test builds its own folder, so no
 * state carries from one test to the next. The update test disposes its server partway through to
 * see how a check that cannot connect is reported.
 */
using System.Net;
using Sdm.Shared;

namespace SlideDeckRoomClient.Tests;

public class SharedTests
{
    [Fact]
    public void ListDeckFolder_lists_decks_and_used_decks_but_no_system_entries()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "12345");
        Directory.CreateDirectory(Path.Combine(folder, "Slides"));
        File.WriteAllText(Path.Combine(folder, "Slides", "1.png"), "ab");
        File.WriteAllText(Path.Combine(folder, "Slides", "2.png"), "cde");
        // .DS_Store inside Slides is left out of the folder's totals: the two files of 2 and 3
        // bytes give FileCount 2 and Size 5 below.
        File.WriteAllText(Path.Combine(folder, "Slides", ".DS_Store"), "finder");
        File.WriteAllText(Path.Combine(folder, ".Old talk.pdf"), "x");
        Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        // used.json maps a deck's name to the UTC time it was marked used, and that time comes
        // back as the entry's UsedAt.
        File.WriteAllText(Path.Combine(folder, ".sdm", "used.json"), "{\".Old talk.pdf\":\"2026-01-02T03:04:05Z\"}");
        // The listing must leave out each of these folders and each file in the next loop, yet
        // .Old talk.pdf, which also starts with a dot, stays listed.
        foreach (var dir in new[] { "_old", "_withdrawn", "_removed", ".Trashes", ".fseventsd", ".Spotlight-V100", ".TemporaryItems" })
            Directory.CreateDirectory(Path.Combine(folder, dir));
        foreach (var file in new[] { "Next.pptx.sdmpart", "~$Talk.pptx", "sdm-test-1", "desktop.ini", "Thumbs.db", ".DS_Store", "._Talk.pptx" })
            File.WriteAllText(Path.Combine(folder, file), "");

        // The expected order is the dot-named deck first, then Slides, then Talk.pptx, and the
        // index-based checks below rely on it.
        var list = Protocol.ListDeckFolder(folder).OrderBy(f => f.Name).ToList();

        Assert.Equal(new[] { ".Old talk.pdf", "Slides", "Talk.pptx" }, list.Select(f => f.Name));
        // The time is compared in UTC, so the check holds whatever time zone UsedAt comes back in.
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), list[0].UsedAt!.Value.ToUniversalTime());
        Assert.True(list[1].IsFolder);
        Assert.Equal((2, 5L), (list[1].FileCount, list[1].Size));
        // Talk.pptx holds five characters, so its Size is 5, and a deck never marked used has no
        // UsedAt.
        Assert.Equal((false, 5L, (DateTime?)null), (list[2].IsFolder, list[2].Size, list[2].UsedAt));
    }

    [Fact]
    public void Marking_a_deck_used_then_returning_it_restores_its_name_and_description()
    {
        var folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Talk.pptx"), "x");
        // The note is stored under the visible name, and the test follows it through both renames.
        DeckInfo.Write(folder, new DeckInfo { Name = "Talk.pptx", Note = "Start at slide 3" });

        // Mark takes listing entries, so every deck in the folder is marked here.
        UsedDecks.Mark(folder, Protocol.ListDeckFolder(folder));
        var used = Assert.Single(Protocol.ListDeckFolder(folder));
        // Marking renames the deck with a leading dot, which IsHidden then recognises.
        Assert.Equal(".Talk.pptx", used.Name);
        Assert.True(DeckInfo.IsHidden(used.Name));
        Assert.NotNull(used.UsedAt);
        Assert.Equal("Start at slide 3", DeckInfo.Read(folder, ".Talk.pptx")!.Note);

        UsedDecks.Return(folder, new[] { ".Talk.pptx" });
        var back = Assert.Single(Protocol.ListDeckFolder(folder));
        Assert.Equal(("Talk.pptx", (DateTime?)null), (back.Name, back.UsedAt));
        Assert.Equal("Start at slide 3", DeckInfo.Read(folder, "Talk.pptx")!.Note);
        // Nothing is left under the dotted name after the return, so the note was moved back
        // rather than copied.
        Assert.Null(DeckInfo.Read(folder, ".Talk.pptx"));
    }

    [Fact]
    public void Marking_a_deck_that_is_gone_throws()
    {
        var folder = TestSetup.NewFolder();
        // An entry with no file behind it makes Mark throw an IOException or a subclass of it
        // instead of being skipped.
        Assert.ThrowsAny<IOException>(() => UsedDecks.Mark(folder, new[] { new RoomFile { Name = "Gone.pptx" } }));
    }

    [Fact]
    public void JsonFile_load_gives_a_new_value_for_a_missing_or_broken_file()
    {
        var folder = TestSetup.NewFolder();
        var broken = Path.Combine(folder, "broken.json");
        File.WriteAllText(broken, "{ not json");
        // A missing file and unparsable text both give an empty new list instead of an exception.
        Assert.Empty(JsonFile.Load<List<string>>(Path.Combine(folder, "missing.json")));
        Assert.Empty(JsonFile.Load<List<string>>(broken));

        // Save creates the missing sub folder before writing, as reading the file back shows.
        JsonFile.Save(Path.Combine(folder, "sub", "list.json"), new List<string> { "a" });
        Assert.Equal(new[] { "a" }, JsonFile.Load<List<string>>(Path.Combine(folder, "sub", "list.json")));
    }

    /// <summary>A static update server on loopback answering one manifest.</summary>
    internal static (HttpListener Listener, string Url) UpdateServer(string manifest)
    {
        // Ports are tried upward from 48100 until a listener starts, so a port taken elsewhere
        // only moves the server to the next one.
        for (var port = 48100; ; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException) { continue; }
            // Requests are served on a background task until the listener stops; GetContextAsync
            // then throws and the task returns.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    var path = ctx.Request.Url!.AbsolutePath;
                    // A path ending in .json gets the manifest, one ending in .zip gets fixed
                    // text, and any other path gets a 404 with no body.
                    var body = path.EndsWith(".json") ? manifest : path.EndsWith(".zip") ? "update-bytes" : null;
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
            });
            // The caller disposes the returned listener, which also ends the serving loop.
            return (listener, $"http://127.0.0.1:{port}/");
        }
    }

    [Fact]
    public async Task Updates_compares_versions_downloads_and_reports_a_failed_check()
    {
        // The manifest names version 1.2.0, so a client on 1.0.0 sees an update and one on 1.2.0
        // does not.
        var (server, url) = UpdateServer("{\"version\":\"1.2.0\",\"file\":\"roomclient-mac-1.2.0.zip\",\"notes\":\"Faster\"}");
        using (server)
        {
            var newer = await Updates.CheckAsync(url, "roomclient-mac", "1.0.0");
            Assert.True(newer.Available);
            Assert.Equal(("1.2.0", "roomclient-mac-1.2.0.zip", "Faster", (string?)null), (newer.Latest, newer.File, newer.Notes, newer.Error));

            var same = await Updates.CheckAsync(url, "roomclient-mac", "1.2.0");
            Assert.False(same.Available);
            Assert.Null(same.Error);

            var percent = new List<double>();
            // The sink keeps every reported percentage; the last one must be 100 once the download
            // returns.
            var path = await Updates.DownloadAsync(url, newer.File!, TestSetup.NewFolder("updates"), new SyncProgress(percent));
            Assert.Equal("update-bytes", File.ReadAllText(path));
            Assert.Equal(100, percent.Last());
        }
        // The server is disposed by now, so this check cannot connect and must report an Error
        // instead of throwing.
        var unreachable = await Updates.CheckAsync(url, "roomclient-mac", "1.0.0");
        Assert.False(unreachable.Available);
        Assert.NotNull(unreachable.Error);
        // A null update address is also reported as an Error rather than an exception.
        Assert.NotNull((await Updates.CheckAsync(null, "roomclient-mac", "1.0.0")).Error);
    }

    /// <summary>
    /// Adds each reported value to the list at once on the reporting thread, so the last value can
    /// be read as soon as the download returns.
    /// </summary>
    sealed class SyncProgress(List<double> into) : IProgress<double>
    {
        public void Report(double value) => into.Add(value);
    }
}
