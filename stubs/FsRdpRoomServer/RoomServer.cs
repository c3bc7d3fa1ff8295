// Stand-in for the FSRdp room server: rooms with an optional PIN and a capacity, joined over TCP on
// the main port, audio over UDP on the media port, both on loopback only.
//
// Join: the client sends one JSON line {"name","room","pin"}; the server answers "OK <token>" (32 hex
// digits) or "REJECT <ACTION> <message>" and closes. After OK the connection stays open for as long as
// the party is in the room; closing it from either side ends the membership.
// Media: a datagram from a party is its 16-byte token plus 160 16-bit little-endian samples (20 ms at
// 8 kHz). Each one is kept as that party's latest frame for every other party in the room, and the
// sender gets back, as 160 samples, the mix of the other parties' latest frames that came since its
// previous datagram (nothing when none came).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FsRdpClient.Core.Rooms;

namespace FsRdpRoomServer;

public sealed record RoomSpec(string Id, string? Pin, int Capacity);

public sealed class RoomServer : IAsyncDisposable
{
    private const int TokenBytes = 16;
    private const int FrameSamples = 160;

    private readonly Dictionary<string, RoomSpec> _rooms;
    private readonly Dictionary<string, Party> _parties = new();
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TcpListener _listener;
    private readonly UdpClient _media;
    private readonly Action<string> _log;
    private readonly Task _loops;

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port (see MainPort, MediaPort).</summary>
    public RoomServer(IEnumerable<RoomSpec> rooms, int mainPort, int mediaPort, Action<string>? log = null)
    {
        _rooms = rooms.ToDictionary(room => room.Id);
        _log = log ?? (_ => { });
        _listener = new TcpListener(IPAddress.Loopback, mainPort);
        _listener.Start();
        _media = new UdpClient(new IPEndPoint(IPAddress.Loopback, mediaPort));
        _loops = Task.WhenAll(AcceptAsync(), RelayMediaAsync());
    }

    public int MainPort => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public int MediaPort => ((IPEndPoint)_media.Client.LocalEndPoint!).Port;

    private sealed class Party(string name, string roomId, TcpClient connection)
    {
        public string Name { get; } = name;
        public string RoomId { get; } = roomId;
        public TcpClient Connection { get; } = connection;
        public Dictionary<Party, short[]> Inbox { get; } = new();
    }

    private sealed record JoinRequest(string? Name, string? Room, string? Pin);

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient connection;
            try
            {
                connection = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = ServeAsync(connection);
        }
    }

    private async Task ServeAsync(TcpClient connection)
    {
        using var _ = connection;
        var stream = connection.GetStream();
        JoinRequest? request;
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var line = await reader.ReadLineAsync(timeout.Token);
            request = line is null ? null : JsonSerializer.Deserialize<JoinRequest>(line, JsonSerializerOptions.Web);
        }
        catch (Exception exception) when (exception is IOException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            return;
        }

        if (request is null) return;
        var name = string.IsNullOrWhiteSpace(request.Name) ? "?" : request.Name.Trim();
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(TokenBytes));
        Party? party = null;
        string answer;
        lock (_sync)
        {
            RoomSpec? room = null;
            if (!RoomIdText.TryNormalize(request.Room, out var roomId) || !_rooms.TryGetValue(roomId, out room))
                answer = "REJECT ROOM_UNAVAILABLE Diesen Raum gibt es nicht.";
            else if (room.Pin is not null && string.IsNullOrEmpty(request.Pin))
                answer = "REJECT ROOM_PIN_REQUIRED Der Raum ist mit einer PIN geschützt.";
            else if (room.Pin is not null && request.Pin != room.Pin)
                answer = "REJECT ROOM_PIN_INVALID Die PIN ist falsch.";
            else if (_parties.Values.Count(p => p.RoomId == room.Id) >= room.Capacity)
                answer = "REJECT CAPACITY_ERROR Der Raum ist voll.";
            else
            {
                party = new Party(name, room.Id, connection);
                _parties[token] = party;
                answer = "OK " + token;
            }
        }

        _log($"{name} → Raum {request.Room}: {(party is null ? answer.Split(' ')[1] : "OK")}");
        try
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(answer + "\n"), _stop.Token);
            if (party is null) return;
            var buffer = new byte[256];
            while (await stream.ReadAsync(buffer, _stop.Token) > 0)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            if (party is not null)
            {
                lock (_sync)
                {
                    _parties.Remove(token);
                    foreach (var other in _parties.Values) other.Inbox.Remove(party);
                }

                _log($"{name} hat Raum {party.RoomId} verlassen.");
            }
        }
    }

    private async Task RelayMediaAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await _media.ReceiveAsync(_stop.Token);
            }
            catch (SocketException)
            {
                continue;
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }

            var data = received.Buffer;
            if (data.Length != TokenBytes + 2 * FrameSamples) continue;
            var frame = new short[FrameSamples];
            for (var i = 0; i < FrameSamples; i++)
                frame[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(TokenBytes + 2 * i));

            int[]? mix = null;
            lock (_sync)
            {
                if (!_parties.TryGetValue(Convert.ToHexString(data, 0, TokenBytes), out var party)) continue;
                foreach (var other in _parties.Values)
                {
                    if (other != party && other.RoomId == party.RoomId) other.Inbox[party] = frame;
                }

                if (party.Inbox.Count > 0)
                {
                    mix = new int[FrameSamples];
                    foreach (var latest in party.Inbox.Values)
                        for (var i = 0; i < FrameSamples; i++) mix[i] += latest[i];
                    party.Inbox.Clear();
                }
            }

            if (mix is null) continue;
            var reply = new byte[2 * FrameSamples];
            for (var i = 0; i < FrameSamples; i++)
                BinaryPrimitives.WriteInt16LittleEndian(reply.AsSpan(2 * i), (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue));
            try
            {
                await _media.SendAsync(reply, received.RemoteEndPoint, _stop.Token);
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Stops the server; every party's connection is closed, which drops it from its room.</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        _media.Dispose();
        lock (_sync)
        {
            foreach (var party in _parties.Values) party.Connection.Dispose();
        }

        await _loops;
    }
}
