using System.Net.Http.Json;

namespace Sdm.Shared;

public sealed class UpdateCheckResult
{
    public bool Available { get; set; }
    public string? Latest { get; set; }
    /// <summary>The file to download, relative to the update address.</summary>
    public string? File { get; set; }
    public string? Notes { get; set; }
    public string Summary { get; set; } = "";
    public string? Error { get; set; }
    public DateTime CheckedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// The update address serves one small manifest per component, &lt;address&gt;/&lt;component&gt;.json:
/// { "version": "1.2.0", "file": "roomclient-mac-1.2.0.zip", "notes": "…" }, and the files it names.
/// </summary>
public static class Updates
{
    public static readonly TimeSpan AutoInterval = TimeSpan.FromHours(4);

    sealed class Manifest
    {
        public string? Version { get; set; }
        public string? File { get; set; }
        public string? Notes { get; set; }
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static string Address(string url, string file) => url.TrimEnd('/') + "/" + Uri.EscapeDataString(file);

    /// <summary>Never throws: a missing address or a failed request is a result with Error.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(string? url, string component, string version)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new UpdateCheckResult { Error = "No update address is set.", Summary = "No update address is set." };
        try
        {
            var m = await Http.GetFromJsonAsync<Manifest>(Address(url, component + ".json"), Protocol.Json)
                    ?? throw new InvalidDataException("The update manifest is empty.");
            var latest = System.Version.Parse(m.Version ?? throw new InvalidDataException("The update manifest names no version."));
            var available = latest > System.Version.Parse(version) && !string.IsNullOrWhiteSpace(m.File);
            return new UpdateCheckResult
            {
                Available = available,
                Latest = m.Version,
                File = m.File,
                Notes = m.Notes,
                Summary = available ? $"Version {m.Version} is available." : "Up to date.",
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { Error = ex.Message, Summary = "Couldn't check for updates: " + ex.Message };
        }
    }

    /// <summary>Downloads the file into the folder, reporting percent; returns the local path.</summary>
    public static async Task<string> DownloadAsync(string? url, string file, string folder, IProgress<double>? progress)
    {
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("No update address is set.");
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, Path.GetFileName(file));
        using var response = await Http.GetAsync(Address(url, file), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using (var src = await response.Content.ReadAsStreamAsync())
        await using (var dst = File.Create(dest))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress?.Report(done * 100.0 / total.Value);
            }
        }
        progress?.Report(100);
        return dest;
    }

    public static string TempFolder(string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), name, "updates");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
