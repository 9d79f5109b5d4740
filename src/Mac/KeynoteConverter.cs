/*
 * Polls a shared decks folder, picks the oldest pending conversion request and has Keynote export
 * that deck to PowerPoint through an AppleScript run by osascript. It then writes a result file
 * the requester can read. Each tick handles at most one request, and the _busy flag plus a working
 * marker file keep a request from being started twice. The config delegate is read fresh on every
 * tick, so changes to the folder or setup take effect without a restart.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

using Avalonia.Threading;
using Sdm.Shared;

namespace SlideDeckRoomClient.Mac;

/// <summary>
/// Converts Keynote decks the room sends into PowerPoint. This loop watches the decks folder for
/// conversion requests, exports each deck through Keynote itself, and answers with a result file
/// next to the request.
/// </summary>
public sealed class KeynoteConverter : IDisposable
{
    /// <summary>
    /// Caps one export. Past this limit the osascript process tree is killed and the request gets a
    /// timeout error that prints the limit in whole minutes, here "10".
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    public const string KeynoteApp = "/Applications/Keynote.app";

    private readonly Func<ClientConfig> _config;
    private readonly Action<string, string> _event;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Stays set for the whole of one conversion. The timer keeps firing every 3 seconds during the
    /// awaited export, and this flag is what stops a later tick from starting a second one.
    /// </summary>
    private bool _busy;

    public KeynoteConverter(Func<ClientConfig> config, Action<string, string> onEvent)
    {
        _config = config;
        _event = onEvent;
        // A share error during a tick becomes the last problem shown, and a later tick tries again.
        _timer.Tick += async (_, _) =>
        {
            try { await TickAsync(); }
            catch (Exception ex) { LastError = ex.Message; }
        };
    }

    public static bool KeynoteInstalled => Directory.Exists(KeynoteApp);

    /// <summary>The deck being converted right now.</summary>
    public string? Current { get; private set; }
    public string? LastError { get; private set; }
    public int Converted { get; private set; }

    public void Start()
    {
        // Advertises "keynote" only when the Keynote bundle folder exists; null advertises
        // nothing.
        RoomServices.Converts = KeynoteInstalled ? ["keynote"] : null;
        _timer.Start();
    }

    private async Task TickAsync()
    {
        // Installing or uninstalling Keynote while running changes what this Mac can open.
        RoomServices.Converts = KeynoteInstalled ? ["keynote"] : null;
        var config = _config();
        if (_busy || !config.SetupComplete || !KeynoteInstalled) return;
        var folder = Conversion.FolderIn(config.DecksFolder);
        if (!Directory.Exists(folder)) return;

        // Request files are named "<id>.request.json", so "deck7.request.json" gives the id
        // "deck7". Requests that already have a result file or a working marker are skipped, and
        // the oldest by write time goes first.
        var pending = Directory.GetFiles(folder, "*.request.json")
            .Select(f => (File: f, Id: Path.GetFileName(f)[..^".request.json".Length]))
            .Where(r => !File.Exists(Conversion.ResultPath(config.DecksFolder, r.Id)))
            .Where(r => !File.Exists(Conversion.WorkingPath(config.DecksFolder, r.Id)))
            .OrderBy(r => File.GetLastWriteTimeUtc(r.File))
            .FirstOrDefault();
        // With no match, FirstOrDefault yields the default tuple, whose Id is null.
        if (pending.Id == null) return;

        _busy = true;
        try { await ConvertAsync(config.DecksFolder, pending.Id); }
        finally
        {
            _busy = false;
            Current = null;
            // The marker is removed even when ConvertAsync throws, so a request that never got a
            // result file is picked up again on a later tick. Delete errors are ignored.
            try { File.Delete(Conversion.WorkingPath(config.DecksFolder, pending.Id)); } catch { }
        }
    }

    private async Task ConvertAsync(string share, string id)
    {
        var request = Conversion.ReadJson<ConversionRequest>(Conversion.RequestPath(share, id));
        var source = Conversion.SourcePath(share, id);
        var output = Conversion.OutputPath(share, id);
        // When request or its Name is null, the id stands in as the label.
        Current = request?.Name ?? id;
        // Written before the export so later ticks skip this request while Keynote runs. It is
        // removed once the conversion ends: after the result, or without one when it couldn't be
        // written, so such a request is picked up again.
        File.WriteAllText(Conversion.WorkingPath(share, id), DateTime.UtcNow.ToString("o"));

        string? error = null;
        if (!File.Exists(source)) error = "The Keynote file didn't arrive.";
        else
        {
            // Clears stale output first, so the size check below can't be satisfied by a file left
            // from an earlier attempt.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            error = await ExportAsync(source, output);
            // A clean exit alone isn't trusted: a missing or empty output file also counts as a
            // failure.
            if (error == null && (!File.Exists(output) || new FileInfo(output).Length == 0))
                error = "Keynote finished but no PowerPoint file was written.";
        }

        // The result file is written on success and on failure alike, so either way the request
        // stops being pending.
        Conversion.WriteJson(Conversion.ResultPath(share, id), new ConversionResult
        {
            Ok = error == null,
            Error = error,
            AppVersion = KeynoteVersion(),
            FinishedAt = DateTime.UtcNow,
        });

        LastError = error;
        if (error == null) Converted++;
        _event(error == null ? "Converted" : "Conversion failed",
            (request?.Name ?? id) + (error == null ? " → PowerPoint" : ""));
    }

    private static async Task<string?> ExportAsync(string source, string output)
    {
        var psi = new ProcessStartInfo("/usr/bin/osascript")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Each script line becomes its own -e argument. The two paths added after the script
        // arrive as argv, so they are never spliced into the script text.
        foreach (string line in new[]
        {
            "on run argv",
            "  set src to POSIX file (item 1 of argv)",
            "  set dst to POSIX file (item 2 of argv)",
            "  tell application \"Keynote\"",
            "    set theDoc to open src",
            "    export theDoc to dst as Microsoft PowerPoint",
            "    close theDoc saving no",
            "  end tell",
            "end run",
        })
        {
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(line);
        }
        psi.ArgumentList.Add(source);
        psi.ArgumentList.Add(output);

        using var p = Process.Start(psi)!;
        // Standard error is read while the process runs, before the wait, so a full pipe can't
        // stall it.
        var err = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(Timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            return $"Keynote didn't finish within {Timeout.TotalMinutes:0} minutes. It may be showing a message on this Mac.";
        }
        if (p.ExitCode == 0) return null;

        var text = (await err).Trim();
        // Error output containing -1743 or "Not authorized" is reported as macOS refusing
        // Automation access, and -128 as a cancellation. Any other text is passed through, or the
        // exit code is shown when stderr is empty.
        if (text.Contains("-1743") || text.Contains("Not authorized", StringComparison.OrdinalIgnoreCase))
            return "macOS blocked the Room Client from using Keynote. On this Mac, open System Settings → "
                 + "Privacy & Security → Automation and allow Slide Deck Room Client to control Keynote.";
        if (text.Contains("-128")) return "The conversion was cancelled on the Mac.";
        return "Keynote couldn't convert this deck: " + (text.Length > 0 ? text : $"exit code {p.ExitCode}");
    }

    private static string? KeynoteVersion()
    {
        try
        {
            var plist = File.ReadAllText(Path.Combine(KeynoteApp, "Contents", "Info.plist"));
            // Reads Info.plist as text and pulls out the CFBundleShortVersionString value. A plist
            // that isn't XML, lacks the key or can't be read gives no version.
            var m = Regex.Match(plist, @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>");
            return m.Success ? "Keynote " + m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    public void Dispose() => _timer.Stop();
}
