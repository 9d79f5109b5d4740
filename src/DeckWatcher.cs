using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Sdm.Shared;

namespace SlideDeckRoomClient;

/// <summary>
/// One entry in the room's deck log, stored in recent.json.
/// </summary>
public sealed class RecentEvent
{
    public DateTime Time { get; set; }
    public string TimeText => Time.ToString("ddd HH:mm:ss");
    public string Kind { get; set; } = "";      // Arrived, Updated, Renamed, Added in room, Pulled back, Replaced, Removed
    public string FileName { get; set; } = "";
}

public sealed partial class DeckWatcher : IDisposable
{
    private FileSystemWatcher? _fsw;
    private readonly Action<RecentEvent> _notify;
    private readonly Action<Action> _post;
    // Decks delivered from the preview room.
    private readonly System.Collections.Generic.HashSet<string> _delivered;
    // Files being added on this machine, so their filesystem events are logged quietly.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _addingHere = new(StringComparer.OrdinalIgnoreCase);

    private static string RecentPath => Path.Combine(ClientConfig.AppDataFolder, "recent.json");
    private static string DeliveredPath => Path.Combine(ClientConfig.AppDataFolder, "delivered.json");

    public ObservableCollection<RecentEvent> Recent { get; } = [];
    public bool IsFromPreview(string name) => _delivered.Contains(name);

    private void SetDelivered(string name, bool delivered)
    {
        // The file is only rewritten when the set actually changed.
        if (delivered ? _delivered.Add(name) : _delivered.Remove(name))
            try { JsonFile.Save(DeliveredPath, _delivered.ToList()); } catch { }
    }

    // Marks a file about to be added on this machine.
    public void ExpectLocalAdd(string name) => _addingHere[name] = 0;

    public DeckWatcher(Action<RecentEvent> notify, Action<Action> post)
    {
        _notify = notify;
        _post = post;
        _delivered = new System.Collections.Generic.HashSet<string>(
            JsonFile.Load<List<string>>(DeliveredPath), StringComparer.OrdinalIgnoreCase);
        // Only the newest 200 saved entries are loaded, matching the cap used when adding.
        foreach (var e in JsonFile.Load<List<RecentEvent>>(RecentPath).Take(200)) Recent.Add(e);
    }

    /// <summary>
    /// Calling again replaces the old watcher; a folder that does not exist leaves nothing watched.
    /// </summary>
    public void Watch(string folder)
    {
        _fsw?.Dispose();
        _fsw = null;
        if (!Directory.Exists(folder)) return;

        _fsw = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            // The default bursts with send-and-replace traffic on a busy day
            InternalBufferSize = 64 * 1024,
        };

