using System.Diagnostics;

namespace SlideDeckRoomClient;

/// <summary>
/// Self-update on Windows: the running program is renamed aside (Windows allows that), the
/// downloaded one takes its place and is started; the next start removes what was left aside.
/// </summary>
public static class WindowsSelfUpdate
{
    static string Program => Environment.ProcessPath!;
    static string LeftAside => Program + ".old";

    /// <summary>Finishes an update on the start after it: removes the old program left beside this one.</summary>
    public static void HandleStartup(string[] args)
    {
        // The old copy may still be exiting (its file can't be deleted while it runs, and it holds the
        // single-instance mutex), so the delete is tried for up to 15 seconds.
        for (int i = 0; i < 60 && File.Exists(LeftAside); i++)
        {
            try { File.Delete(LeftAside); }
            catch { Thread.Sleep(250); }
        }
    }

    /// <summary>Puts the downloaded program in place of this one and starts it; the caller then exits.</summary>
    public static void Install(string downloaded)
    {
        if (!downloaded.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The update isn't a program file: " + Path.GetFileName(downloaded));
        if (File.Exists(LeftAside)) File.Delete(LeftAside);
        File.Move(Program, LeftAside);
        try { File.Copy(downloaded, Program); }
        catch
        {
            // Put the running program back, so the next start isn't left without one.
            File.Move(LeftAside, Program);
            throw;
        }
        Process.Start(new ProcessStartInfo(Program, "--minimized") { UseShellExecute = false });
    }
}
