// Stand-in for the FSRdp client library (FsRdpClient.Core.LocalControl): the link to a locally
// installed FSRdp client. This replacement holds no supporter key, so its licence check always fails.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using FsRdpClient.Core.Rooms;

namespace FsRdpClient.Core.LocalControl;

public enum LocalRoomRequestStatus
{
    Failed,
    Success,
    Busy,
    InvalidRoomId,
    ServerMismatch,
}

/// <summary>A room for the client to open: null room id for a random room, null server for its own.</summary>
public sealed record LocalRoomRequest(string? RoomId, string? Pin, string? ServerHost, int? MainPort);

/// <summary>The client's answer. For ServerMismatch, Message names the server the client is set to.</summary>
public sealed record LocalRoomResponse(
    LocalRoomRequestStatus Status,
    bool IsRoomOwner,
    string? RoomId,
    string? ServerHost,
    int MainPort,
    string? WebViewerUrl,
    string? Message);

public static class FsRdpClientLink
{
    private const string PipeName = "FsRdpClient.LocalControl";
    private const string ExecutableName = "FsRdpClient.exe";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>The installed client's program file, or null when it is not installed.</summary>
    public static string? FindExecutable()
    {
        foreach (var (folder, subPath) in new[]
                 {
                     (Environment.SpecialFolder.ProgramFiles, "FSRdp"),
                     (Environment.SpecialFolder.ProgramFilesX86, "FSRdp"),
                     (Environment.SpecialFolder.LocalApplicationData, Path.Combine("Programs", "FSRdp")),
                 })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length == 0) continue;
            var candidate = Path.Combine(root, subPath, ExecutableName);
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>The client's licence check. No key exists for this replacement: always false.</summary>
    public static bool HasSupporterKey() => false;

    /// <summary>The rooms saved in the client (one per line in its rooms file); none when there is no file.</summary>
    public static IEnumerable<string> LoadReservedRoomNames()
    {
        var file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FSRdp", "rooms.txt");
        if (!File.Exists(file)) return [];
        return File.ReadAllLines(file)
            .Select(line => RoomIdText.TryNormalize(line, out var roomId) ? roomId : null)
            .OfType<string>()
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Asks the running client, over its local control pipe, to open the room: one JSON line each way.
    /// </summary>
    public static async Task<LocalRoomResponse> EnterRoomAsync(
        LocalRoomRequest request, string executable, Action<string> progress, CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException(
                "Kein laufender FSRdpClient antwortet – bitte " + Path.GetFileName(executable) + " starten und erneut versuchen.");
        }

        var utf8 = new UTF8Encoding(false);
        using var reader = new StreamReader(pipe, utf8, false, 1024, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, utf8, 1024, leaveOpen: true) { NewLine = "\n" };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, Json).AsMemory(), cancellationToken);
        await writer.FlushAsync(cancellationToken);
        progress("Warte auf den FSRdpClient …");

        var line = await reader.ReadLineAsync(cancellationToken)
            ?? throw new InvalidOperationException("Der FSRdpClient hat die Anfrage ohne Antwort beendet.");
        return JsonSerializer.Deserialize<LocalRoomResponse>(line, Json)
            ?? throw new InvalidDataException("Die Antwort des FSRdpClient ist leer.");
    }
}
