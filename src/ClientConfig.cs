/*
 * Holds this client's settings, saved as client.json in a per-user application data folder. It
 * also works out the host name and share path that other machines use. The defaults give a new
 * ClientId, a four-digit pairing code, and a decks folder chosen per OS and by whether a fixed D:
 * drive is ready. App loads the settings at start and saves them after each change through Load
 * and Save.
 */
using System.IO;
using Sdm.Shared;

namespace SlideDeckRoomClient;

public sealed class ClientConfig
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
    public string RoomName { get; set; } = "";
    public string Role { get; set; } = "main";
    public bool IsBackup => RoomRoles.IsBackup(Role);
    public string DecksFolder { get; set; } = DefaultDecksFolder();
    public string ShareName { get; set; } = "Decks";
    public string AccountName { get; set; } = "deckshare";
    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so the code is 1000–9999, always four digits.
    /// </summary>
    public string PairCode { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000, 10000).ToString();
    /// <summary>
    /// Rules this client has enabled, kept across setup runs so removal can undo just these.
    /// </summary>
    public List<string> EnabledFirewallRules { get; set; } = new();
    public bool StartWithWindows { get; set; } = true;
    public bool SetupComplete { get; set; }
    public bool CreatedUser { get; set; }
    public bool MuteNotifications { get; set; }
    public bool TrayHintShown { get; set; }

    // Updates.
    public string? UpdateUrl { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }
    public string? PreviousWallpaper { get; set; }
    public string? PreviousWallpaperStyle { get; set; }
    public string? AppliedDesktopImage { get; set; }

    // Derived from what the OS already knows about this machine.
    public string SharePath => $"\\\\{ShareHost}\\{ShareName}";

    public static string ShareHost
        => OperatingSystem.IsMacOS()
            ? MacHostName() + ".local"
            : Environment.MachineName;

    private static string? _macHost;
    // `Environment.MachineName` reflects the Computer Name, which need not be the bare name the
    // mDNS record is published under, so the connect name comes from LocalHostName itself.
    private static string MacHostName()
    {
        // Cached after the first call, so later lookups don't start a process.
        if (_macHost != null) return _macHost;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/scutil", "--get LocalHostName")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // The output is read to the end before waiting, so the child can't stall on a full
            // pipe.
            string host = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(3000);
            // An empty answer falls through to the .NET name.
            if (host.Length > 0) return _macHost = host;
        }
        catch { /* Fall through to the .NET name. */ }
        // ".local" is stripped because ShareHost appends it. E.g. "Mac.local" becomes "Mac", which
        // ShareHost turns back into "Mac.local".
        return _macHost = Environment.MachineName.Replace(".local", "");
    }

    public static string AppDataFolder
        => OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                           "Library", "Application Support", "SlideDeckRoomClient")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "SlideDeckRoomClient");
    private static string ConfigPath => Path.Combine(AppDataFolder, "client.json");

    public static ClientConfig Load() => JsonFile.Load<ClientConfig>(ConfigPath);
    public void Save() => JsonFile.Save(ConfigPath, this);

    private static string DefaultDecksFolder()
    {
        if (OperatingSystem.IsMacOS()) return "/Users/Shared/Decks";
        try
        {
            var d = new DriveInfo("D");
            // D: is used only when it is ready and fixed, so removable, network and empty optical
            // drives fall back to C:.
            if (d.IsReady && d.DriveType == DriveType.Fixed) return @"D:\Decks";
        }
        catch { /* No D: drive */ }
        return @"C:\Decks";
    }
}
