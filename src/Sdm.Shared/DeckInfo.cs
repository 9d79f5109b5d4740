namespace Sdm.Shared;

/// <summary>A deck's description, kept as .sdm/&lt;name&gt;.json beside it.</summary>
public sealed class DeckInfo
{
    public string Name { get; set; } = "";
    /// <summary>The speaker's own file name, when the deck is kept under another.</summary>
    public string? OriginalName { get; set; }
    public bool AddedInRoom { get; set; }
    public DateTime? AddedAt { get; set; }
    public string? AddedOn { get; set; }
    public string? AddedRole { get; set; }
    public string? SentBy { get; set; }
    public DateTime? SentAt { get; set; }
    public string? Note { get; set; }
    public string? Media { get; set; }

    public static string PathFor(string folder, string name) => Path.Combine(folder, Protocol.Reserved, name + ".json");

    public static void Write(string folder, DeckInfo info) => JsonFile.Save(PathFor(folder, info.Name), info);

    public static DeckInfo? Read(string folder, string name)
        => Conversion.ReadJson<DeckInfo>(PathFor(folder, name));

    /// <summary>A used deck keeps its place in the folder under its name with a leading dot.</summary>
    public static bool IsHidden(string name) => name.Length > 1 && name[0] == '.' && !Protocol.IsSystemFolder(name);
}

/// <summary>Decks marked as used: renamed to their hidden name, with the time in .sdm/used.json.</summary>
public static class UsedDecks
{
    static string TimesPath(string folder) => Path.Combine(folder, Protocol.Reserved, "used.json");

    public static Dictionary<string, DateTime> Times(string folder)
        => JsonFile.Load<Dictionary<string, DateTime>>(TimesPath(folder));

    public static void Mark(string folder, IEnumerable<RoomFile> decks)
    {
        var times = Times(folder);
        foreach (var deck in decks)
        {
            if (DeckInfo.IsHidden(deck.Name)) continue;
            Move(folder, deck.Name, "." + deck.Name);
            times["." + deck.Name] = DateTime.UtcNow;
        }
        JsonFile.Save(TimesPath(folder), times);
    }

    public static void Return(string folder, IEnumerable<string> names)
    {
        var times = Times(folder);
        foreach (var name in names.Where(DeckInfo.IsHidden))
        {
            Move(folder, name, name[1..]);
            times.Remove(name);
        }
        JsonFile.Save(TimesPath(folder), times);
    }

    /// <summary>Moves the deck and its description; throws when the deck can't be moved.</summary>
    static void Move(string folder, string from, string to)
    {
        var source = Path.Combine(folder, from);
        var dest = Path.Combine(folder, to);
        if (Directory.Exists(source)) Directory.Move(source, dest);
        else File.Move(source, dest);
        var info = DeckInfo.Read(folder, from);
        if (info == null) return;
        info.Name = to;
        DeckInfo.Write(folder, info);
        File.Delete(DeckInfo.PathFor(folder, from));
    }
}