        _fsw.Renamed += (_, e) =>
        {
            if (Ignore(e.Name)) return;
            // A partial file this machine added itself, renamed into place.
            if (e.OldName?.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase) == true
                && _addingHere.TryRemove(e.Name!, out var _))
            { Raise("Added in room", e.Name!, quiet: true); return; }
            // Deliveries arrive under a .sdmpart name and are renamed into place.
            if (e.OldName?.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase) == true)
            {
                bool folderDelivery = Directory.Exists(e.FullPath);
                // The delivered set is only changed on the UI thread, through the post action.
                _post(() => SetDelivered(e.Name!, true));
                // Folder deliveries keep their whole name; for files the extension is dropped
                // before the version check, e.g. "Intro_v3.pptx" gives "Intro_v3", which counts as
                // "Updated".
                string bare = folderDelivery ? e.Name! : Path.GetFileNameWithoutExtension(e.Name!);
                Raise(VersionRegex().IsMatch(bare) ? "Updated" : "Arrived",
                      folderDelivery ? e.Name + " (PNG slides)" : e.Name!);
            }
            else Raise("Renamed", e.Name!);
        };

        _fsw.Created += (_, e) =>
        {
            if (Ignore(e.Name)) return;
            // On macOS a deck may arrive as a folder of slide PNGs; system folders are skipped.
            if (Directory.Exists(e.FullPath))
            {
                if (OperatingSystem.IsMacOS() && !Protocol.IsSystemFolder(e.Name!))
                    Raise(VersionRegex().IsMatch(e.Name!) ? "Updated" : "Arrived", e.Name + " (PNG slides)");
                return;
            }
            // The entry is removed once it is seen, so a later copy with the same name is logged
            // normally.
            if (_addingHere.TryRemove(e.Name!, out var _))
            { Raise("Added in room", e.Name!, quiet: true); return; }
            Raise(VersionRegex().IsMatch(Path.GetFileNameWithoutExtension(e.Name!)) ? "Updated" : "Arrived", e.Name!);
        };

        _fsw.Deleted += async (_, e) =>
        {
            if (Ignore(e.Name)) return;
            string name = e.Name!;
            // Give a move into one of the subfolders time to land before looking.
            await Task.Delay(1500);
            _post(() => SetDelivered(name, false));
            // The check only runs after the delay, and a name without an extension is used as it
            // is; the subfolders are matched by prefix, so "Intro" also matches "Intro_v2.pptx".
            string stem = Path.HasExtension(name) ? Path.GetFileNameWithoutExtension(name) : name;
            // The subfolders are checked in a fixed order, and only a pull-back raises a pop-up.
            if (ExistsIn(folder, "_withdrawn", stem))
                Raise("Pulled back", name);
            else if (ExistsIn(folder, "_old", stem))
                Raise("Replaced", name, quiet: true);
            else if (ExistsIn(folder, "_removed", stem))
                Raise("Removed", name + " (moved to _removed)", quiet: true);
            else
                Raise("Removed", name, quiet: true);
        };

        _fsw.EnableRaisingEvents = true;
    }

    private static bool Ignore(string? name)
    {
        if (string.IsNullOrEmpty(name)) return true;
        if (name.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase)) return true;
        // Office lock files and our own test files are not decks
        if (name.StartsWith("~$")) return true;
        if (name.StartsWith("sdm-test-", StringComparison.OrdinalIgnoreCase)) return true;
        // Explorer's own folder files.
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool ExistsIn(string folder, string sub, string stem)
    {
        try
        {
            string dir = Path.Combine(folder, sub);
            // A missing or unreadable subfolder counts as not found.
            return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir, stem + "*").Any();
        }
        catch { return false; }
    }

    public void Add(string kind, string text)
    {
        // Newest entry first; the log is trimmed to 200 and saved after each add.
        Recent.Insert(0, new RecentEvent { Time = DateTime.Now, Kind = kind, FileName = text });
        while (Recent.Count > 200) Recent.RemoveAt(Recent.Count - 1);
        try { JsonFile.Save(RecentPath, Recent.ToList()); } catch { }
    }

    // Filesystem events arrive on a thread pool thread; the log is read by the UI.
    private void Raise(string kind, string file, bool quiet = false)
    {
        var ev = new RecentEvent { Time = DateTime.Now, Kind = kind, FileName = file };
        _post(() =>
        {
            Recent.Insert(0, ev);
            while (Recent.Count > 200) Recent.RemoveAt(Recent.Count - 1);
            try { JsonFile.Save(RecentPath, Recent.ToList()); } catch { }
            // Quiet events are logged without a pop-up.
            if (!quiet) _notify(ev);
        });
    }

    public void Reset()
    {
        // Reset stops watching and wipes the in-memory and saved logs; Watch has to be called
        // again afterwards.
        _fsw?.Dispose();
        _fsw = null;
        _delivered.Clear();
        _addingHere.Clear();
        Recent.Clear();
        try { File.Delete(RecentPath); } catch { }
        try { File.Delete(DeliveredPath); } catch { }
    }

    public void Dispose() => _fsw?.Dispose();

    // A "_v12"-style suffix at the end of a deck name marks an updated deck.
    [GeneratedRegex(@"_v\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRegex();
}
