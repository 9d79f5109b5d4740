/*
 * Tracks update checks and downloads for one named component. Tick is the timed entry point and
 * starts CheckAsync only when checks are on, nothing is running and the interval has passed.
 * CheckAsync stores the result and the check time in the config. DownloadAsync fetches the file
 * named by that last result. Every state change raises Changed through the posting callback, so
 * listeners run on the UI thread.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Sdm.Shared;

namespace SlideDeckRoomClient;

public sealed class ClientUpdater(Func<ClientConfig> config, Action<Action> post, string component)
{
    private readonly Func<ClientConfig> _config = config;
    /// <summary>
    /// App passes a dispatcher BeginInvoke, so Changed handlers can touch the window.
    /// </summary>
    private readonly Action<Action> _post = post;
    public string Component { get; } = component;

    public event Action? Changed;

    public UpdateCheckResult? Last { get; private set; }
    public bool Busy { get; private set; }
    public string Activity { get; private set; } = "";
    public bool Available => Last is { Available: true };

    public void Tick()
    {
        var c = _config();
        if (!c.CheckForUpdates || Busy) return;
        // E.g. with a last check at 09:00 and an interval of one day, ticks before 09:00 the next
        // day return here.
        if (c.LastUpdateCheck is { } last && DateTime.Now - last < Updates.AutoInterval) return;
        // Started without awaiting. CheckAsync reports its progress through Changed.
        _ = CheckAsync();
    }

    public async Task CheckAsync()
    {
        // Busy is set before the first await, so a second call made meanwhile returns here.
        if (Busy) return;
        Set(true, "Checking for updates…");
        var c = _config();
        var result = await Updates.CheckAsync(c.UpdateUrl, Component, RoomServices.Version);
        // The time is stored for whatever result came back. A failure to save is ignored, so the
        // check still counts.
        c.LastUpdateCheck = DateTime.Now;
        try { c.Save(); } catch { }
        Last = result;
        Set(false, "");
    }

    // Returns the file to install next to the running program.
    public async Task<string> DownloadAsync()
    {
        // Needs a previous check that found a file.
        var file = Last?.File ?? throw new InvalidOperationException("Check for updates first.");
        Set(true, "Downloading…");
        try
        {
            var progress = new Progress<double>(p =>
            {
                Activity = $"Downloading… {p:0}%";
                _post(() => Changed?.Invoke());
            });
            return await Updates.DownloadAsync(_config().UpdateUrl, file, Updates.TempFolder("SlideDeckRoomClient"), progress);
        }
        finally { Set(false, ""); }
    }

    /// <summary>
    /// Order of precedence: the current activity, then the last result (with its time when it has
    /// no error), then the saved check time, then "Not checked yet."
    /// </summary>
    public string StatusText => Busy ? Activity
        : Last != null ? Last.Summary + (Last.Error == null ? $" Checked {Last.CheckedAt:HH:mm}." : "")
        : _config().LastUpdateCheck is { } t ? $"Last checked {t:ddd d MMM HH:mm}."
        : "Not checked yet.";

    void Set(bool busy, string activity)
    {
        Busy = busy;
        Activity = activity;
        _post(() => Changed?.Invoke());
    }
}
