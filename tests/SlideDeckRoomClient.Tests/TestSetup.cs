using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using SlideDeckRoomClient.Mac;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(SlideDeckRoomClient.Tests.TestSetup))]

namespace SlideDeckRoomClient.Tests;

/// <summary>
/// Every test runs on temporary folders: the client's settings and logs (AppDataFolder follows
/// XDG_DATA_HOME here), the home folder and the macOS stand-ins' state. Discovery stays on loopback.
/// </summary>
public static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sdm-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers only with folders that exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("MACOS_STUB_STATE", Path.Combine(Root, "stubs"));
        Environment.SetEnvironmentVariable("SDM_DISCOVERY_ADDRESS", "127.0.0.1");
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string NewFolder(string name = "decks")
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Waits for a condition, running the UI thread's jobs when there is one.</summary>
    public static bool Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }
}
