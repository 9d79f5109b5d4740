namespace Sdm.Shared.SyncCompare;

/// <summary>What the preview room expects in a room's decks folder: .sdm/manifest.json.</summary>
public sealed class SyncManifest
{
    public DateTime WrittenAt { get; set; }
    public List<RoomFile> Decks { get; set; } = new();

    public static string PathIn(string folder) => Path.Combine(folder, Protocol.Reserved, "manifest.json");

    public static SyncManifest? Read(string folder) => Conversion.ReadJson<SyncManifest>(PathIn(folder));
}

public enum DiffKind { Missing, Extra, Different }

/// <summary>One deck that two lists disagree on, by its visible name.</summary>
public sealed record DeckDiff(string Name, DiffKind Kind, bool IsFolder);

public static class DeckLists
{
    /// <summary>A used deck is the same deck as its visible name.</summary>
    public static string Key(string name) => DeckInfo.IsHidden(name) ? name[1..] : name;

    /// <summary>
    /// Missing: in <paramref name="other"/> but not here; Extra: here but not there; Different: in
    /// both with another kind, size or slide count.
    /// </summary>
    public static List<DeckDiff> Compare(IEnumerable<RoomFile> here, IEnumerable<RoomFile> other)
    {
        var mine = ByKey(here);
        var theirs = ByKey(other);
        var diffs = new List<DeckDiff>();
        foreach (var (key, f) in theirs)
        {
            if (!mine.TryGetValue(key, out var m)) diffs.Add(new DeckDiff(key, DiffKind.Missing, f.IsFolder));
            else if (m.IsFolder != f.IsFolder || m.Size != f.Size || (f.IsFolder && m.FileCount != f.FileCount))
                diffs.Add(new DeckDiff(key, DiffKind.Different, f.IsFolder));
        }
        foreach (var (key, m) in mine)
            if (!theirs.ContainsKey(key)) diffs.Add(new DeckDiff(key, DiffKind.Extra, m.IsFolder));
        return diffs.OrderBy(d => d.Kind).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static Dictionary<string, RoomFile> ByKey(IEnumerable<RoomFile> files)
    {
        var map = new Dictionary<string, RoomFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files.Where(f => !Protocol.IsSystemFolder(f.Name))) map[Key(f.Name)] = f;
        return map;
    }
}
