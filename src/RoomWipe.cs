using System.Security.Cryptography;
using Sdm.Shared;

namespace SlideDeckRoomClient;

/// <summary>
/// Clearing the room down — asked for from the console, and usually what the
/// operator wants when they're moving the kit on: the room standing empty,
/// ready for the next one, rather than showing last night's decks on monday.
/// </summary>
public static class RoomWipe
{
    /// <summary>
    /// The request if there's one, but only while it's fresh. One left behind
    /// for days would otherwise empty the room the first time it's looked at —
    /// and a client that's down at that moment would apply one that's stale,
    /// which is what this guard is for. For the same reason it's deleted now
    /// rather than left to expire: once it's stopped being current it can't
    /// become current again.
    /// </summary>
    public static WipeRequest? Pending(ClientConfig c)
    {
        // With no folder configured, or a missing one, nothing is ever pending.
        if (string.IsNullOrWhiteSpace(c.DecksFolder) || !Directory.Exists(c.DecksFolder)) return null;
        var w = WipeRequest.Read(c.DecksFolder);
        if (w is null) return null;
        if (!w.IsCurrent)
        {
            // A failed delete is ignored, and the stale request is still not returned.
            try { File.Delete(WipeRequest.PathIn(c.DecksFolder)); } catch { }
            return null;
        }
        return w;
    }

    public sealed record Outcome(int Removed, List<string> Failed, bool SetupReset);

    /// <summary>
    /// Empties the folder and the working files a deck leaves behind, plus —
    /// when it's asked for or nothing is staged — the desktop copy, and the
    /// memory of what was staged when the desktop is to be restored.
    /// </summary>
    /// <remarks>
    /// Nothing here touches what's on screen: whatever's up goes on playing
    /// and its file simply goes when it goes — the same as anything else the
    /// operator removes.
    /// </remarks>
    public static Outcome Run(ClientConfig c, WipeRequest r, DeckWatcher watcher)
    {
        var folder = c.DecksFolder;
        // Items that couldn't be removed are listed in failed, and the wipe carries on regardless.
        var failed = WipeRequest.EmptyFolder(folder, out var removed);

        watcher.Reset();

        // Only the working files — the backup of the operator's own
        // wallpaper is something else, and deleting it would leave
        // "Restore the desktop" restoring nothing.
        var appData = ClientConfig.AppDataFolder;
        var places = new List<string> { "work" };
        // Keep the recovery copy while the desktop is still staged — it may
        // yet be needed, so it's left alone.
        if (r.RestoreDesktop || c.AppliedDesktopImage is null) places.Add("desktop");
        foreach (var place in places)
        {
            try
            {
                var work = Path.Combine(appData, place);
                // Each place is deleted on its own, so one failing doesn't stop the other.
                if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            }
            catch { }
        }
        // Clearing these leaves no record of a staged desktop or of the wallpaper to put back.
        if (r.RestoreDesktop)
        {
            c.AppliedDesktopImage = null;
            c.PreviousWallpaper = null;
            c.PreviousWallpaperStyle = null;
        }

        if (r.ResetSetup)
        {
            // Back to a fresh install: no room name, the default role, and a
            // new pairing code and client id so it isn't recognised as the
            // same room.
            c.RoomName = "";
            c.Role = "main";
            c.SetupComplete = false;
            c.ClientId = Guid.NewGuid().ToString("N");
            // The upper bound is exclusive, so the code is always four digits, 1000 to 9999.
            c.PairCode = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
        }
        // Saved before the request file is deleted. If saving throws, the request stays and will
        // be applied again on the next look while it's still current.
        c.Save();

        // Consumed, or the next look would empty the folder over again.
        try { File.Delete(WipeRequest.PathIn(folder)); } catch { }

        // Leave the folder showing nothing rather than a drawer nothing is in —
        // but only if that's all it is, never a stray file that didn't go.
        try
        {
            var reserved = Path.Combine(folder, ".sdm");
            if (Directory.Exists(reserved) && !Directory.EnumerateFileSystemEntries(reserved).Any())
                Directory.Delete(reserved);
        }
        catch { }

        watcher.Add("Wiped", $"Emptied by the preview room" +
            (string.IsNullOrWhiteSpace(r.EventName) ? "" : $" at the end of {r.EventName}")
            + (failed.Count > 0 ? $" ({failed.Count} item(s) couldn't be removed)" : ""));

        // SetupReset reports what was asked for, not a check of the saved settings.
        return new Outcome(removed, failed, r.ResetSetup);
    }
}
