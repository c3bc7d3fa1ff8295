// Stand-in for the FSRdp room server, as a console program:
//   FsRdpRoomServer [--port N] [--media-port N] ROOM[:PIN[:CAPACITY]] ...
// The media port defaults to 8889 for port 8888 and to port + 1 otherwise (as the program derives it).
using FsRdpClient.Core.Rooms;
using FsRdpRoomServer;

const string usage = "Aufruf: FsRdpRoomServer [--port N] [--media-port N] RAUM[:PIN[:KAPAZITÄT]] ...";
var port = 8888;
int? mediaPort = null;
var rooms = new List<RoomSpec>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] is "--port" or "--media-port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var number))
    {
        if (args[i++] == "--port") port = number; else mediaPort = number;
        continue;
    }

    var parts = args[i].Split(':');
    var capacity = 10;
    if (parts.Length > 3 || !RoomIdText.TryNormalize(parts[0], out var roomId)
        || parts.Length > 1 && parts[1].Any(c => !char.IsAsciiDigit(c))
        || parts.Length == 3 && (!int.TryParse(parts[2], out capacity) || capacity < 1))
    {
        Console.Error.WriteLine(usage);
        return 2;
    }

    rooms.Add(new RoomSpec(roomId, parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null, capacity));
}

if (rooms.Count == 0)
{
    Console.Error.WriteLine(usage);
    return 2;
}

await using var server = new RoomServer(rooms, port, mediaPort ?? (port == 8888 ? 8889 : port + 1), Console.WriteLine);
Console.WriteLine($"FSRdp-Raumserver (Stand-in) auf 127.0.0.1:{server.MainPort}, Medien {server.MediaPort}; Räume: "
    + string.Join(", ", rooms.Select(room => $"{room.Id} ({(room.Pin is null ? "ohne PIN" : "mit PIN")}, bis {room.Capacity})")));
Console.WriteLine("Beenden mit Strg+C.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
