using System.Diagnostics;

namespace SlideDeckRoomClient.Mac;

/// <summary>The few macOS commands the client uses: open, and osascript for the desktop picture.</summary>
public static class MacSystem
{
    /// <summary>The .app the program runs from, or null when it runs outside a bundle.</summary>
    public static string? AppBundlePath
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            var i = dir.IndexOf(".app/", StringComparison.Ordinal);
            return i < 0 ? null : dir[..(i + 4)];
        }
    }

    /// <summary>Runs a program to its end, each argument passed whole.</summary>
    public static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string file, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are read while waiting, so a full pipe can't stall the program.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await stdout, await stderr);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }

    /// <summary>Opens a file with its default app, or a folder in Finder.</summary>
    public static void Open(string path) => _ = RunAsync("/usr/bin/open", [path]);

    /// <summary>The current desktop picture's path, or null.</summary>
    public static async Task<string?> GetWallpaperAsync()
    {
        var (code, stdout, _) = await RunAsync("/usr/bin/osascript",
            ["-e", "tell application \"System Events\" to get picture of current desktop"]);
        var path = stdout.Trim();
        return code == 0 && path.Length > 0 ? path : null;
    }

    /// <summary>Sets the picture on every desktop; null, or the error text.</summary>
    public static async Task<string?> SetWallpaperAsync(string path)
    {
        var (code, _, stderr) = await RunAsync("/usr/bin/osascript",
        [
            "-e", "on run argv",
            "-e", "  tell application \"System Events\" to set picture of every desktop to (item 1 of argv)",
            "-e", "end run",
            path,
        ]);
        return code == 0 ? null : (stderr.Trim().Length > 0 ? stderr.Trim() : $"osascript exit code {code}");
    }
}
