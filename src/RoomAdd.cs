using Sdm.Shared;

namespace SlideDeckRoomClient;

/// <summary>
/// Bringing a deck straight into "Recent" — for when the one that's needed
/// hasn't been sent for a round, so there's no lead time to do it any other way.
/// </summary>
/// <remarks>
/// Three things keep this safe:
///   - it lands in the decks folder, where the watcher already looks, so it
///     slots into Recent, plays and goes to sleep exactly like a sent deck —
///     one code path for both;
///   - it's copied whole before it's renamed, so nothing that's watching the
///     folder ever sees a part-written file; and
///   - it always gets a name that isn't taken, so it can never be added over
///     something that's already there.
/// </remarks>
public static class RoomAdd
{
    /// <summary>What the client accepts — anything else it can't do anything with.</summary>
    public static readonly string[] Extensions =
    {
        ".pptx", ".ppt", ".ppsx", ".pps", ".pptm", ".ppsm", ".potx",
        ".pdf", ".key",
        ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv",
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff",
    };

    /// <summary>
    /// The extension match ignores case, so ".PPTX" counts. A directory with a deck-like name is
    /// refused.
    /// </summary>
    public static bool IsDeck(string path)
        => File.Exists(path) && Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name to keep: the file's own, unless something's already there, in
    /// which case a number is appended — the same way Windows names a copy.
    /// </summary>
    public static string UniqueName(string folder, string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var name = fileName;
        // Counting starts at 2, so a taken "Talk.pptx" becomes "Talk (2).pptx", then "Talk
        // (3).pptx". A directory holding the name counts as taken.
        for (int i = 2; File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)); i++)
            name = $"{stem} ({i}){ext}";
        return name;
    }

    /// <summary>
    /// Copies <paramref name="source"/> into the decks folder. It arrives under
    /// a name nothing looks at until the copy's finished, and
    /// <paramref name="beforeRename"/> runs in between — so anything recorded
    /// against the name is in place before the watcher can see the deck.
    /// </summary>
    public static string Add(string folder, string source, string role, Action<string>? beforeRename = null)
    {
        if (!Directory.Exists(folder)) throw new IOException($"The decks folder {folder} doesn't exist.");

        // Refuse a file that's already in the decks folder — copying it
        // over itself is the same file.
        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(source))?.TrimEnd(Path.DirectorySeparatorChar),
                          Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                          OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException($"{Path.GetFileName(source)} is already in the decks folder.");

        var name = UniqueName(folder, Path.GetFileName(source));
        var dest = Path.Combine(folder, name);
        // For example "Talk (2).pptx.sdmpart". Its extension is not in Extensions, so IsDeck
        // rejects it while it is being built.
        var building = dest + ".sdmpart";
        try
        {
            // The destination is opened with FileShare.None, so nothing else can open the part
            // file mid-copy. Both streams close before the length check below.
            using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var dst = new FileStream(building, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                src.CopyTo(dst, 1 << 20);

            // The sizes are compared only after both streams have closed, so the part file's
            // length is final.
            if (new FileInfo(building).Length != new FileInfo(source).Length)
                throw new IOException("The copy is incomplete.");

            // Describe it while still under the name the watcher ignores, so it
            // appears already in the right row rather than jumping there later.
            DeckInfo.Write(folder, new DeckInfo
            {
                Name = name,
                OriginalName = name == Path.GetFileName(source) ? null : Path.GetFileName(source),
                AddedInRoom = true,
                AddedAt = DateTime.Now,
                AddedOn = Environment.MachineName,
                AddedRole = RoomRoles.Normalise(role),
                SentBy = "Added in room",
                SentAt = DateTime.Now,
            });
            // The callback gets the final name, not the part name. If it throws, the part file is
            // deleted and the exception propagates.
            beforeRename?.Invoke(name);
            // File.Move does not overwrite, so if the final name was taken meanwhile it throws and
            // the catch removes the part file.
            File.Move(building, dest);
            return name;
        }
        catch
        {
            // A failed cleanup is swallowed so that the original exception is the one rethrown.
            try { File.Delete(building); } catch { }
            throw;
        }
    }
}
