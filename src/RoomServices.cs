/*
 * Makes this machine findable and readable by the console. A UDP listener on port 47810 answers a
 * discovery datagram with a JSON announcement, and a minimal HTTP listener on TCP 47811 returns
 * JSON status or the announcement. Start binds both sockets and launches one background loop for
 * each; a bind failure is recorded in DiscoveryError or StatusError instead of being thrown.
 * Announcement and status are built afresh on every request from the config delegate, so config
 * changes show without a restart. Dispose cancels the shared token and closes both sockets, which
 * ends the loops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sdm.Shared;

namespace SlideDeckRoomClient;

/// <summary>
/// The two things that let the main console see this PC:
/// <list type="bullet">
/// <item>a UDP socket that answers "who's out here?" with this room's details;</item>
/// <item>a tiny HTTP server that serves this room's current status to the console.</item>
/// </list>
/// Both are best-effort — a failure to start is recorded, not thrown.
/// </summary>
public sealed class RoomServices : IDisposable
{
    readonly Func<ClientConfig> _config;
    UdpClient? _udp;
    TcpListener? _tcp;
    /// <summary>
    /// A single token is shared by both loops and is cancelled only in Dispose.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    public string? DiscoveryError { get; private set; }
    public string? StatusError { get; private set; }

    public static string Version => typeof(RoomServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public RoomServices(Func<ClientConfig> config) => _config = config;

    public void Start()
    {
        try
        {
            _udp = new UdpClient();
            // ReuseAddress is set before Bind, which lets the bind succeed where another socket
            // already holds the port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 47810));
            // The loop is started only after a successful bind, so DiscoveryLoop can rely on _udp
            // being bound.
            Task.Run(() => DiscoveryLoop(_cts.Token));
        }
        catch (Exception ex) { DiscoveryError = $"Couldn't listen for discovery on UDP 47810: {ex.Message}"; }

        try
        {
            _tcp = new TcpListener(IPAddress.Any, 47811);
            _tcp.Start();
            Task.Run(() => StatusLoop(_cts.Token));
        }
        catch (Exception ex) { StatusError = $"Couldn't open the status port TCP 47811: {ex.Message}"; }
    }

    public RoomAnnouncement BuildAnnouncement()
    {
        var cfg = _config();
        return new RoomAnnouncement
        {
            ClientId = cfg.ClientId,
            RoomName = cfg.RoomName,
            Role = RoomRoles.Normalise(cfg.Role),
            MachineName = Environment.MachineName,
            SharePath = cfg.SharePath,
            PairCode = cfg.PairCode,
            Version = Version,
            SetupComplete = cfg.SetupComplete,
            PowerPoint = PowerPointCheck.Current.Installed,
            PowerPointVersion = PowerPointCheck.Current.Version,
            Platform = Platform,
        };
    }

    /// <summary>What this PC is — the console shows it. eg "Windows" or "macOS".</summary>
    public static string Platform => OperatingSystem.IsMacOS() ? "macOS" : "Windows";

    /// <summary>
    /// Conversions in progress right now, for the room monitor to show.
    /// It rides on each status fetch and isn't stored.
    /// </summary>
    public static List<string>? Converts { get; set; }

    /// <summary>
    /// Set when the operator hits Refresh — carried on each status.
    /// </summary>
    public static DateTime? RefreshRequestedAt { get; set; }

    public RoomStatus BuildStatus()
    {
        var cfg = _config();
        var status = new RoomStatus
        {
            ClientId = cfg.ClientId,
            RoomName = cfg.RoomName,
            Role = RoomRoles.Normalise(cfg.Role),
            MachineName = Environment.MachineName,
            SharePath = cfg.SharePath,
            DecksFolder = cfg.DecksFolder,
            SetupComplete = cfg.SetupComplete,
            Version = Version,
            PowerPoint = PowerPointCheck.Current.Installed,
            PowerPointVersion = PowerPointCheck.Current.Version,
            Platform = Platform,
            Keynote = OperatingSystem.IsMacOS() && Directory.Exists("/Applications/Keynote.app"),
            Converts = Converts,
            RefreshRequestedAt = RefreshRequestedAt,
        };
        try
        {
            // The drive is taken from the root of the decks folder's full path, so D:\Decks gives
            // D:\; a relative folder is first resolved against the current directory.
            var root = Path.GetPathRoot(Path.GetFullPath(cfg.DecksFolder));
            if (root is not null)
            {
                var drive = new DriveInfo(root);
                status.FreeBytes = drive.AvailableFreeSpace;
                status.TotalBytes = drive.TotalSize;
            }
            // Files are listed only when the folder exists. Any exception in this block keeps
            // whatever was already filled in and skips the rest, so the request itself still
            // succeeds.
            if (Directory.Exists(cfg.DecksFolder))
                status.Files = Protocol.ListDeckFolder(cfg.DecksFolder);
        }
        catch { }
        return status;
    }

    /// <summary>
    /// Cancellation or a disposed socket ends the loop; any other error, such as a failed send,
    /// pauses for 200 ms and then carries on.
    /// </summary>
    async Task DiscoveryLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _udp is not null)
        {
            try
            {
                var result = await _udp.ReceiveAsync(ct);
                var text = Encoding.UTF8.GetString(result.Buffer).Trim();
                // Only an exact match after trimming whitespace gets a reply; any other datagram
                // is dropped without an answer.
                if (text != "SDM-DISCOVER/1") continue;

                var reply = JsonSerializer.SerializeToUtf8Bytes(BuildAnnouncement(), Protocol.Json);
                // The reply goes back to the sender's own address and port, so the asker doesn't
                // have to listen on 47810.
                await _udp.SendAsync(reply, reply.Length, result.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { await Task.Delay(200); }
        }
    }

    async Task StatusLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _tcp is not null)
        {
            TcpClient client;
            try { client = await _tcp.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }
            // Each connection is handled on its own task and not awaited, so a slow client can't
            // hold up the next accept.
            _ = Task.Run(() => HandleHttp(client));
        }
    }

    /// <summary>
    /// Only two things are ever asked of this port, so the server looks at
    /// nothing more than the request's method and path to decide what to say.
    /// </summary>
    async Task HandleHttp(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 3000;
                using var stream = client.GetStream();
                var buffer = new byte[4096];
                // There is only one read of up to 4096 bytes, bounded at three seconds; only the
                // request line is used and the rest of a longer request is never read.
                var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
                var firstLine = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');
                // Empty input or a request line with no path splits into fewer than two parts,
                // which sends it to the 404 branch.
                var path = firstLine.Length >= 2 ? firstLine[1] : "/";

                string json;
                string response = "200 OK";
                // StartsWith lets /status?x=1 or /status/ through as well; other methods, such as
                // POST, get the 404.
                if (firstLine.Length >= 2 && firstLine[0] == "GET" && path.StartsWith("/status"))
                    json = JsonSerializer.Serialize(BuildStatus(), Protocol.Json);
                else if (firstLine.Length >= 2 && firstLine[0] == "GET" && path == "/")
                    json = JsonSerializer.Serialize(BuildAnnouncement(), Protocol.Json); // Handy for a browser check.
                else
                {
                    json = "{\"error\":\"not found\"}";
                    response = "404 Not Found";
                }

                var body = Encoding.UTF8.GetBytes(json);
                // Content-Length is the body's UTF-8 byte count, not its character count, and
                // Connection: close matches the client being disposed once the body is written.
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {response}\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {body.Length}\r\n" +
                    "Connection: close\r\n\r\n");
                await stream.WriteAsync(header);
                await stream.WriteAsync(body);
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // The token is cancelled first so the loops see it; disposing the UDP client and stopping
        // the listener then abort any receive or accept still pending.
        _cts.Cancel();
        try { _udp?.Dispose(); } catch { }
        try { _tcp?.Stop(); } catch { }
    }
}
