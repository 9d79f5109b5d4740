using System.Diagnostics;

namespace SlideDeckRoomClient.Mac;

/// <summary>Puts a downloaded update in place of the running app once it has quit, then reopens it.</summary>
public static class MacUpdate
{
    /// <summary>
    /// Starts an installer that waits for this process to exit, replaces the .app with the one in
    /// the download (a zipped .app, or an .app itself) and opens it again.
    /// </summary>
    public static async Task InstallAsync(string downloaded)
    {
        var bundle = MacSystem.AppBundlePath
            ?? throw new InvalidOperationException("This copy of the Room Client isn't running from an app bundle, so it can't update itself. Install the update by hand: " + downloaded);
        var script = Path.Combine(Path.GetDirectoryName(downloaded)!, "install-update.sh");
        await File.WriteAllTextAsync(script, """
            #!/bin/bash
            PID="$1"; NEW="$2"; APP="$3"
            while kill -0 "$PID" 2>/dev/null; do sleep 0.5; done
            WORK=$(mktemp -d)
            case "$NEW" in
              *.zip) /usr/bin/ditto -x -k "$NEW" "$WORK" || exit 1 ;;
              *) cp -R "$NEW" "$WORK/" || exit 1 ;;
            esac
            SRC=$(find "$WORK" -maxdepth 1 -name '*.app' | head -1)
            [ -n "$SRC" ] || exit 1
            rm -rf "$APP.old" && mv "$APP" "$APP.old" && mv "$SRC" "$APP" && rm -rf "$APP.old" "$WORK"
            /usr/bin/open "$APP"
            """.Replace("\r\n", "\n"));
        var psi = new ProcessStartInfo("/bin/bash") { UseShellExecute = false };
        foreach (var a in new[] { script, Environment.ProcessId.ToString(), downloaded, bundle }) psi.ArgumentList.Add(a);
        Process.Start(psi);
    }
}
