using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sdm.Shared;
using Sdm.Shared.SyncCompare;

namespace SlideDeckRoomClient;

/// <summary>
/// The decks check behind "Refresh list": this folder against what the preview room expects and
/// against the room's other machine, and a request to the preview room to check the room.
/// </summary>
public static class SyncCheck
{
    /// <summary>
    /// Where the discovery request goes: the whole local network, or the address in
    /// SDM_DISCOVERY_ADDRESS (e.g. 127.0.0.1 to try the check on one machine).
    /// </summary>
    public static IPAddress DiscoveryAddress =>
        IPAddress.TryParse(Environment.GetEnvironmentVariable("SDM_DISCOVERY_ADDRESS"), out var a) ? a : IPAddress.Broadcast;

    public sealed record RemovableDeck(string FileName, bool IsFolder);

    public sealed class Report
    {
        public SyncManifest? Manifest { get; init; }
        public List<DeckDiff> PreviewDiffs { get; init; } = new();
        public string? PartnerName { get; init; }
        public string? PartnerError { get; init; }
        public List<DeckDiff> PartnerDiffs { get; init; } = new();
        public List<RemovableDeck> Removable { get; init; } = new();

        public string ToText(bool isBackup)
        {
            var other = RoomRoles.Label(isBackup ? RoomRoles.Main : RoomRoles.Backup).ToLowerInvariant();
            var sb = new StringBuilder();
            if (Manifest == null)
                sb.Append("The preview room hasn't said what this room should have yet. It has been asked to check this room.");
            else if (PreviewDiffs.Count == 0)
                sb.Append($"This folder has the {Manifest.Decks.Count} deck{(Manifest.Decks.Count == 1 ? "" : "s")} the preview room expects.");
            else
            {
                sb.Append("Against what the preview room expects:");
                foreach (var d in PreviewDiffs)
                    sb.Append("\n  ").Append(d.Name).Append(d.Kind switch
                    {
                        DiffKind.Missing => ": missing here (the preview room has been asked to put it back)",
                        DiffKind.Extra => ": not expected here",
                        _ => ": differs from the preview room's copy",
                    });
            }
            sb.Append("\n\n");
            if (PartnerError != null) sb.Append($"Couldn't compare with the {other}: {PartnerError}");
            else if (PartnerName == null) sb.Append($"This room has no {other} on the network.");
            else if (PartnerDiffs.Count == 0) sb.Append($"The {other} ({PartnerName}) has the same decks.");
            else
            {
                sb.Append($"Against the {other} ({PartnerName}):");
                foreach (var d in PartnerDiffs)
                    sb.Append("\n  ").Append(d.Name).Append(d.Kind switch
                    {
                        DiffKind.Missing => ": only on the " + other,
                        DiffKind.Extra => ": only on this machine",
                        _ => ": differs between the two",
                    });
            }
            return sb.ToString();
        }
    }

    public static async Task<Report> RunAsync(ClientConfig config, Action<string>? progress = null)
    {
        var folder = config.DecksFolder;
        // Carried on each status from now on, so the preview room checks this room and puts back
        // anything missing.
        RoomServices.RefreshRequestedAt = DateTime.UtcNow;

        progress?.Invoke("Reading the decks folder…");
        var here = Directory.Exists(folder) ? Protocol.ListDeckFolder(folder) : new List<RoomFile>();
        var manifest = Directory.Exists(folder) ? SyncManifest.Read(folder) : null;
        var previewDiffs = manifest == null ? new List<DeckDiff>() : DeckLists.Compare(here, manifest.Decks);

        progress?.Invoke($"Looking for the room's {RoomRoles.Label(config.IsBackup ? RoomRoles.Main : RoomRoles.Backup).ToLowerInvariant()}…");
        string? partnerName = null, partnerError = null;
        var partnerDiffs = new List<DeckDiff>();
        try
        {
            var partner = await FindPartnerAsync(config);
            if (partner is { } p)
            {
                partnerName = p.Announcement.MachineName;
                progress?.Invoke($"Comparing with {partnerName}…");
                var status = await GetStatusAsync(p.Address);
                partnerDiffs = DeckLists.Compare(here, status.Files);
            }
        }
        catch (Exception ex) { partnerError = ex.Message; }

        // What's here but not expected, never a deck added in this room.
        var removable = previewDiffs.Where(d => d.Kind == DiffKind.Extra)
            .Select(d => here.First(f => DeckLists.Key(f.Name).Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
            .Where(f => DeckInfo.Read(folder, f.Name)?.AddedInRoom != true)
            .Select(f => new RemovableDeck(f.Name, f.IsFolder))
            .ToList();

        return new Report
        {
            Manifest = manifest,
            PreviewDiffs = previewDiffs,
            PartnerName = partnerName,
            PartnerError = partnerError,
            PartnerDiffs = partnerDiffs,
            Removable = removable,
        };
    }

    /// <summary>The same room's machine in the other role, from the discovery replies; null when there is none.</summary>
    static async Task<(IPAddress Address, RoomAnnouncement Announcement)?> FindPartnerAsync(ClientConfig config)
    {
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var request = Encoding.UTF8.GetBytes("SDM-DISCOVER/1");
        await udp.SendAsync(request, request.Length, new IPEndPoint(DiscoveryAddress, 47810));
        var otherRole = config.IsBackup ? RoomRoles.Main : RoomRoles.Backup;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(cts.Token);
                RoomAnnouncement? a;
                try { a = JsonSerializer.Deserialize<RoomAnnouncement>(reply.Buffer, Protocol.Json); }
                catch (JsonException) { continue; }
                if (a != null && a.ClientId != config.ClientId && RoomRoles.Normalise(a.Role) == otherRole
                    && string.Equals(a.RoomName.Trim(), config.RoomName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (reply.RemoteEndPoint.Address, a);
            }
        }
        catch (OperationCanceledException) { return null; }
    }

    static async Task<RoomStatus> GetStatusAsync(IPAddress address)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var json = await http.GetStringAsync(new UriBuilder("http", address.ToString(), 47811, "status").Uri);
        return JsonSerializer.Deserialize<RoomStatus>(json, Protocol.Json) ?? throw new InvalidDataException("The other machine sent no status.");
    }

    /// <summary>Whether the preview room's manifest lists this deck.</summary>
    public static bool PreviewRoomExpects(string folder, RoomFile file)
        => SyncManifest.Read(folder)?.Decks.Any(d => DeckLists.Key(d.Name).Equals(DeckLists.Key(file.Name), StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Moves each deck into _removed, under a free name; returns one line per deck that couldn't be moved.
    /// </summary>
    public static List<string> Remove(string folder, List<(string Name, bool IsFolder)> decks)
    {
        var problems = new List<string>();
        var removed = Path.Combine(folder, "_removed");
        foreach (var (name, isFolder) in decks)
        {
            try
            {
                Directory.CreateDirectory(removed);
                var source = Path.Combine(folder, name);
                var dest = Path.Combine(removed, RoomAdd.UniqueName(removed, name));
                if (isFolder) Directory.Move(source, dest);
                else File.Move(source, dest);
            }
            catch (Exception ex) { problems.Add(name + ": " + ex.Message); }
        }
        return problems;
    }
}
