using System.Text.Json.Serialization;

namespace Sdm.Shared;

/// <summary>The preview room's request to empty the room at the end of an event: .sdm/wipe.json.</summary>
public sealed class WipeRequest
{
    /// <summary>A request older than this is stale and is never carried out.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

    public DateTime RequestedAt { get; set; }
    public string? EventName { get; set; }
    public bool RestoreDesktop { get; set; }
    public bool ResetSetup { get; set; }

    [JsonIgnore]
    public bool IsCurrent => (DateTime.UtcNow - RequestedAt.ToUniversalTime()).Duration() < MaxAge;

    public static string PathIn(string folder) => Path.Combine(folder, Protocol.Reserved, "wipe.json");

    public static WipeRequest? Read(string folder) => Conversion.ReadJson<WipeRequest>(PathIn(folder));

    /// <summary>
    /// Removes everything in the folder but the request itself; returns the names that couldn't go.
    /// <paramref name="removed"/> counts the decks and folders removed from the top of the folder.
    /// </summary>
    public static List<string> EmptyFolder(string folder, out int removed)
    {
        removed = 0;
        var failed = new List<string>();
        var request = Path.GetFullPath(PathIn(folder));
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            if (entry.Name == Protocol.Reserved && entry is DirectoryInfo reserved)
            {
                foreach (var inner in reserved.EnumerateFileSystemInfos())
                    if (inner.FullName != request && !Delete(inner)) failed.Add(Path.Combine(entry.Name, inner.Name));
                continue;
            }
            if (Delete(entry)) removed++;
            else failed.Add(entry.Name);
        }
        return failed;
    }

    static bool Delete(FileSystemInfo entry)
    {
        try
        {
            if (entry is DirectoryInfo dir) dir.Delete(recursive: true);
            else entry.Delete();
            return true;
        }
        catch { return false; }
    }
}

/// <summary>The event's desktop image: .sdm/desktop.json, naming an image beside it in .sdm.</summary>
public sealed class DesktopImageInfo
{
    public string FileName { get; set; } = "";
    public DateTime SetAt { get; set; }
    public string? EventName { get; set; }

    public static DesktopImageInfo? Read(string folder)
        => Conversion.ReadJson<DesktopImageInfo>(Path.Combine(folder, Protocol.Reserved, "desktop.json"));

    /// <summary>Null when the image isn't there.</summary>
    public string? ImagePath(string folder)
    {
        var name = Path.GetFileName(FileName);
        if (name.Length == 0) return null;
        var path = Path.Combine(folder, Protocol.Reserved, name);
        return File.Exists(path) ? path : null;
    }
}

/// <summary>Keynote conversions: the files of one request in .sdm/convert, by id.</summary>
public static class Conversion
{
    public static string FolderIn(string folder) => Path.Combine(folder, Protocol.Reserved, "convert");
    public static string RequestPath(string folder, string id) => Path.Combine(FolderIn(folder), id + ".request.json");
    public static string SourcePath(string folder, string id) => Path.Combine(FolderIn(folder), id + ".key");
    public static string OutputPath(string folder, string id) => Path.Combine(FolderIn(folder), id + ".pptx");
    public static string WorkingPath(string folder, string id) => Path.Combine(FolderIn(folder), id + ".working");
    public static string ResultPath(string folder, string id) => Path.Combine(FolderIn(folder), id + ".result.json");

    /// <summary>Null when the file is missing or can't be read.</summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Protocol.Json) : null; }
        catch { return null; }
    }

    public static void WriteJson<T>(string path, T value) => JsonFile.Save(path, value);
}

public sealed class ConversionRequest
{
    public string? Name { get; set; }
}

public sealed class ConversionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? AppVersion { get; set; }
    public DateTime FinishedAt { get; set; }
}
