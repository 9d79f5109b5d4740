/*
 * Works out whether PowerPoint is present and which version. On Windows it reads the App Paths
 * registry entry, the PowerPoint.Application COM registration and the executable's file version;
 * on macOS it reads the app bundle's Info.plist, or asks plutil. Current holds one result and runs
 * Detect again only once that result is more than a minute old; any other operating system is
 * reported as not installed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SlideDeckRoomClient;

/// <summary>Is PowerPoint installed on this room PC, and which version?</summary>
public sealed class PowerPointCheck
{
    /// <summary>Cached for a minute — this is asked every status poll.</summary>
    static PowerPointCheck? _cached;
    static DateTime _checkedAt;

    public bool Installed { get; private init; }
    /// <summary>eg 16.0.19425.20162</summary>
    public string? Version { get; private init; }
    /// <summary>
    /// On Windows this is the path of powerpnt.exe from App Paths; on macOS it is the .app bundle
    /// folder rather than an executable.
    /// </summary>
    public string? ExePath { get; private init; }

    public static PowerPointCheck Current
    {
        get
        {
            if (_cached is null || DateTime.Now - _checkedAt > TimeSpan.FromMinutes(1))
            {
                _cached = Detect();
                _checkedAt = DateTime.Now;
            }
            return _cached;
        }
    }

    /// <summary>eg "PowerPoint 16.0.18324 found" — or "PowerPoint not found".</summary>
    public string Describe()
        => Installed ? $"PowerPoint {Version} found".Replace("  ", " ") : "PowerPoint not found";

    static PowerPointCheck Detect()
    {
        if (OperatingSystem.IsMacOS()) return DetectMac();
        if (!OperatingSystem.IsWindows()) return new PowerPointCheck();
        try
        {
            string? exe = null;
            // Machine-wide registration is checked before per-user, and the first default value
            // that names an existing file wins.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\powerpnt.exe");
                // The default value may be quoted, so the quotes are trimmed both for the
                // existence check and for the stored path.
                if (key?.GetValue("") is string p && File.Exists(p.Trim('"'))) { exe = p.Trim('"'); break; }
            }
            // Because this is | rather than ||, the ProgID lookup runs even when the exe was
            // found, and a registered ProgID alone counts as installed while ExePath stays null.
            var installed = exe is not null | Type.GetTypeFromProgID("PowerPoint.Application") is not null;

            string? version = null;
            if (exe is not null)
            {
                try { version = FileVersionInfo.GetVersionInfo(exe).ProductVersion; } catch { }
            }
            if (version is null)
            {
                // eg PowerPoint.Application.16 -> 16.0
                using var key = Registry.ClassesRoot.OpenSubKey(@"PowerPoint.Application\CurVer");
                // A value without the prefix passes through Replace unchanged and still gets ".0"
                // appended.
                if (key?.GetValue("") is string ver) version = ver.Replace("PowerPoint.Application.", "") + ".0";
            }
            return new PowerPointCheck { Installed = installed, Version = version, ExePath = exe };
        }
        catch { return new PowerPointCheck(); }
    }

    /// <summary>
    /// On the Mac, PowerPoint is an .app bundle; its version is read from the
    /// bundle's Info.plist, falling back to plutil if that can't be parsed.
    /// </summary>
    static PowerPointCheck DetectMac()
    {
        // The system Applications folder is checked before the user's own, and the first bundle
        // found is reported installed even if no version can be read.
        foreach (var dir in new[] { "/Applications/Microsoft PowerPoint.app", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications", "Microsoft PowerPoint.app") })
        {
            if (!Directory.Exists(dir)) continue;
            string? version = null;
            try
            {
                // This is a text regex over an XML plist, so a binary plist won't match and falls
                // through to plutil.
                var m = Regex.Match(File.ReadAllText(Path.Combine(dir, "Contents", "Info.plist")),
                    @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>");
                if (m.Success) version = m.Groups[1].Value;
            }
            catch { }
            version ??= PlistVersion(Path.Combine(dir, "Contents", "Info.plist"));
            return new PowerPointCheck { Installed = true, Version = version, ExePath = dir };
        }
        return new PowerPointCheck();
    }

    internal static string? PlistVersion(string plist)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/plutil")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // Each argument is added separately, so a bundle path containing spaces needs no
            // quoting; "-o -" sends the raw value to standard output.
            foreach (var a in new[] { "-extract", "CFBundleShortVersionString", "raw", "-o", "-", plist }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // ReadToEnd returns only once plutil closes its output. If plutil still hasn't exited
            // after the wait, reading ExitCode throws and the catch yields null.
            var v = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(3000);
            return p.ExitCode == 0 && v.Length > 0 ? v : null;
        }
        catch { return null; }
    }
}
