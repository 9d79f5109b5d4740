using Avalonia;
using Avalonia.Controls;

namespace SlideDeckRoomClient.Mac;

public static class Program
{
    /// <summary>A menu-bar app: it keeps running while its window is hidden, until Quit.</summary>
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
