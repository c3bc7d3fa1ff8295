using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FsRdpClient.Core.Connection;

namespace SoldeRio;

/// <summary>
/// One call party inside an FSRdp room. The join is one JSON line on the server's main port
/// ({"name","room","pin"}), answered by "OK &lt;token&gt;" or "REJECT &lt;ACTION&gt; &lt;message&gt;"; the
/// connection then stays open for as long as the party is in the room. Audio runs over UDP on the
/// media port: each 20 ms frame goes out as the 16-byte token plus 160 16-bit little-endian samples,
/// and the room's mix for this party comes back as 160 samples.
/// </summary>
internal sealed class FsRdpBridgeLeg(string displayName) : IRoomAudioPort, IAsyncDisposable
{
    private const int FrameSamples = 160;
    private const int TokenBytes = 16;
    private const int MaxQueuedFrames = 5;

    private readonly ConcurrentQueue<short[]> _roomFrames = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpClient? _control;
    private UdpClient? _media;
    private byte[]? _token;
    private Task _loops = Task.CompletedTask;
    private int _ended;

    public string DisplayName { get; } = displayName;

    /// <summary>Raised once, possibly off the UI thread, when the room drops this leg; not on DisposeAsync.</summary>
    public event Action<FsRdpBridgeLeg, string>? Ended;

    public async Task ConnectAsync(FsRdpBridgeTarget target, CancellationToken cancellationToken)
    {
        _control = new TcpClient();
        await _control.ConnectAsync(target.ServerHost, target.MainPort, cancellationToken);
        var stream = _control.GetStream();
        var join = JsonSerializer.Serialize(new { name = DisplayName, room = target.RoomId, pin = target.Pin }) + "\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(join), cancellationToken);

        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
        var answer = await reader.ReadLineAsync(cancellationToken)
            ?? throw new IOException("Der FSRdp-Server hat die Verbindung ohne Antwort beendet.");
        var parts = answer.Split(' ', 3);
        if (parts[0] == "REJECT" && parts.Length >= 2)
        {
            throw new FsRdpHandshakeRejectedException(parts[1], parts.Length == 3 ? parts[2] : null);
        }

        if (parts[0] != "OK" || parts.Length != 2 || parts[1].Length != 2 * TokenBytes)
        {
            throw new InvalidDataException("Unerwartete Antwort des FSRdp-Servers: " + answer);
        }

        _token = Convert.FromHexString(parts[1]);
        // The media go to the address the control connection reached, as IPv4 when it came mapped.
        var server = ((IPEndPoint)_control.Client.RemoteEndPoint!).Address;
        server = server.IsIPv4MappedToIPv6 ? server.MapToIPv4() : server;
        _media = new UdpClient(server.AddressFamily);
        _media.Connect(server, target.MediaPort);
        _loops = Task.WhenAll(WatchControlAsync(stream), ReceiveMediaAsync(_media));
    }

    public void SubmitPhoneFrame(short[] frame)
    {
        if (_token is not { } token || _media is not { } media || Volatile.Read(ref _ended) != 0) return;
        var datagram = new byte[TokenBytes + 2 * FrameSamples];
        token.CopyTo(datagram, 0);
        for (var i = 0; i < FrameSamples && i < frame.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(datagram.AsSpan(TokenBytes + 2 * i), frame[i]);
        }

        try
        {
            media.Send(datagram);
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            // A lost frame is silence in the room; the control connection decides about the leg.
        }
    }

    /// <summary>The next frame the room sent for this party, or silence when none came.</summary>
    public short[] TakeRoomFrame() => _roomFrames.TryDequeue(out var frame) ? frame : new short[FrameSamples];

    private async Task WatchControlAsync(NetworkStream stream)
    {
        var reason = "wurde vom FSRdp-Server aus dem Raum genommen.";
        try
        {
            var buffer = new byte[256];
            while (await stream.ReadAsync(buffer, _stop.Token) > 0)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
            reason = "hat die Verbindung zum FSRdp-Server verloren.";
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            Ended?.Invoke(this, reason);
        }
    }

    private async Task ReceiveMediaAsync(UdpClient media)
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await media.ReceiveAsync(_stop.Token);
            }
            catch (SocketException)
            {
                continue;
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }

            if (received.Buffer.Length != 2 * FrameSamples) continue;
            var frame = new short[FrameSamples];
            for (var i = 0; i < FrameSamples; i++)
            {
                frame[i] = BinaryPrimitives.ReadInt16LittleEndian(received.Buffer.AsSpan(2 * i));
            }

            _roomFrames.Enqueue(frame);
            // A backlog only adds delay, so the oldest frames are dropped.
            while (_roomFrames.Count > MaxQueuedFrames && _roomFrames.TryDequeue(out _))
            {
            }
        }
    }

    /// <summary>Leaves the room without raising Ended.</summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _ended, 1);
        _stop.Cancel();
        _control?.Dispose();
        _media?.Dispose();
        try
        {
            await _loops;
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
